namespace BririFen.Models;

/// <summary>A list of saved connections as stored on disk or in a settings export.</summary>
public sealed class ConnectionStoreData
{
    public List<SavedConnection> Connections { get; set; } = [];
}
