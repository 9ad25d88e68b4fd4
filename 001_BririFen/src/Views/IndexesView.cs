/*
 * Shows a collection's indexes in a read-only grid and lets the user refresh, create and drop
 * them. LoadAsync fetches the index specs, the $indexStats usage and the collection's index sizes
 * away from the UI thread. It turns each spec into an IndexRow through ToRow, then replaces the
 * grid's items and keeps the selection by index name. Create and drop each run their command and
 * then reload, so the grid shows what the server reports, not a local edit. A load counter lets
 * only the latest load write to the grid and the status line. The first load runs when the view is
 * first attached.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using MongoDB.Bson;
using MongoDB.Driver;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;

namespace BririFen.Views;

/// <summary>
/// The indexes of a collection: keys, options, size and how often each was used since the server
/// started ($indexStats); create one in the New index dialog, drop one.
/// </summary>
public sealed class IndexesView : UserControl, ITabContent
{
    readonly CollectionNode _node;
    readonly Button _dropButton;
    readonly TextBlock _summaryText, _statusText;
    readonly DataGrid _grid;
    /// <summary>
    /// Counts the loads started so far; each load remembers its own number and writes its results
    /// only while that number is still the latest.
    /// </summary>
    int _loads;

    public IndexesView(CollectionNode node)
    {
        _node = node;

        var refresh = new Button { Content = UiHelpers.IconText(MaterialIconKind.Refresh, "Refresh") };
        refresh.Click += async (_, _) => await LoadAsync();
        var create = new Button { Content = UiHelpers.IconText(MaterialIconKind.Plus, "New index…"), Classes = { "accent" } };
        create.Click += async (_, _) => await NewIndexAsync();
        _dropButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.Delete, "Drop index"), IsEnabled = false };
        _dropButton.Click += async (_, _) => await DropAsync();
        _summaryText = new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
        _statusText = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };

        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
        };
        _grid.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new ReflectionBinding(nameof(IndexRow.Name)), MaxWidth = 260 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Keys", Binding = new ReflectionBinding(nameof(IndexRow.Keys)), MaxWidth = 360 });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Unique", Binding = new ReflectionBinding(nameof(IndexRow.Unique)) });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Sparse", Binding = new ReflectionBinding(nameof(IndexRow.Sparse)) });
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Hidden", Binding = new ReflectionBinding(nameof(IndexRow.Hidden)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "TTL", Binding = new ReflectionBinding(nameof(IndexRow.Ttl)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Collation", Binding = new ReflectionBinding(nameof(IndexRow.Collation)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Size", Binding = new ReflectionBinding(nameof(IndexRow.Size)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Uses", Binding = new ReflectionBinding(nameof(IndexRow.OpsText)) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Counted since", Binding = new ReflectionBinding(nameof(IndexRow.UsedSince)) { StringFormat = "{0:g}" } });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Other options", Binding = new ReflectionBinding(nameof(IndexRow.Options)), MaxWidth = 360 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Uses per member", Binding = new ReflectionBinding(nameof(IndexRow.UsageDetail)), MaxWidth = 360 });
        UiHelpers.AllowWideningCappedColumns(_grid);
        // The _id index belongs to the collection: MongoDB refuses to drop it.
        _grid.SelectionChanged += (_, _) => _dropButton.IsEnabled = SelectedIndex is { Name: not "_id_" };

        var header = new WrapPanel { ItemSpacing = 8, LineSpacing = 6 };
        header.Children.Add(new MaterialIcon { Kind = Icon, Foreground = Palette.Collection });
        header.Children.Add(new TextBlock { Text = $"Indexes: {DatabaseName}.{CollectionName}", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        header.Children.Add(refresh);
        header.Children.Add(new Border { Classes = { "vseparator" } });
        header.Children.Add(create);
        header.Children.Add(_dropButton);
        header.Children.Add(_summaryText);

        var toolbar = new Border { Classes = { "toolbar" }, Child = header };
        var status = new Border { Padding = new Thickness(10, 4), Child = _statusText };
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        Content = new DockPanel { Children = { toolbar, status, _grid } };

        // The load waits for the view to be attached, and the handler unhooks itself, so attaching
        // the tab again does not load again.
        Loaded += OnFirstLoaded;
    }

    public CollectionNode Node => _node;
    public string Header => $"{_node.Name} · indexes";
    public MaterialIconKind Icon => MaterialIconKind.TableKey;
    public IBrush IconBrush => Palette.Collection;
    public string TabToolTip => $"{_node.Server.Name} / {DatabaseName}.{CollectionName} · indexes";
    public ServerNode Server => _node.Server;
    public string DatabaseName => _node.DatabaseNode.Name;
    public string CollectionName => _node.Name;

    /// <summary>
    /// Empty until a load succeeds; a load that fails leaves the rows it found before.
    /// </summary>
    internal IReadOnlyList<IndexRow> Rows => _grid.ItemsSource as IReadOnlyList<IndexRow> ?? [];
    internal IndexRow? SelectedIndex
    {
        get => _grid.SelectedItem as IndexRow;
        set => _grid.SelectedItem = value;
    }
    /// <summary>
    /// The status line's current text, or empty when it has none.
    /// </summary>
    internal string Status => _statusText.Text ?? "";

    async void OnFirstLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Loaded -= OnFirstLoaded;
        await LoadAsync();
    }

    IMongoDatabase Database => _node.DatabaseNode.Database;

    /// <summary>
    /// Reads the indexes, their usage and their sizes. Usage and sizes are extras: a server that
    /// refuses them ($indexStats needs its own privilege) still lists the indexes.
    /// </summary>
    internal async Task LoadAsync()
    {
        _statusText.Text = "Loading…";
        // A load that ends after a newer one (the first load and the one after a create) is dropped.
        var load = ++_loads;
        try
        {
            // The three server round trips run on the thread pool; the code after this await sets
            // the controls.
            var (specs, usage, usageError, sizes) = await Task.Run(async () =>
            {
                var specs = await (await _node.Collection.Indexes.ListAsync()).ToListAsync();
                List<BsonDocument> usage = [];
                string? usageError = null;
                // Only a driver error from $indexStats becomes a message. A failure while listing
                // the specs or reading the stats fails the whole load.
                try
                {
                    var pipeline = new[] { new BsonDocument("$indexStats", new BsonDocument()) };
                    usage = await (await _node.Collection.AggregateAsync<BsonDocument>(pipeline)).ToListAsync();
                }
                catch (MongoException ex)
                {
                    usageError = MongoClients.DescribeError(ex);
                }
                var stats = await MongoStats.CollectionStatsAsync(Database, _node.Name, CancellationToken.None);
                // indexSizes maps each index name to its size in bytes. A missing or non-document
                // value becomes an empty document, which leaves every Size cell blank and makes
                // the total 0.
                return (specs, usage, usageError, stats.GetValue("indexSizes", new BsonDocument()) as BsonDocument ?? new BsonDocument());
            });
            // A newer load has started since this one began, so these results are thrown away.
            if (load != _loads) return;
            var rows = specs.Select(spec => ToRow(spec, usage, usageError, sizes)).ToList();
            // The selected name is read before the items are replaced, because the new rows are
            // new objects. If that index is gone, no row ends up selected.
            var selected = SelectedIndex?.Name;
            _grid.ItemsSource = rows;
            SelectedIndex = rows.FirstOrDefault(r => r.Name == selected);
            // Non-numeric entries count as 0. For example, sizes of 4096 and 8192 give a total of
            // 12288 bytes, which goes to FormatBytes.
            var total = sizes.Sum(e => e.Value.IsNumeric ? e.Value.ToDouble() : 0);
            _summaryText.Text = $"{rows.Count} {(rows.Count == 1 ? "index" : "indexes")} · {MongoStats.FormatBytes(total)}";
            // A successful load clears any earlier message, or explains that usage is missing
            // while the indexes are still listed.
            _statusText.Text = usageError is null ? "" : "Index usage is not available: " + usageError;
        }
        catch (Exception ex)
        {
            // Only the latest load reports its error; an older load that fails stays silent.
            if (load == _loads) _statusText.Text = MongoClients.DescribeError(ex);
        }
    }

    static IndexRow ToRow(BsonDocument spec, List<BsonDocument> usage, string? usageError, BsonDocument sizes)
    {
        // Null when the spec has no string name, and then no usage or size row can match it.
        var name = spec.GetValue("name", BsonNull.Value) is BsonString s ? s.Value : null;
        // On a replica set or a sharded cluster each member reports its own uses of the index.
        var members = usage.Where(u => u.GetValue("name", "") == (name ?? "")).ToList();
        // Null means no member reported this index, which the Uses column shows differently from
        // 0. For example, members with 5 and 7 ops give 12.
        long? ops = members.Count == 0 ? null : members.Sum(m => MongoStats.Long(m, "accesses.ops"));
        // The earliest valid since date across the members, in local time; when no member has one,
        // Min over the nulls gives null.
        DateTime? since = members.Select(m => m.GetValue("accesses", new BsonDocument()).AsBsonDocument.GetValue("since", BsonNull.Value))
            .Where(v => v.IsValidDateTime).Select(v => (DateTime?)v.ToLocalTime()).Min();
        // When usage was refused, every row shows that error here instead of the per-member list,
        // which reads like host: count, joined with "; ".
        var detail = usageError ?? string.Join("; ", members.Select(m => $"{m.GetValue("host", "")}: {MongoStats.FormatNumber(MongoStats.Long(m, "accesses.ops"))}"));

        // Only a numeric expireAfterSeconds gives a TTL; for example, 3600 is formatted as a
        // one-hour TimeSpan.
        var ttl = spec.GetValue("expireAfterSeconds", BsonNull.Value) is { IsNumeric: true } seconds
            ? MongoStats.FormatDuration(TimeSpan.FromSeconds(seconds.ToDouble())) : "";
        // The locale is always shown, and the strength is added only when it is not 3, with a
        // missing strength read as 3. For example, fr with strength 2 shows "fr · strength 2".
        var collation = spec.GetValue("collation", BsonNull.Value) is BsonDocument c
            ? c.GetValue("locale", "").ToString() + (c.GetValue("strength", 3).ToInt32() is var strength and not 3 ? $" · strength {strength}" : "")
            : "";
        var shown = new HashSet<string> { "v", "key", "name", "ns", "unique", "sparse", "hidden", "expireAfterSeconds", "collation" };
        // Keeps only the options that no other column shows, so Other options stays empty for a
        // plain index.
        var rest = new BsonDocument(spec.Where(e => !shown.Contains(e.Name)));
        // The size is looked up by index name, and a nameless or non-numeric entry leaves it
        // blank.
        var size = name is not null && sizes.GetValue(name, BsonNull.Value) is { IsNumeric: true } bytes ? MongoStats.FormatBytes(bytes.ToDouble()) : "";

        return new IndexRow(
            name,
            BsonFormat.ToJson(spec.GetValue("key", new BsonDocument()), pretty: false),
            spec.GetValue("unique", false).ToBoolean(),
            spec.GetValue("sparse", false).ToBoolean(),
            spec.GetValue("hidden", false).ToBoolean(),
            ttl,
            collation,
            rest.ElementCount == 0 ? "" : BsonFormat.ToJson(rest, pretty: false),
            size,
            ops,
            since,
            detail,
            spec);
    }

    /// <summary>Opens the New index dialog and creates the index it returns.</summary>
    internal async Task NewIndexAsync()
    {
        // Opened from the main window with the tab, the dialog waits for the list so it can warn about a duplicate.
        if (Rows.Count == 0) await LoadAsync();
        // The dialog gets the current specs; when it returns a spec, that spec is the whole
        // document sent to the server.
        var spec = await CreateIndexWindow.ShowAsync(UiHelpers.GetWindow(this), _node, Rows.Select(r => r.Spec).ToList(), new BsonDocument());
        // Null means the dialog was cancelled.
        if (spec is null) return;
        // The name comes from the spec; a spec without one gives an empty name in the messages and
        // the later lookup.
        var name = spec.GetValue("name", "").ToString();
        _statusText.Text = $"Creating index {name}…";
        try
        {
            // createIndexes takes an array of specs, and this one holds just the single new spec.
            var command = new BsonDocument { { "createIndexes", _node.Name }, { "indexes", new BsonArray { spec } } };
            await Task.Run(() => Database.RunCommandAsync<BsonDocument>(command));
            // The list is reloaded before the new index is selected by name, because the new row
            // exists only after the load.
            await LoadAsync();
            SelectedIndex = Rows.FirstOrDefault(r => r.Name == name);
            _statusText.Text = $"Index {name} created.";
        }
        catch (Exception ex)
        {
            // A failed create clears the status and reports the error in a dialog, while a failed
            // drop writes it to the status line.
            _statusText.Text = "";
            await MessageDialog.ShowErrorAsync(UiHelpers.GetWindow(this), "The index could not be created: " + MongoClients.DescribeError(ex), "Error");
        }
    }

    /// <summary>Drops the selected index after the user confirms; never the _id index.</summary>
    internal async Task DropAsync()
    {
        // Needs a selected row with a non-null name other than _id_, which also guards calls made
        // directly, not only through the disabled button.
        if (SelectedIndex is not { Name: { } name and not "_id_" } row) return;
        if (!await MessageDialog.ConfirmAsync(UiHelpers.GetWindow(this), $"Drop the index {name} {row.Keys} of {DatabaseName}.{CollectionName}?", "Drop index", "Drop"))
            return;
        try
        {
            // The index is dropped by name, and the reload then removes its row.
            await Task.Run(() => _node.Collection.Indexes.DropOneAsync(name));
            await LoadAsync();
            _statusText.Text = $"Index {name} dropped.";
        }
        catch (Exception ex)
        {
            _statusText.Text = MongoClients.DescribeError(ex);
        }
    }
}
