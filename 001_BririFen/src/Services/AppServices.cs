using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;

namespace BririFen.Services;

/// <summary>The program's version, from its assembly.</summary>
public static class AppInfo
{
    // The informational version may carry "+commit"; a pre-release has a "-suffix".
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? "";

    public static bool IsPreRelease => Version.Contains('-');
}

/// <summary>Ends the program and starts it again (after an import of settings).</summary>
public static class AppLifetime
{
    public static void Restart()
    {
        var args = Environment.GetCommandLineArgs();
        var host = Environment.ProcessPath!;
        var start = new ProcessStartInfo(host) { UseShellExecute = false };
        // Run as "dotnet BririFen.dll", the host needs the program's dll again; the program's own
        // launcher does not. args[0] is the dll either way.
        if (!Path.GetFileNameWithoutExtension(host).Equals(Path.GetFileNameWithoutExtension(args[0]), StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(args[0]);
        foreach (var arg in args.Skip(1)) start.ArgumentList.Add(arg);
        Process.Start(start);
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}

/// <summary>Failures that are not shown to the user, written to debug.log in the data folder.</summary>
public static class DebugLogService
{
    static readonly Lock Gate = new();

    public static void Exception(string where, Exception ex, string area)
    {
        lock (Gate)
            File.AppendAllText(Path.Combine(AppPaths.DataDirectory, "debug.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {where}: {ex}{Environment.NewLine}");
    }
}

/// <summary>Saves a section of the local settings (AI, preferences, shared store).</summary>
public static class SaveHelper
{
    /// <summary>The sections live in one file, so saving one writes them all.</summary>
    public static void Save(object settings) => ConnectionRepository.Current.Save();
}

/// <summary>The theme of the appearance settings, applied to the whole program at once.</summary>
public static class ThemeHelper
{
    /// <summary>The chosen ThemeEnum as a number; setting it applies it.</summary>
    public static int ThemeEnumValue
    {
        get => (int)ConnectionRepository.Current.Settings.Preferences.Theme;
        set
        {
            ConnectionRepository.Current.Settings.Preferences.Theme = (ThemeEnum)value;
            Apply((ThemeEnum)value);
        }
    }

    public static void Apply(ThemeEnum theme)
    {
        if (Application.Current is { } app)
            app.RequestedThemeVariant = theme switch
            {
                ThemeEnum.Light => ThemeVariant.Light,
                ThemeEnum.Dark => ThemeVariant.Dark,
                _ => ThemeVariant.Default,
            };
    }
}

/// <summary>The interface font size of the appearance settings, applied to every window at once.</summary>
public static class InterfaceFont
{
    public static FontSize Size
    {
        get => ConnectionRepository.Current.Settings.Preferences.FontSize;
        set
        {
            ConnectionRepository.Current.Settings.Preferences.FontSize = value;
            Apply(value);
        }
    }

    /// <summary>Windows take AppFontSize through their style; the editors take AppMonoFontSize.</summary>
    public static void Apply(FontSize size)
    {
        if (Application.Current is not { } app) return;
        var (text, mono) = size switch
        {
            FontSize.Large => (16d, 15d),
            FontSize.XLarge => (18d, 17d),
            _ => (14d, 13d),
        };
        app.Resources["AppFontSize"] = text;
        app.Resources["AppMonoFontSize"] = mono;
    }
}
