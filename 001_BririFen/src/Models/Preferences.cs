using BririFen.Services;

namespace BririFen.Models;

/// <summary>The appearance and behaviour the user chose in the settings.</summary>
public sealed class Preferences
{
    public ThemeEnum Theme { get; set; }
    public BririFen.Services.FontSize FontSize { get; set; }
    public MenuStyle MenuStyle { get; set; }
    /// <summary>When set, the tabs open at closing are not reopened at the next start.</summary>
    public bool SkipSessionRestore { get; set; }
    /// <summary>When set, the status bar shows each connection's server status.</summary>
    public bool CheckServerStatus { get; set; } = true;
}
