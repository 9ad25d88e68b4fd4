using MongoDB.Driver;

namespace BririFen.Services.Ai
{
    /// <summary>
    /// The conversation context an AI assistant operates within: the connected deployment (and,
    /// where available, the selected database or collection). Assistants render this via
    /// <see cref="Describe"/> into a short, truthful system-prompt prelude.
    /// </summary>
    public sealed record AiScope(
        string ServerName,
        IMongoClient Client,
        string? Database,
        string? Collection,
        string? Details = null)
    {
        /// <summary>
        /// A one-to-two sentence, bracketed description of the current scope, reporting only
        /// what is actually known — never guessing at omitted parts.
        /// </summary>
        public string Describe()
        {
            var sb = new System.Text.StringBuilder($"[Context: server \"{ServerName}\"");
            // Only null omits a part; present parts always follow the fixed order server,
            // database, collection, then details.
            if (Database is not null) sb.Append($", database \"{Database}\"");
            // Checked independently of Database, so a collection can appear without one.
            if (Collection is not null) sb.Append($", collection \"{Collection}\"");
            if (Details is not null) sb.Append($"; {Details}");
            // Server "dev" with database "shop" gives [Context: server "dev", database "shop"].
            return sb.Append(']').ToString();
        }
    }
}
