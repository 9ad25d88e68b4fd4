namespace BririFen.Services;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using BririFen.Models;
using BririFen.Services.Ai;
/// <summary>What a settings export contains.</summary>
public sealed record ExportOptions(bool Local, bool Shared, bool SharedCopy, bool Ai, bool Preferences);
/// <summary>What to write of an import, and whether the local list is replaced or merged into.</summary>
public sealed record ImportOptions(bool Local, bool ReplaceLocal, bool Shared, bool SharedCopy, bool Ai, bool Preferences);
/// <summary>Migrate the connection store, the SSH identities (part of it), the preferences and the AI settings.</summary>
public sealed class SettingsExport
{
    /// <summary>
    /// These fields describe the export itself and are not imported as settings.
    /// </summary>
    public DateTime ExportedAt { get; set; }
    public string ExportedBy { get; set; } = "";
    public string AppVersion { get; set; } = "";
    /// <summary>
    /// Every section is nullable, so a reader has to handle an export that holds only some of them.
    /// </summary>
    public ConnectionStoreData? Local { get; set; }
    public SharedStoreSettings? Shared { get; set; }
    public ConnectionStoreData? SharedCopy { get; set; }
    public AiSettings? Ai { get; set; }
    public Preferences? Preferences { get; set; }

}
