namespace BririFen.ViewModels.Tabs;

/// <summary>One bar of a bar chart: a label, its value as text, the bar's length (0..1 of the
/// chart's width) and an optional tooltip.</summary>
public sealed record BarItem(string Label, string Value, double Fraction, string? ToolTip);
