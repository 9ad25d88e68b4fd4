/*
 * Builds a tab that measures a MongoDB backup (a mongodump archive or dump folder) per collection,
 * database or name pattern, and when an older backup is also given, shows how each group changed.
 * AnalyzeAsync opens each backup, either from a remembered result or through a DumpReader after
 * asking for a password as needed, then scans the readers at the same time and saves each finished
 * result. Scanning fills the BackupSizes objects held in _newer and _older. Rebuild groups them
 * into Row objects for the grid, while a one-second timer and RefreshValues re-read the same rows
 * during the scan so selection and scrolling survive. The grouping box and the filter box only
 * regroup the already loaded sizes and never read the files again.
 */
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using BririFen.Services;
using BririFen.Services.Backup;
using BririFen.ViewModels;
using BririFen.Views.Dashboards;

namespace BririFen.Views;

/// <summary>
/// What takes the space in a mongodump - the body of documents per namespace, and the
/// difference to an older backup when one is given.
/// </summary>
public sealed class BackupSizesView : UserControl, ITabContent, IDisposable
{
    /// <summary>
    /// File types for the File… picker in each path row; the gz and zip patterns allow gzipped and
    /// ZIP-wrapped archives.
    /// </summary>
    private static readonly FilePickerFileType ArchiveFiles = new("Backup archive (*.archive, *.archive.gz, *.gz, *.zip)")
    {
        Patterns = new[] { "*.archive", "*.archive.gz", "*.gz", "*.zip" },
    };

    /// <summary>
    /// The order must match the SizeGrouping values, because CurrentGrouping casts the selected
    /// index straight to that enum and ShowCollectionsOfSelected uses index 0 as the collection
    /// grouping.
    /// </summary>
    private static readonly string[] GroupingNames = ["Collections", "Databases", "Name patterns"];

    private readonly TextBox _newerBox, _olderBox;
    private readonly Button _analyzeButton, _stopButton;
    private readonly TextBlock _progressText;
    private readonly ComboBox _groupingBox;
    private readonly TextBox _filterBox;
    private readonly TextBlock _countText;
    private readonly WrapPanel _tiles;
    private readonly DataGrid _grid;
    private readonly DataGridTextColumn _collectionsColumn;
    /// <summary>
    /// The columns that only make sense with an older backup; UpdateColumns hides them when there
    /// is nothing to compare.
    /// </summary>
    private readonly List<DataGridColumn> _compareColumns;

    /// <summary>
    /// Holds the wildcard matcher built from the filter box; its Matcher is null when there is no
    /// filter.
    /// </summary>
    private readonly ExplorerContext _filter = new();
    /// <summary>
    /// Runs only while a scan is in progress, so that the rows show counts that are still growing.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };
    private BackupSizes? _newer;
    private BackupSizes? _older;
    /// <summary>
    /// The grid's ItemsSource; it is rebuilt as a new list on regrouping and refreshed in place
    /// while reading.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Belongs to the run in progress; it is null when idle. Each run compares it with its own
    /// local source to tell whether a newer run has replaced it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Only fills the two path boxes; the analysis still starts when Analyze or Enter is pressed.
    /// </summary>
    public BackupSizesView(string newer, string? older = null) : this()
    {
        _newerBox.Text = newer;
        _olderBox.Text = older;
    }

