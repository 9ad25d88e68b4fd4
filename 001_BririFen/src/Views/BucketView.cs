/*
 * Shows the files collection of a GridFS bucket (the bucket name plus ".files") in a read-only
 * grid, PageSize rows at a time, sorted by file name and then _id. The filter box, Refresh and the
 * previous and next buttons change _page and call LoadAsync. LoadAsync counts the matching files
 * and reads one page on a worker thread, then fills the grid, the page text and the button states.
 * The first load waits until the tab is loaded. When the tab opens with a file name, the filter
 * starts as that name, and each load selects the first row on the page whose name equals it
 * exactly.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MongoDB.Bson;
using MongoDB.Driver;
using BririFen.Services;
using BririFen.ViewModels;

namespace BririFen.Views;

/// <summary>
/// The files of a GridFS bucket, a page at a time and filtered by name. Given a file name, the tab
/// opens filtered to it with the file selected.
/// </summary>
public sealed class BucketView : UserControl, ITabContent
{
    /// <summary>
    /// Page 1 with 250 matching files shows rows 101–200.
    /// </summary>
    const int PageSize = 100;

    readonly BucketNode _node;
    readonly string? _fileName;
    readonly TextBox _filterBox;
    readonly Button _prevButton, _nextButton;
    readonly TextBlock _pageText, _statusText;
    readonly DataGrid _grid;
    /// <summary>
    /// The page is counted from zero. Enter and Refresh reset it to 0, and the arrows step it by
    /// one.
    /// </summary>
    int _page;
    long _total;

    public BucketView(BucketNode node, IShell shell, string? fileName = null)
    {
        _node = node;
        _fileName = fileName;

        // Seeding the filter with the file name makes the first load list only files whose names
        // contain it.
        _filterBox = new TextBox { PlaceholderText = "File name contains…", Width = 260, Text = fileName };
        _filterBox.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { _page = 0; await LoadAsync(); } };
        var refresh = new Button { Content = UiHelpers.IconText(MaterialIconKind.Refresh, "Refresh") };
        refresh.Click += async (_, _) => { _page = 0; await LoadAsync(); };
        _prevButton = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.ChevronLeft }, IsEnabled = false };
        // This button is enabled only when _page > 0, so clicking it never makes the page
        // negative.
        _prevButton.Click += async (_, _) => { _page--; await LoadAsync(); };
        _nextButton = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.ChevronRight }, IsEnabled = false };
        // This button is enabled only while rows remain past this page.
        _nextButton.Click += async (_, _) => { _page++; await LoadAsync(); };
        _pageText = new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
        _statusText = new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        // Column sorting is off because the order comes from the query's sort, across all pages.
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            CanUserSortColumns = false,
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = "File name", Binding = new ReflectionBinding(nameof(FileRow.FileName)), MaxWidth = 360 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Length", Binding = new ReflectionBinding(nameof(FileRow.LengthText)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Uploaded", Binding = new ReflectionBinding(nameof(FileRow.UploadText)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Content type", Binding = new ReflectionBinding(nameof(FileRow.ContentType)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "_id", Binding = new ReflectionBinding(nameof(FileRow.IdText)) });
        UiHelpers.AllowWideningCappedColumns(_grid);

        var header = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
        header.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Fan, Foreground = Palette.Bucket });
        // The title names the database and the bucket prefix, not the ".files" collection.
        header.Children.Add(new TextBlock { Text = $"GridFS files: {node.DatabaseNode.Name}.{node.Name}", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        header.Children.Add(_filterBox);
        header.Children.Add(refresh);
        header.Children.Add(_prevButton);
        header.Children.Add(_pageText);
        header.Children.Add(_nextButton);

        var toolbar = new Border { Classes = { "toolbar" }, Child = header };
        var status = new Border { Padding = new Thickness(10, 4), Child = _statusText };
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        Content = new DockPanel { Children = { toolbar, status, _grid } };

        // As with the statistics tab, the first load waits until the tab is shown.
        Loaded += OnFirstLoaded;
    }

    public string Header => $"{_node.Name} · files";
    public MaterialIconKind Icon => MaterialIconKind.FileTree;
    public IBrush IconBrush => Palette.Bucket;
    public string TabToolTip => $"{_node.Server.Name} / {DatabaseName} · bucket {CollectionName} · files";
    public ServerNode Server => _node.Server;
    public string DatabaseName => _node.DatabaseNode.Name;
    public string CollectionName => _node.Name;

    /// <summary>The files of the page shown.</summary>
    internal IReadOnlyList<FileRow> Rows => _grid.ItemsSource as IReadOnlyList<FileRow> ?? [];
    internal FileRow? SelectedFile => _grid.SelectedItem as FileRow;

    async void OnFirstLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Unsubscribing first keeps a later Loaded event, such as the tab being shown again, from
        // loading again and resetting the grid.
        Loaded -= OnFirstLoaded;
        await LoadAsync();
    }

    IMongoDatabase Database => _node.DatabaseNode.Database;

    /// <summary>Loads the page of files whose name contains the filter (case-insensitive), by name.</summary>
    internal async Task LoadAsync()
    {
        var text = _filterBox.Text?.Trim() ?? "";
        // Regex.Escape makes the typed text match literally, and "i" ignores case: "a.b" matches
        // "A.B.txt" but not "axb". Empty text matches every file.
        var filter = text.Length == 0 ? new BsonDocument()
            : new BsonDocument("filename", new BsonRegularExpression(Regex.Escape(text), "i"));
        var files = Database.GetCollection<BsonDocument>(_node.Name + ".files");
        _statusText.Text = "Loading…";
        try
        {
            var (total, docs) = await Task.Run(async () =>
            {
                // The count is taken with the same filter as the page and feeds the "of N" text
                // and the next button.
                var count = await files.CountDocumentsAsync(filter);
                var page = await files.Find(filter)
                    .Sort(new BsonDocument { { "filename", 1 }, { "_id", 1 } })
                    .Skip(_page * PageSize).Limit(PageSize).ToListAsync();
                return (count, page);
            });
            _total = total;
            var rows = docs.Select(FileRow.From).ToList();
            _grid.ItemsSource = rows;
            var first = _page * PageSize;
            // With page 1, 100 rows and 250 files this reads "101–200 of 250"; with no match, "no
            // files".
            _pageText.Text = total == 0 ? "no files" : $"{first + 1:N0}–{first + rows.Count:N0} of {total:N0}";
            _prevButton.IsEnabled = _page > 0;
            // On page 2 of 250 files, 200 + 50 is not below 250, so next is disabled.
            _nextButton.IsEnabled = first + rows.Count < total;
            _statusText.Text = "";
            // The name must match exactly and case-sensitively, and only rows on the current page
            // are searched.
            if (_fileName is not null && rows.FirstOrDefault(r => r.FileName == _fileName) is { } wanted)
            {
                _grid.SelectedItem = wanted;
                _grid.ScrollIntoView(wanted, null);
            }
        }
        catch (Exception ex)
        {
            // On failure the grid, page text and buttons keep their previous state; only the
            // status shows the error.
            _statusText.Text = MongoClients.DescribeError(ex);
        }
    }

    /// <summary>One file document of the bucket.</summary>
    internal sealed record FileRow(BsonValue Id, string FileName, long Length, DateTime? UploadDate, string? ContentType)
    {
        /// <summary>
        /// The byte count is formatted by MongoStats.FormatBytes.
        /// </summary>
        public string LengthText => MongoStats.FormatBytes(Length);
        /// <summary>
        /// A missing or invalid upload date leaves the column empty; a valid one shows as local
        /// time in the short "g" format.
        /// </summary>
        public string UploadText => UploadDate is { } d ? d.ToString("g") : "";
        public string IdText => Id.ToString() ?? "";

        /// <summary>The content type as the statistics read it: contentType, else metadata.contentType.</summary>
        public static FileRow From(BsonDocument d) => new(
            d["_id"],
            d.GetValue("filename", "").ToString() ?? "",
            MongoStats.Long(d, "length"),
            d.TryGetValue("uploadDate", out var date) && date.IsValidDateTime ? date.ToLocalTime() : null,
            (d.GetValue("contentType", BsonNull.Value) is BsonString t ? t : d.GetValue("metadata", BsonNull.Value) is BsonDocument m && m.GetValue("contentType", BsonNull.Value) is BsonString mt ? mt : null)?.Value);
    }
}
