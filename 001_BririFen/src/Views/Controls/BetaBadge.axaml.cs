/*
 * Builds a small rounded pill labelled BETA whose background and text colours come from the accent
 * button theme resources and follow any change to them.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace BririFen.Views.Controls;

public sealed class BetaBadge : Border
{
    /// <summary>
    /// Styles are matched as for a plain Border, so Border themes and selectors apply to this
    /// subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    public BetaBadge()
    {
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(8, 1);
        VerticalAlignment = VerticalAlignment.Center;

        Bind(BackgroundProperty, this.GetResourceObservable("AccentButtonBackground"));

        var label = new TextBlock
        {
            Text = "BETA",
            FontWeight = FontWeight.SemiBold
        };
        label.Classes.Add("small");
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("AccentButtonForeground"));

        Child = label;
    }
}
