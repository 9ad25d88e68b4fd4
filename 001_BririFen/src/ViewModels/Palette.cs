using Avalonia.Media;

namespace BririFen.ViewModels;

/// <summary>
/// The colours that tell the explorer's kinds of object and the states apart, the same in both
/// themes so that a kind keeps its colour wherever it shows.
/// </summary>
public static class Palette
{
    public static IBrush Server { get; } = new SolidColorBrush(Color.FromRgb(0x3F, 0x6F, 0xB5));
    public static IBrush Database { get; } = new SolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57));
    public static IBrush Collection { get; } = new SolidColorBrush(Color.FromRgb(0xC0, 0x7A, 0x1A));
    public static IBrush Bucket { get; } = new SolidColorBrush(Color.FromRgb(0x8E, 0x5B, 0xB5));
    public static IBrush Success { get; } = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
    public static IBrush Warning { get; } = new SolidColorBrush(Color.FromRgb(0xE6, 0x8A, 0x00));
    public static IBrush Error { get; } = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
    public static IBrush Muted { get; } = new SolidColorBrush(Color.FromRgb(0x80, 0x86, 0x8C));

    /// <summary>The brush of a connection's colour.</summary>
    public static IBrush Of(Models.ConnectionColor color) => ConnectionBrushes[(int)color];

    // In the order of ConnectionColor's members.
    static readonly IBrush[] ConnectionBrushes =
        new[] { "#E53935", "#FB8C00", "#FDD835", "#43A047", "#00897B", "#1E88E5", "#8E24AA", "#757575" }
            .Select(hex => (IBrush)new SolidColorBrush(Color.Parse(hex))).ToArray();
}
