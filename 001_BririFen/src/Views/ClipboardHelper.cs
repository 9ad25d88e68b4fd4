using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;

namespace BririFen.Views;

/// <summary>The clipboard of the program's main window, for views that have no window at hand.</summary>
public static class ClipboardHelper
{
    static IClipboard? Clipboard =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;

    public static Task SetTextAsync(string text) => Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;

    public static async Task<string?> GetTextAsync() => Clipboard is { } clipboard ? await clipboard.TryGetTextAsync() : null;
}
