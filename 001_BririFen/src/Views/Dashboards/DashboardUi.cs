using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BririFen.Services;
using BririFen.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen.Views.Dashboards;

/// <summary>The pieces the dashboards share: texts, summary tiles and the colours and icons of a severity.</summary>
public static class DashboardUi
{
    /// <summary>A wrapping text with the given style classes ("muted", "small", "label").</summary>
    public static TextBlock Text(string text, params string[] classes)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        block.Classes.AddRange(classes);
        return block;
    }

    /// <summary>
    /// A summary card: the title, the value large, an optional detail below. A severity other
    /// than Ok colours the value and puts its icon beside the title.
    /// </summary>
    public static Control Tile(string title, string value, string? detail, Severity severity, string? toolTip = null)
    {
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (severity != Severity.Ok)
        {
            var icon = StatusIcon(severity);
            icon.Width = icon.Height = 14;
            heading.Children.Add(icon);
        }
        heading.Children.Add(Text(title, "muted", "small"));

        var panel = new StackPanel { Spacing = 2, Children = { heading } };
        var valueText = new TextBlock { Text = value, FontSize = 20, FontWeight = FontWeight.SemiBold };
        if (severity != Severity.Ok) valueText.Foreground = Brush(severity);
        panel.Children.Add(valueText);
        if (detail is not null) panel.Children.Add(Text(detail, "muted", "small"));

        var tile = new Border { Classes = { "card" }, Margin = new Thickness(0, 0, 10, 10), MinWidth = 150, MaxWidth = 320, Child = panel };
        if (toolTip is not null) ToolTip.SetTip(tile, toolTip);
        return tile;
    }

    public static MaterialIconKind Icon(Severity severity) => severity switch
    {
        Severity.Ok => MaterialIconKind.CheckCircleOutline,
        Severity.Info => MaterialIconKind.InformationOutline,
        Severity.Notice => MaterialIconKind.LightbulbOutline,
        Severity.Warning => MaterialIconKind.AlertOutline,
        _ => MaterialIconKind.AlertCircle,
    };

    public static IBrush Brush(Severity severity) => severity switch
    {
        Severity.Ok => Palette.Success,
        Severity.Info => Palette.Muted,
        Severity.Notice => Palette.Server,
        Severity.Warning => Palette.Warning,
        _ => Palette.Error,
    };

    /// <summary>The severity's icon in its colour, at text size.</summary>
    public static Control StatusIcon(Severity severity) =>
        new MaterialIcon { Kind = Icon(severity), Foreground = Brush(severity), Width = 16, Height = 16 };

    /// <summary>
    /// The explorer's node of a collection or view of the database, loading and expanding the
    /// database first when it is collapsed with nothing loaded, so the collection can be selected
    /// there. Null when the database has no such collection (or its load failed).
    /// </summary>
    public static async Task<CollectionNode?> FindCollectionAsync(DatabaseNode database, string name)
    {
        // Expanding starts a load that nobody awaits; refreshing first and expanding after makes
        // the children ready here, and the expansion then loads nothing again.
        if (database.IsLoading)
            await LoadedAsync(database);
        else if (!database.IsExpanded && database.Children.Count == 0)
            await database.RefreshAsync();
        database.IsExpanded = true;
        return database.Children.OfType<CollectionNode>().FirstOrDefault(c => c.Name == name);
    }

    /// <summary>Completes when a load that is under way ends.</summary>
    private static Task LoadedAsync(ExplorerNode node)
    {
        var done = new TaskCompletionSource();
        void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ExplorerNode.IsLoading) || node.IsLoading) return;
            node.PropertyChanged -= Changed;
            done.TrySetResult();
        }
        node.PropertyChanged += Changed;
        // The load may have ended between the check and the subscription.
        if (!node.IsLoading) Changed(node, new(nameof(ExplorerNode.IsLoading)));
        return done.Task;
    }
}
