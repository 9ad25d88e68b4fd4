using System.Text.Json;
using BririFen.Models;

namespace BririFen.Services;

/// <summary>What an import did; after most imports the program starts again to load them.</summary>
public sealed record ImportOutcome(string Message, bool RequiresRestart);

/// <summary>
/// Exports the local settings into one file (SettingsExport), encrypted with the local password
/// while there is one, and imports such a file in place of the local settings.
/// </summary>
public static class BackupService
{
    public const string FileExtension = ".bririfen-settings";

    /// <summary>Writes the export into the data folder and returns its path.</summary>
    public static string Export()
    {
        var settings = ConnectionRepository.Current.Settings;
        var export = new SettingsExport
        {
            ExportedAt = DateTime.Now,
            ExportedBy = Environment.UserName,
            AppVersion = AppInfo.Version,
            Local = settings.Local,
            Shared = settings.Shared,
            SharedCopy = new ConnectionStoreData { Connections = LoadedStores.SharedConnections.Loaded.ToList() },
            Ai = settings.Ai,
            Preferences = settings.Preferences,
        };
        var path = Path.Combine(AppPaths.DataDirectory, $"settings-{DateTime.Now:yyyyMMdd-HHmmss}{FileExtension}");
        File.WriteAllText(path, PasswordService.Protect(JsonSerializer.Serialize(export, ConnectionRepository.Json)));
        return path;
    }

    /// <summary>
    /// Takes the sections the file holds in place of the local ones and saves them. The copy of the
    /// shared connections goes back into the shared store when that store is reachable and empty.
    /// </summary>
    public static ImportOutcome Import(string path)
    {
        string json;
        try
        {
            json = PasswordService.Unprotect(File.ReadAllText(path), PasswordService.CurrentDigest);
        }
        catch (WrongPasswordException)
        {
            throw new WrongPasswordException("The file is encrypted with another password: set that password here first.");
        }
        var export = JsonSerializer.Deserialize<SettingsExport>(json, ConnectionRepository.Json);
        if (export is null || (export.Local, export.Shared, export.Ai, export.Preferences) is (null, null, null, null))
            return new ImportOutcome("The file holds no settings.", false);

        var repository = ConnectionRepository.Current;
        var settings = repository.Settings;
        settings.Local = export.Local ?? settings.Local;
        settings.Shared = export.Shared ?? settings.Shared;
        settings.Ai = export.Ai ?? settings.Ai;
        settings.Preferences = export.Preferences ?? settings.Preferences;
        repository.Save();

        if (export.SharedCopy is { Connections.Count: > 0 } copy && settings.Shared.Enabled
            && LoadedStores.SharedConnections.GetClient(settings.Shared) is { Connections.Count: 0 } store)
            store.Save(copy.Connections);
        return new ImportOutcome($"Imported the settings {export.ExportedBy} exported on {export.ExportedAt:g}.", true);
    }
}
