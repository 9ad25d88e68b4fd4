using System.Text.Json.Serialization;

namespace BririFen.Models;

/// <summary>A connection the user saved: its connection string, its colour and its SSH tunnel.</summary>
public sealed class SavedConnection
{
    /// <summary>Stable id; clients, tabs and statuses are keyed by it, never by the name.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string ConnectionString { get; set; } = "mongodb://127.0.0.1:27017";
    public ConnectionColor? Color { get; set; }

    /// <summary>The replica set member chosen for a direct look (CPU diagnosis, advisor).</summary>
    public string? ReplicaSetName { get; set; }
    public string? SelectedHost { get; set; }

    public bool UsesSsh { get; set; }
    public string SshHost { get; set; } = "";
    public int SshPort { get; set; } = 22;
    public string SshUser { get; set; } = "";
    public string SshPassword { get; set; } = "";
    public string SshKeyFile { get; set; } = "";
    /// <summary>SHA-256 fingerprint of the SSH host key the user accepted; empty until then.</summary>
    public string SshHostKey { get; set; } = "";

    /// <summary>The name, or the host part of the connection string when no name is set.</summary>
    [JsonIgnore]
    public string DisplayName => Name.Length > 0 ? Name : HostOf(ConnectionString);

    public SavedConnection Clone() => (SavedConnection)MemberwiseClone();

    public override string ToString() => DisplayName;

    static string HostOf(string connectionString)
    {
        var rest = connectionString.Contains("://") ? connectionString[(connectionString.IndexOf("://") + 3)..] : connectionString;
        // Credentials before '@' and the path or options after '/' or '?' are no part of the host.
        rest = rest[(rest.LastIndexOf('@') + 1)..];
        var end = rest.IndexOfAny(['/', '?']);
        return end < 0 ? rest : rest[..end];
    }
}
