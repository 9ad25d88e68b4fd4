using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;

namespace BririFen.Views;

public sealed class CompareOutcomeBrush : IValueConverter
{
    public static readonly CompareOutcomeBrush Instance = new();
    /// <summary>
    /// Same maps to Success, Different to Warning and Failed to Error, while OnlyLeft and OnlyRight
    /// share the Server brush; null, values of other types and unnamed enum numbers fall back to
    /// Muted.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is CompareOutcome o ? o switch
        {
            CompareOutcome.Same      => Palette.Success,
            CompareOutcome.Different => Palette.Warning,
            CompareOutcome.OnlyLeft  => Palette.Server,
            CompareOutcome.OnlyRight => Palette.Server,
            CompareOutcome.Failed    => Palette.Error,
            _ => Palette.Muted,
        } : Palette.Muted;
    /// <summary>
    /// Any reverse conversion throws, so this converter only supports one-way use.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
