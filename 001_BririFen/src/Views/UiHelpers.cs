using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen.Views;

/// <summary>Small pieces the views share.</summary>
public static class UiHelpers
{
    /// <summary>An icon followed by a text, as button content.</summary>
    public static Control IconText(MaterialIconKind kind, string text) => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new MaterialIcon { Kind = kind, Width = 16, Height = 16 },
            new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>The data item of the list or tree row under the pointer, or null off the rows.</summary>
    public static T? RowItem<T>(PointerEventArgs e) where T : class
    {
        for (var v = e.Source as Visual; v != null; v = v.GetVisualParent())
        {
            if (v is ListBoxItem or TreeViewItem or DataGridRow)
                return v.DataContext as T;
        }
        return null;
    }

    /// <summary>The nearest visual ancestor of the given type, the source itself included.</summary>
    public static T? FindAncestor<T>(object? source) where T : class
    {
        for (var v = source as Visual; v != null; v = v.GetVisualParent())
            if (v is T match) return match;
        return null;
    }

    public static Window GetWindow(Control control) =>
        TopLevel.GetTopLevel(control) as Window ?? throw new InvalidOperationException("The control is not in a window.");

    /// <summary>
    /// Columns capped by MaxWidth grow with their content up to the cap; once one reaches it,
    /// its width is fixed there and the cap lifted, so a user can still drag it wider.
    /// </summary>
    public static void AllowWideningCappedColumns(DataGrid grid)
    {
        grid.LayoutUpdated += (_, _) =>
        {
            foreach (var column in grid.Columns)
                if (!double.IsPositiveInfinity(column.MaxWidth) && column.ActualWidth >= column.MaxWidth)
                {
                    column.Width = new DataGridLength(column.MaxWidth);
                    column.MaxWidth = double.PositiveInfinity;
                }
        };
    }

    public static async Task<string?> PickFileAsync(Control owner, string title, FilePickerFileType? filter = null)
    {
        var storage = TopLevel.GetTopLevel(owner)?.StorageProvider;
        if (storage is null) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = filter is null ? null : [filter, FilePickerFileTypes.All],
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> PickFolderAsync(Control owner, string title)
    {
        var storage = TopLevel.GetTopLevel(owner)?.StorageProvider;
        if (storage is null) return null;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }

    /// <summary>Shows a window modal to the owner and returns when it closes.</summary>
    public static Task ShowDialogAsync(this Window window, Window owner) => window.ShowDialog(owner);
}
