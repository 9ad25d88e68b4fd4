using System.Text.Json;
using System.Text.Json.Serialization;
using BririFen.Models;
using BririFen.Services.Ai;

namespace BririFen.Services;

/// <summary>Everything saved locally: the connections, the AI settings, the preferences and the open tabs.</summary>
public sealed class LocalSettings
{
    public ConnectionStoreData Local { get; set; } = new();
    public AiSettings Ai { get; set; } = new();
    public Preferences Preferences { get; set; } = new();
    public SharedStoreSettings Shared { get; set; } = new();
    /// <summary>The tabs open at the last close, reopened at the next start.</summary>
    public List<SavedTab> OpenTabs { get; set; } = [];
}

/// <summary>A tab to reopen: its kind and what it showed.</summary>
public sealed record SavedTab(string Kind, string ConnectionId, string? Database, string? Collection);

/// <summary>
/// The local settings file (settings.json under the data folder), encrypted while a password
/// protects it (PasswordService).
/// </summary>
public sealed class ConnectionRepository
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public ConnectionRepository(string? path = null)
    {
        FilePath = path ?? DefaultPath;
        Settings = PasswordService.ReadSettings(FilePath) is { } json
            ? JsonSerializer.Deserialize<LocalSettings>(json, Json) ?? new()
            : new();
        Current = this;
    }

    public static string DefaultPath => Path.Combine(AppPaths.DataDirectory, "settings.json");

    /// <summary>The local settings the program runs on: the last opened.</summary>
    public static ConnectionRepository Current { get; private set; } = null!;

    public string FilePath { get; }
    public LocalSettings Settings { get; private set; }
    public List<SavedConnection> Connections => Settings.Local.Connections;

    /// <summary>Writes through a temporary file, so a crash mid-write keeps the old settings.</summary>
    public void Save()
    {
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, PasswordService.Protect(JsonSerializer.Serialize(Settings, Json)));
        File.Move(temp, FilePath, overwrite: true);
    }
}