    public BackupSizesView()
    {
        FontWeight = FontWeight.Regular;

        _newerBox = new TextBox { Classes = { "mono" }, PlaceholderText = "An archive file or a folder made by this application or by mongodump (alone, or the newer of the two)" };
        _olderBox = new TextBox { Classes = { "mono" }, PlaceholderText = "Optional: an older backup to see what grew since" };

        _analyzeButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.DatabaseSearch, "Analyze"), Classes = { "accent" } };
        _stopButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.Stop, "Stop"), IsEnabled = false };
        _progressText = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        _groupingBox = new ComboBox { ItemsSource = GroupingNames, SelectedIndex = 0, MinWidth = 160 };
        _filterBox = new TextBox { PlaceholderText = "Filter names (* and ? as wildcards)", Width = 300 };
        _countText = DashboardUi.Text("", "muted");

        _tiles = new WrapPanel { Margin = new Thickness(16, 12, 4, 0) };

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserSortColumns = true,
        };
        _compareColumns = [];

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        header.Children.Add(new MaterialIcon { Kind = MaterialIconKind.DatabaseArrowUp, Foreground = Palette.Database });
        var title = DashboardUi.Text("Compare backups");
        title.FontWeight = FontWeight.SemiBold;
        header.Children.Add(title);
        header.Children.Add(DashboardUi.Text("What takes the space in a backup and what grew since an older one. Read from the files, nothing is restored.", "muted"));

        // The two backups, one row each: the same fields for both, the older one optional.
        var paths = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 6,
            ColumnSpacing = 6,
        };
        AddPathRow(paths, 0, "Newer backup", _newerBox);
        AddPathRow(paths, 1, "Older backup", _olderBox);
        var swap = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.SwapVertical } };
        ToolTip.SetTip(swap, "Swap the two backups");
        // Swaps the texts with a tuple assignment so both boxes change at once; the loaded results
        // stay as they are until the next analysis.
        swap.Click += (_, _) => (_newerBox.Text, _olderBox.Text) = (_olderBox.Text, _newerBox.Text);
        Grid.SetColumn(swap, 4);
        Grid.SetRowSpan(swap, 2);
        swap.VerticalAlignment = VerticalAlignment.Center;
        paths.Children.Add(swap);

        var run = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 12, 0) };
        buttons.Children.Add(_analyzeButton);
        buttons.Children.Add(_stopButton);
        DockPanel.SetDock(buttons, Dock.Left);
        run.Children.Add(buttons);
        run.Children.Add(_progressText);

        ToolTip.SetTip(_analyzeButton, "Lists the collections of the backup at once, then reads all its data once to count the documents and bytes of every collection (about as long as copying the file, longer for a gzipped one). Two backups are read at the same time. A finished result is remembered, so opening the same backup again is immediate.");
        // Both Analyze and Enter in either path box go through AnalyzeAsync, which cancels any run
        // already going.
        _analyzeButton.Click += async (_, _) => await AnalyzeAsync();
        // Only cancels the run; AnalyzeAsync's catch and finally then reset the buttons and the
        // text.
        _stopButton.Click += (_, _) => _cts?.Cancel();
        foreach (var path in new TextBox[] { _newerBox, _olderBox })
        {
            path.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                await AnalyzeAsync();
            };
        }

        var options = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 0, 16, 8) };
        options.Children.Add(DashboardUi.Text("Group by", "label"));
        options.Children.Add(_groupingBox);
        options.Children.Add(_filterBox);
        options.Children.Add(_countText);
        ToolTip.SetTip(_groupingBox, "Name patterns: numbers, GUIDs and generated ids in the names are replaced by *, so thousands of collections made per customer (orders_1042, orders_1043, ...) become one row orders_*.");
        _groupingBox.SelectionChanged += (_, _) => Rebuild();
        // The matcher is updated before Rebuild because Rebuild reads _filter.Matcher.
        _filterBox.TextChanged += (_, _) => { _filter.SetFilter(_filterBox.Text ?? ""); Rebuild(); };

        // The third argument names the numeric property to sort by, so sorting "1.2 GB" against
        // "900 MB" compares bytes and not text. Name and Status have none and sort on their own
        // text.
        AddColumn("Name", nameof(Row.Name), sortBy: null, mono: true);
        _collectionsColumn = AddColumn("Collections", nameof(Row.CollectionsText), nameof(Row.Collections));
        AddColumn("Size", nameof(Row.SizeText), nameof(Row.Bytes));
        _compareColumns.Add(AddColumn("Change", nameof(Row.ChangeText), nameof(Row.BytesChange)));
        _compareColumns.Add(AddColumn("Change %", nameof(Row.PercentText), nameof(Row.PercentChange)));
        AddColumn("Documents", nameof(Row.DocumentsText), nameof(Row.Documents));
        _compareColumns.Add(AddColumn("Documents change", nameof(Row.DocumentsChangeText), nameof(Row.DocumentsChange)));
        AddColumn("Average document", nameof(Row.AverageText), nameof(Row.Average));
        _compareColumns.Add(AddColumn("Average before", nameof(Row.OlderAverageText), nameof(Row.OlderAverage)));
        AddColumn("Largest document", nameof(Row.LargestText), nameof(Row.Largest));
        AddColumn("Indexes", nameof(Row.IndexesText), nameof(Row.Indexes));
        AddColumn("Status", nameof(Row.Status));

        // Double-click or Enter on a database or a name pattern shows its collections.
        _grid.DoubleTapped += (_, e) =>
        {
            // Only a double-click on a data row drills down; a double-click on a column header or
            // empty space has no DataGridRow ancestor.
            if (UiHelpers.FindAncestor<DataGridRow>(e.Source) is not null)
                ShowCollectionsOfSelected();
        };
        _grid.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                ShowCollectionsOfSelected();
                e.Handled = true;
            }
        };
        var menu = new ContextMenu();
        var drill = new MenuItem
        {
            Header = "Show its collections",
            Icon = new MaterialIcon { Kind = MaterialIconKind.FileTreeOutline },
            InputGesture = new KeyGesture(Key.Enter),
        };
        drill.Click += (_, _) => ShowCollectionsOfSelected();
        var copy = new MenuItem { Header = "Copy name", Icon = new MaterialIcon { Kind = MaterialIconKind.ContentCopy } };
        copy.Click += async (_, _) =>
        {
            if (_grid.SelectedItem is Row row) await ClipboardHelper.SetTextAsync(row.Name);
        };
        var excel = new MenuItem { Header = "Copy rows (for Excel)", Icon = new MaterialIcon { Kind = MaterialIconKind.MicrosoftExcel } };
        excel.Click += async (_, _) =>
        {
            var selected = _grid.SelectedItems.OfType<Row>().ToList();
            // With no selection, every row currently shown (after filtering) is copied.
            await ClipboardHelper.SetTextAsync(RowsAsText(selected.Count > 0 ? selected : _rows));
        };
        // Only where drilling down does something: not when grouping by collection.
        menu.Opening += (_, _) => drill.IsVisible = CurrentGrouping != SizeGrouping.Collection;
        menu.Items.Add(drill);
        menu.Items.Add(copy);
        menu.Items.Add(excel);
        _grid.ContextMenu = menu;

        var footer = new TextBlock
        {
            Text = "Size is the uncompressed BSON of the documents (like dataSize), not the size on the server's disk: a backup has the definitions of the indexes, not their data. Double-click a database or a name pattern to see its collections.",
            Classes = { "muted", "small" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 6),
        };

        var toolbar = new Border { Classes = { "toolbar" }, Child = new StackPanel { Children = { header, paths, run } } };
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_tiles, Dock.Top);
        DockPanel.SetDock(options, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);

        // The grid is added last so the DockPanel gives it the remaining space.
        Content = new DockPanel { Children = { toolbar, _tiles, options, footer, _grid } };

        // While reading, the values are refreshed once a second.
        _refresh.Tick += (_, _) => RefreshValues();
        // Runs before any backup is loaded, so the compare columns start hidden and the first
        // column is named for the default grouping.
        UpdateColumns();
        _progressText.Text = "Choose a backup, optionally an older one to compare with, and press Analyze.";
    }

    /// <summary>
    /// Expose the grid, the rows, the status text and the grouping box to code in the same
    /// assembly.
    /// </summary>
    internal DataGrid ResultGrid => _grid;
    internal IReadOnlyList<Row> Rows => _rows;
    internal string ProgressText => _progressText.Text ?? "";
    internal ComboBox GroupingBox => _groupingBox;

    public string Header => "Compare backups";
    public MaterialIconKind Icon => MaterialIconKind.DatabaseArrowUp;
    public IBrush? IconBrush => Palette.Database;
    /// <summary>
    /// Once a backup is loaded, its location is added to the tab tooltip.
    /// </summary>
    public string? TabToolTip => _newer is null ? "Compare backups" : $"Compare backups · {_newer.Location}";
    public ServerNode? Server => null;
    public string? DatabaseName => null;
    public string? CollectionName => null;

    /// <summary>
    /// Cancels a running scan and stops the timer; the run's own finally block disposes its token
    /// source.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _refresh.Stop();
    }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected; clamping it to 0 falls back to the first
    /// grouping.
    /// </summary>
    private SizeGrouping CurrentGrouping => (SizeGrouping)Math.Max(0, _groupingBox.SelectedIndex);

    private void AddPathRow(Grid grid, int row, string label, TextBox box)
    {
        var labelText = DashboardUi.Text(label, "label");
        labelText.VerticalAlignment = VerticalAlignment.Center;
        labelText.MinWidth = 110;
        var file = new Button { Content = "File…" };
        var folder = new Button { Content = "Folder…" };
        ToolTip.SetTip(file, "An archive (mongodump --archive, also gzipped, or a password protected ZIP)");
        ToolTip.SetTip(folder, "A folder made by mongodump --out (or the folder of one database)");
        file.Click += async (_, _) => { if (await UiHelpers.PickFileAsync(this, label, ArchiveFiles) is { } f) box.Text = f; };
        folder.Click += async (_, _) => { if (await UiHelpers.PickFolderAsync(this, label) is { } f) box.Text = f; };
        // Pairs each control with its index, so the label, text box, File… and Folder… buttons
        // take grid columns 0 to 3; column 4 holds the swap button spanning both rows.
        foreach (var (control, column) in new Control[] { labelText, box, file, folder }.Select((c, i) => (c, i)))
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            grid.Children.Add(control);
        }
    }

    private DataGridTextColumn AddColumn(string header, string binding, string? sortBy = null, bool mono = false)
    {
        // SortMemberPath falls back to the displayed property when no numeric property is given;
        // RowsAsText also reads values through this path.
        var column = new DataGridTextColumn { Header = header, Binding = new Avalonia.Data.ReflectionBinding(binding), SortMemberPath = sortBy ?? binding };
        // The column keeps the default font when the application has no MonoFont resource or it is
        // not a FontFamily.
        if (mono && Application.Current?.TryGetResource("MonoFont", null, out var resource) == true && resource is FontFamily family)
            column.FontFamily = family;
        _grid.Columns.Add(column);
        return column;
    }

    // Changes exist only when an older backup is given, and grouping by collection
    // has no children to drill into.
    private void UpdateColumns()
    {
        bool compare = _older != null;
        foreach (var column in _compareColumns) column.IsVisible = compare;
        // The Collections column counts collections inside a group, so it is always 1 when
        // grouping by collection and is hidden.
        _collectionsColumn.IsVisible = CurrentGrouping != SizeGrouping.Collection;

        // Turns the plural grouping name into a singular header, e.g. "Databases" becomes
        // "Database".
        _grid.Columns[0].Header = GroupingNames[(int)CurrentGrouping] switch
        {
            "Collections" => "Collection",
            "Databases" => "Database",
            _ => "Name pattern",
        };
    }

    /// <summary>
    /// One scan per backup, feeding both the sizes and - when an older backup is
    /// given too - the difference. The two backups are read at the same time.
    /// </summary>
    internal async Task AnalyzeAsync()
    {
        // Trimming quotes allows a path pasted in quotation marks; an empty newer path stops
        // before anything is cancelled or cleared.
        string newerPath = Clean(_newerBox.Text), olderPath = Clean(_olderBox.Text);
        if (newerPath.Length == 0)
        {
            _progressText.Text = "Choose the backup first.";
            return;
        }

        // A second press cancels the earlier run. The local cts stays tied to this run even after
        // _cts is replaced.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        _progressText.Classes.Remove("warning");
        _analyzeButton.IsEnabled = false;
        _stopButton.IsEnabled = true;
        // Clears the previous results at once, so the grid never shows old numbers under new
        // paths.
        _newer = _older = null;
        Rebuild();

        var stopwatch = Stopwatch.StartNew();
        var errors = new List<string>();
        try
        {
            _progressText.Text = "Opening the backup…";
            // A remembered result needs no archive at all - and the file may be gone.
            var (newer, newReader) = await OpenAsync(newerPath, cts.Token);
            // The older backup is opened only after the newer one, so password prompts appear one
            // at a time. Without an older path, a null pair stands in for it.
            var (olderSizes, oldReader) = olderPath.Length > 0
                ? await OpenAsync(olderPath, cts.Token)
                : ((BackupSizes?)null, (DumpReader?)null);
            // OpenAsync returns null sizes only when a password prompt was cancelled. Returning
            // here still goes through finally, which restores the buttons.
            if (newer is null || (olderPath.Length > 0 && olderSizes is null))
            {
                _progressText.Text = "Not analyzed. The password was not entered.";
                return;
            }

            // The groups are shown before scanning, from what was known on opening, and their
            // numbers grow as the scan proceeds.
            _newer = newer;
            _older = olderSizes;
            UpdateColumns();
            Rebuild();

            var scans = new List<(BackupSizes Sizes, DumpReader Reader, double Weight)>();
            // A null reader means the sizes came from the cache, so that backup needs no scan.
            if (newReader is not null) scans.Add((newer, newReader, 0));
            if (oldReader is not null) scans.Add((olderSizes!, oldReader, 0));
            if (scans.Count > 0)
            {
                // weighted progress: the bigger backup is most of the work
                var weights = scans.Select(s => (double)Math.Max(1, s.Sizes.StoredBytes)).ToArray();
                var weighted = new double[scans.Count];
                _progressText.Text = "Reading the data…";
                _refresh.Start();

                async Task ScanAsync(int i)
                {
                    try
                    {
                        await scans[i].Sizes.ScanAsync(scans[i].Reader, fraction =>
                        {
                            weighted[i] = fraction;
                            double total = weighted.Select((f, j) => f * weights[j]).Sum() / weights.Sum();
                            // The text is changed on the UI thread. A callback arriving after a
                            // newer run started is ignored, because _cts no longer equals this
                            // run's source.
                            Dispatcher.UIThread.Post(() =>
                            {
                                if (_cts == cts) _progressText.Text = Progress(total, stopwatch.Elapsed);
                            });
                        }, cts.Token);
                        // Saved per finished backup, so stopping or losing the next
                        // one does not lose this one.
                        BackupSizeCache.Save(scans[i].Sizes);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The two scans can fail concurrently, so the shared list is locked.
                        // Cancellation is not caught here and propagates through Task.WhenAll.
                        lock (errors) errors.Add($"{Path.GetFileName(Path.TrimEndingDirectorySeparator(scans[i].Sizes.Location))}: {ex.Message}");
                    }
                }

                await Task.WhenAll(scans.Select((_, i) => ScanAsync(i)));
                // Covers a cancel that arrived when the scans ended without throwing, so the run
                // is still reported as stopped.
                cts.Token.ThrowIfCancellationRequested();
            }

            // Reaching here with no scans means both backups were served from the cache.
            string remembered = scans.Count == 0 ? " Both were read before, the result is remembered." : "";
            _progressText.Text = errors.Count > 0
                ? string.Join(" ", errors)
                : $"Done in {MongoStats.FormatDuration(stopwatch.Elapsed)}.{remembered}";
            if (errors.Count > 0) _progressText.Classes.Add("warning");
        }
        catch (OperationCanceledException)
        {
            // The rows are kept, showing the counts read before the stop. A run cancelled by a
            // newer one leaves the text to it.
            if (_cts == cts) _progressText.Text = "Stopped. The sizes show what was read so far.";
        }
        catch (Exception ex)
        {
            // These exception types already carry a readable message, such as a missing file;
            // anything else gets a general prefix.
            _progressText.Text = ex is FileNotFoundException or DirectoryNotFoundException or InvalidDataException or UnauthorizedAccessException
                ? ex.Message
                : $"The backup cannot be read: {ex.Message}";
        }
        finally
        {
            // Only the current run clears _cts and ends the reading state. A newer run has already
            // put its own source there, and its timer and the Stop button must still serve it.
            cts.Dispose();
            if (_cts == cts)
            {
                _cts = null;
                _refresh.Stop();
                _analyzeButton.IsEnabled = true;
                _stopButton.IsEnabled = false;
                Rebuild();
            }
        }
    }

    private static string Clean(string? path) => (path ?? "").Trim().Trim('"');

    /// <summary>
    /// The remaining time is elapsed × (1 − fraction) / fraction: at 25% after 20 s that is 20 ×
    /// 0.75 / 0.25 = 60 s left. It is shown only past 2% and 3 s, when the estimate is less
    /// erratic.
    /// </summary>
    private static string Progress(double fraction, TimeSpan elapsed)
    {
        string text = $"Reading the data… {fraction:P0}";
        if (fraction > 0.02 && elapsed.TotalSeconds >= 3)
            text += " · about " + MongoStats.FormatDuration(TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction)) + " left";
        return text;
    }

    /// <summary>
    /// Asks for an archive's password until it opens or the asking is cancelled,
    /// unless the sizes are remembered.
    /// </summary>
    private async Task<(BackupSizes? Sizes, DumpReader? Reader)> OpenAsync(string path, CancellationToken ct)
    {
        // The cache lookup runs on the thread pool so the UI stays responsive; a hit returns no
        // reader, which tells AnalyzeAsync to skip the scan.
        if (await Task.Run(() => BackupSizeCache.TryLoad(path), ct) is { } known)
            return (known, null);

        string? password = null;
        string prompt = $"The backup {Path.GetFileName(path)} is protected by a password.";
        while (true)
        {
            try
            {
                // The first try has no password. Each BackupPasswordException asks again with the
                // next answer, and a cancelled dialog ends the loop with a null pair.
                var reader = await Task.Run(() => DumpReader.OpenAsync(path, password, ct), ct);
                return (BackupSizes.FromReader(reader), reader);
            }
            catch (BackupPasswordException)
            {
                var answer = await InputWindow.AskPasswordAsync(UiHelpers.GetWindow(this), "Compare backups", prompt, null, "Open", "Cancel");
                if (answer is null) return (null, null);
                (password, _) = answer.Value;
                prompt = $"The password is not correct. Enter the password of {Path.GetFileName(path)}.";
            }
        }
    }

    /// <summary>
    /// Regroups from the loaded sizes. It is called on every grouping or filter change and on each
    /// state change of AnalyzeAsync.
    /// </summary>
    private void Rebuild()
    {
        UpdateColumns();
        if (_newer is null)
        {
            _rows = [];
            _grid.ItemsSource = _rows;
            _tiles.Children.Clear();
            _countText.Text = "";
            return;
        }

        var matcher = _filter.Matcher;
        // The filter is applied to the group names, so under database grouping it matches database
        // names, not collections.
        _rows = BackupSizeComparison.Group(_newer, _older, CurrentGrouping)
            .Where(g => matcher is null || matcher(g.Name))
            .Select(g => new Row(g, compare: _older != null))
            .ToList();
        // With an older backup, rows sort by the size of the change in either direction, so a
        // group that shrank by 5 GB ranks above one that grew by 2 GB. Ties go to the larger size,
        // then to the name in ordinal order.
        _rows = (_older is null
            ? _rows.OrderByDescending(r => r.Bytes).ThenBy(r => r.Name, StringComparer.Ordinal)
            : _rows.OrderByDescending(r => Math.Abs(r.BytesChange)).ThenByDescending(r => r.Bytes).ThenBy(r => r.Name, StringComparer.Ordinal))
            .ToList();
        _grid.ItemsSource = _rows;
        RefreshValues();
    }

    // Instead of replacing the items: the bindings read the values again
    // and the grid keeps its scroll position and selection.
    private void RefreshValues()
    {
        foreach (var row in _rows) row.Refresh();
        UpdateTiles();
        _countText.Text = $"{_rows.Count:N0} rows";
    }

    private void UpdateTiles()
    {
        _tiles.Children.Clear();
        if (_newer is not { } newer) return;

        var older = _older;
        // Bytes is the uncompressed BSON; StoredBytes, used for the last tile, is the size of the
        // backup files.
        long stored = newer.Bytes;
        long documents = newer.Documents;
        int collections = newer.Namespaces.Count;
        string detail;
        if (older is null)
        {
            _tiles.Children.Add(DashboardUi.Tile("Data in the backup", MongoStats.FormatBytes(stored), $"{documents:N0} documents", Severity.Ok, "Uncompressed BSON of all documents."));
            _tiles.Children.Add(DashboardUi.Tile("Collections", collections.ToString("N0"), $"in {newer.Namespaces.Select(n => n.Database).Distinct().Count():N0} databases", Severity.Ok));
            detail = newer.Gzip ? "gzipped" : "not compressed";
        }
        else
        {
            long change = stored - older.Bytes;
            _tiles.Children.Add(DashboardUi.Tile("Data in the backup", MongoStats.FormatBytes(stored),
                $"was {MongoStats.FormatBytes(older.Bytes)} · {Signed(change, FormatSize)} ({Percent(change, older.Bytes)})",
                change > older.Bytes / 10 && older.Bytes > 0 ? Severity.Warning : Severity.Ok, "Uncompressed BSON of all documents."));
            _tiles.Children.Add(DashboardUi.Tile("Documents", documents.ToString("N0"), $"was {older.Documents:N0} · {Signed(documents - older.Documents, v => v.ToString("N0"))}", Severity.Ok));
            var olderNames = older.Namespaces.Select(n => n.FullName).ToHashSet(StringComparer.Ordinal);
            int added = newer.Namespaces.Count(n => !olderNames.Contains(n.FullName));
            // The common collections are the newer count minus the new ones, and the rest of the
            // older ones were dropped. Example: older 10, newer 12 with 3 new gives 12 − 3 = 9
            // common and 10 − 9 = 1 dropped.
            int removed = older.Namespaces.Count - (collections - added);
            _tiles.Children.Add(DashboardUi.Tile("Collections", collections.ToString("N0"), $"{added:N0} new · {removed:N0} dropped", Severity.Ok));
            detail = $"older {MongoStats.FormatBytes(older.StoredBytes)} · {Signed(newer.StoredBytes - older.StoredBytes, FormatSize)}";
        }
        _tiles.Children.Add(DashboardUi.Tile("Backup on the disk", MongoStats.FormatBytes(newer.StoredBytes), detail, Severity.Ok));
    }

    private static string FormatSize(long value) => MongoStats.FormatBytes(value);

    /// <summary>
    /// Positive values get an explicit "+", zero reads "no change", and a negative value is passed
    /// to the formatter with nothing added.
    /// </summary>
    private static string Signed(long value, Func<long, string> format)
        => value > 0 ? "+" + format(value) : value == 0 ? "no change" : format(value);

    /// <summary>
    /// With no earlier size there is no ratio, so the result is "new"; otherwise 50 more on 200
    /// formats as about +25.0% in P1.
    /// </summary>
    private static string Percent(long change, long before)
        => before != 0 ? (change >= 0 ? "+" : "") + ((double)change / before).ToString("P1") : "new";

    // Shows the collections of the selected database or name pattern by filtering
    // on it and switching to the grouping by collection.
    private void ShowCollectionsOfSelected()
    {
        if (_grid.SelectedItem is not Row row || CurrentGrouping == SizeGrouping.Collection) return;
        _filterBox.Text = CurrentGrouping == SizeGrouping.Database ? row.Name + ".*" : row.Name;
        _groupingBox.SelectedIndex = 0;
    }

    private string RowsAsText(IReadOnlyList<Row> rows)
    {
        // Only visible columns are copied, and each cell is read through its SortMemberPath, so
        // sizes and counts go out as raw numbers Excel can sum instead of formatted text.
        var columns = _grid.Columns.OfType<DataGridTextColumn>().Where(c => c.IsVisible).ToList();
        var text = new System.Text.StringBuilder();
        text.AppendLine(string.Join('\t', columns.Select(c => c.Header)));
        foreach (var row in rows)
            text.AppendLine(string.Join('\t',
                columns.Select(c => typeof(Row).GetProperty(c.SortMemberPath)?.GetValue(row)?.ToString() ?? "")));
        return text.ToString();
    }

    /// <summary>
    /// A grid row that reads every value live from its SizeGroup and stores no copies, so Refresh
    /// alone shows numbers updated by a running scan.
    /// </summary>
    internal sealed class Row : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly SizeGroup _group;
        private readonly bool _compare;

        public Row(SizeGroup group, bool compare)
        {
            _group = group;
            _compare = compare;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string Name => _group.Name;
        public int Collections => _group.Newer.Count;
        public long Bytes => _group.Bytes;
        public long BytesChange => _group.Bytes - _group.OlderBytes;
        /// <summary>
        /// A group with no older bytes but some new ones gets double.MaxValue, so new groups sort
        /// above every real percentage; groups empty on both sides get 0.
        /// </summary>
        public double PercentChange => _group.OlderBytes != 0 ? (double)BytesChange / _group.OlderBytes
            : _group.Bytes != 0 ? double.MaxValue : 0;
        public long Documents => _group.Documents;
        public long DocumentsChange => _group.Documents - _group.OlderDocuments;
        /// <summary>
        /// Integer division: 1,000 bytes over 3 documents averages 333.
        /// </summary>
        public long Average => _group.Documents != 0 ? _group.Bytes / _group.Documents : 0;
        public long OlderAverage => _group.OlderDocuments != 0 ? _group.OlderBytes / _group.OlderDocuments : 0;
        public long Largest => _group.LargestDocument;
        public int Indexes => _group.Indexes;

        /// <summary>
        /// The difference in collections is shown only when comparing and the counts differ, e.g.
        /// 12 now and 10 before reads "12 (+2)".
        /// </summary>
        public string CollectionsText => _compare && Collections != _group.Older.Count
            ? $"{Collections:N0} ({Signed(Collections - _group.Older.Count, v => v.ToString("N0"))})" : Collections.ToString("N0");
        public string SizeText => MongoStats.FormatBytes(Bytes);
        public string ChangeText => BytesChange != 0 ? Signed(BytesChange, FormatSize) : "";
        /// <summary>
        /// Hidden for a group with no collections left, and shows "new" when the older size was
        /// zero.
        /// </summary>
        public string PercentText => BytesChange != 0 && _group.Newer.Count > 0 ? Percent(BytesChange, _group.OlderBytes) : "";
        public string DocumentsText => Documents.ToString("N0");
        public string DocumentsChangeText => DocumentsChange != 0 ? Signed(DocumentsChange, v => v.ToString("N0")) : "";
        public string AverageText => Documents != 0 ? MongoStats.FormatBytes(Average) : "";
        public string OlderAverageText => _group.OlderDocuments != 0 ? MongoStats.FormatBytes(OlderAverage) : "";
        public string LargestText => Largest != 0 ? MongoStats.FormatBytes(Largest) : "";
        /// <summary>
        /// An index difference is shown only when the group has collections in both backups, so a
        /// wholly new or dropped group shows just its count.
        /// </summary>
        public string IndexesText => !_compare || Indexes == _group.OlderIndexes || _group.Newer.Count <= 0 || _group.Older.Count <= 0
            ? Indexes.ToString() : $"{Indexes} ({Signed(Indexes - _group.OlderIndexes, v => v.ToString())})";
        public string Status
        {
            get
            {
                var parts = new List<string>();
                if (_compare)
                {
                    // With at most one collection on each side, the status reads just "new" or
                    // "dropped" without a count.
                    bool fewCollections = _group.Newer.Count + _group.Older.Count <= 2;
                    if (_group.Added > 0) parts.Add(fewCollections ? "new" : $"{_group.Added:N0} new");
                    if (_group.Removed > 0) parts.Add(fewCollections ? "dropped" : $"{_group.Removed:N0} dropped");
                }
                if (_group.Incomplete) parts.Add("incomplete");
                return string.Join(" · ", parts);
            }
        }

        /// <summary>
        /// An empty property name tells bindings that all properties of the row changed.
        /// </summary>
        public void Refresh() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
    }
}
