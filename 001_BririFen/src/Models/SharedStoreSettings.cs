using System.Text.Json.Serialization;
using BririFen.Services;

namespace BririFen.Models;

/// <summary>Where the shared connection store lives and the team password that opens it; saved with the local settings.</summary>
public sealed class SharedStoreSettings
{
    public bool Enabled { get; set; }
    public string ConnectionString { get; set; } = "";
    public string Database { get; set; } = "";
    /// <summary>Empty takes the default collection name.</summary>
    public string Collection { get; set; } = "";
    public string TeamPassword { get; set; } = "";
    public string CaFilePath { get; set; } = "";
    public bool TlsInsecure { get; set; }

    [JsonIgnore]
    public string CollectionName => Collection.Length > 0 ? Collection : "sharedConnections";

    public void Save() => SaveHelper.Save(this);
}
