/*
 * Shows a modal grid of a CSV file's columns, in which the user ticks the ones to import, edits
 * the field name and picks a type, and then reports whether Import was pressed. The grid binds
 * two-way straight to the CsvImportColumn objects it is given, so every edit lands in them at
 * once. The caller reads the choices back from that same list, and nothing here reverts them when
 * the user cancels. The heading shows the file name and the row count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace BririFen.Views;

/// <summary>The columns of a CSV file to import: which ones, under which field name, as which type.</summary>
internal sealed class CsvImportWindow : Window
{
    /// <summary>
    /// Only the Import button sets this; Cancel, Escape (through IsCancel) and the window frame all
    /// close with it still false.
    /// </summary>
    bool _confirmed;

    CsvImportWindow(string file, IReadOnlyList<CsvImportColumn> columns, int rows)
    {
        Title = "Import CSV";
        Width = 760;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var grid = new DataGrid
        {
            ItemsSource = columns,
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            Columns =
            {
                // A check box of its own, so one click toggles it (a check box column waits for edit mode).
                new DataGridTemplateColumn
                {
                    // The Type column's combo box gets both its choices and its selection from the
                    // row's own CsvImportColumn, so each column can offer a different list of
                    // types.
                    Header = "Import",
                    CellTemplate = new FuncDataTemplate<CsvImportColumn>((_, _) => new CheckBox
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        [!ToggleButton.IsCheckedProperty] = new Binding(nameof(CsvImportColumn.IsSelected)) { Mode = BindingMode.TwoWay },
                    }),
                },
                new DataGridTextColumn { Header = "Column", Binding = new Binding(nameof(CsvImportColumn.Header)), IsReadOnly = true },
                new DataGridTextColumn { Header = "Field", Binding = new Binding(nameof(CsvImportColumn.Field)), Width = new DataGridLength(160) },
                new DataGridTemplateColumn
                {
                    Header = "Type",
                    CellTemplate = new FuncDataTemplate<CsvImportColumn>((_, _) => new ComboBox
                    {
                        MinWidth = 110,
                        [!ItemsControl.ItemsSourceProperty] = new Binding(nameof(CsvImportColumn.Types)),
                        [!ComboBox.SelectedItemProperty] = new Binding(nameof(CsvImportColumn.Type)) { Mode = BindingMode.TwoWay },
                    }),
                },
                new DataGridTextColumn { Header = "Sample", Binding = new Binding(nameof(CsvImportColumn.Sample)), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) },
            },
        };
        // The Import button has no IsDefault, so Enter does not press it, and only a click
        // confirms.
        var ok = new Button { Content = "Import", Classes = { "dialog", "accent" } };
        ok.Click += (_, _) => { _confirmed = true; Close(); };
        var cancel = new Button { Content = "Cancel", Classes = { "dialog" }, IsCancel = true };
        cancel.Click += (_, _) => Close();
        // The DockPanel fills whatever space the text at the top and the buttons at the bottom
        // leave over with the grid, which is its last, undocked child.
        Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children =
            {
                new TextBlock
                {
                    // The N0 format adds group separators, so 12345 rows show as 12,345 in an
                    // English culture.
                    [DockPanel.DockProperty] = Dock.Top,
                    Margin = new Thickness(0, 0, 0, 8),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Text = $"{Path.GetFileName(file)}: {rows:N0} rows. The types are guessed from the first rows; an empty cell leaves its field out of the document.",
                },
                new StackPanel { [DockPanel.DockProperty] = Dock.Bottom, Classes = { "buttons" }, Margin = new Thickness(0, 8, 0, 0), Children = { ok, cancel } },
                grid,
            },
        };
    }

    /// <summary>True when the user chose Import.</summary>
    public static async Task<bool> ShowAsync(Window owner, string file, IReadOnlyList<CsvImportColumn> columns, int rows)
    {
        var window = new CsvImportWindow(file, columns, rows);
        await window.ShowDialogAsync(owner);
        // Read after ShowDialogAsync has returned, that is, once the window is closed.
        return window._confirmed;
    }
}
