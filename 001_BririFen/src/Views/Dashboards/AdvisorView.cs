/*
 * Builds the query advisor tab: a toolbar picks one of three sources, and RefreshAsync reads that
 * source through a QueryAdvisorSession on a worker thread, then stores the returned shapes and
 * members and redraws the summary tiles, the grid and the detail pane on the UI thread. Each grid
 * row wraps one QueryShapeStats; selecting a row fills the advice text, the example command, the
 * grouped shapes and the buttons, and the buttons and context menu act on the selected row to
 * explain, create an index, open tabs or ask the assistant. A watch timer repeats the refresh, and
 * the _refreshing flag keeps at most one read running at a time; a source change that lands during
 * a read clears the session and reads again when that read ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MongoDB.Bson;
using Material.Icons;
using Material.Icons.Avalonia;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views.Editors;

namespace BririFen.Views.Dashboards;

/// <summary>
/// Tab of the Query advisor. It reads the slow queries either from the in-memory
/// log of every member of the replica set (always there, nothing to enable), from $queryStats
/// (every query shape, MongoDB 8.0 and newer), or from what is running right now ($currentOp),
/// groups them per query shape and judges every shape by the indexes the same members already
/// use. The reads stay on the members that own them and go to a secondary when there is one:
/// the advisor adds no load on the primary. The reading is current, not history - the log is a
/// few hundred lines that the noisiest replica set member fills within minutes, shown with the
/// oldest line it still holds - and the advice is a heuristic: nothing is enabled or changed on
/// the server, and whatever is suggested is checked again after the index is built.
/// </summary>
public sealed class AdvisorView : UserControl, ITabContent, IDisposable
{
    // Order of the sources and what each one says. The log stays first: it needs nothing enabled
    // and works on every mongod still in support.
    private static readonly (QuerySource Source, string Label, string Tooltip)[] Sources =
    {
        (QuerySource.Log, "Server log (slow queries)",
            "The \"Slow query\" lines of the in-memory log of each member: operations slower than " +
            "slowOpThresholdMs (100 ms by default). Always on, nothing to enable. The buffer holds " +
            "the last 1024 lines - use Watch on a busy server."),
        (QuerySource.QueryStats, "$queryStats (all queries)",
            "Every query shape the server has seen with its counts and times, kept in memory by the " +
            "server. MongoDB 8.0 or newer (on 7.x only Atlas)."),
        (QuerySource.CurrentOp, "Running now",
            "What runs right now, sampled every few seconds ($currentOp). Catches long operations " +
            "while they run - no plan counters, only the plan and how long so far."),
    };

    // One sample every few seconds would only repeat the same few lines, and a full currentOp is
    // answered in a millisecond, so it can be kept short.
    private static readonly TimeSpan WatchLog = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan WatchOps = TimeSpan.FromSeconds(2);

    private readonly ServerNode _server;
    private readonly string? _database;
    private readonly IShell _shell;
    private readonly QueryAdvisorSession _session;
    private readonly ToggleButton _byIndexButton;
    private readonly ComboBox _sourceBox;
    private readonly Button _refreshButton;
    private readonly Button _stopButton;
    private readonly ToggleButton _watchButton;
    private readonly CheckBox _adviceOnly;
    private readonly TextBox _search;
    private readonly TextBlock _statusText;
    private readonly WrapPanel _tiles;
    private readonly ProgressBar _busy;
    private readonly TextBlock _emptyText;
    private readonly DataGrid _grid;
    private readonly DispatcherTimer _timer;

    private readonly MaterialIcon _adviceIcon;
    private readonly TextBlock _adviceSummary;
    private readonly TextBlock _adviceDetail;
    private readonly TextBlock _createText;
    private readonly Button _createButton;
    private readonly Button _explainButton;
    private readonly Button _askAiButton;
    private readonly Button _indexesButton;
    private readonly Button _dataButton;
    private readonly Button _copyButton;
    private readonly JsonEditor _example;
    private readonly JsonEditor _explain;
    private readonly TextBlock _explainTitle;
    private readonly TextBlock _exampleTitle;
    private readonly DataGrid _shapesGrid;
    private readonly Grid _exampleGrid;
    /// <summary>
    /// Latest result of the session, one entry per query shape; it is replaced on each successful
    /// refresh and emptied when the source changes, and every render reads from it.
    /// </summary>
    private List<QueryShapeStats> _shapes = new();
    /// <summary>
    /// Members of the last successful read, handed to each Row so the "Per member" column can show
    /// a count for each member that answered.
    /// </summary>
    private List<IndexUsageSource> _members = new();
    /// <summary>
    /// Token source of the read in progress, or null when none runs; the Stop button and Dispose
    /// cancel through it, and only the refresh that created it sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set for the whole of RefreshAsync; a refresh requested while it is set (timer tick, Watch,
    /// source change, first load) returns at once instead of starting a second read.
    /// </summary>
    private bool _refreshing;

    public AdvisorView(ServerNode server, IShell shell, string? database = null)
    {
        _server = server;
        _database = database;
        _shell = shell;
        // The session holds the chosen source, the per-member results and the cached indexes; with
        // a database it limits the reading to that database, without one it covers the whole
        // server.
        _session = new QueryAdvisorSession(server.Info, server.Client) { Database = database };

        // Switches the grid between one row per shape and one row per suggested index; RenderGrid
        // reads its state on each redraw.
        _byIndexButton = new ToggleButton { Content = UiHelpers.IconText(MaterialIconKind.VectorArrangeAbove, "By index") };
        // The labels are taken from Sources in their order, so SelectedIndex is also the index
        // into Sources in the SelectionChanged handler.
        _sourceBox = new ComboBox
        {
            ItemsSource = Sources.Select(s => s.Label).ToList(),
            SelectedIndex = 0,
            MinWidth = 210,
        };
        _refreshButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.Refresh, "Refresh") };
        _refreshButton.Classes.Add("accent");
        // Stays disabled until RefreshAsync starts a read, and is disabled again in its finally
        // block.
        _stopButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.Stop, "Stop"), IsEnabled = false };
        _watchButton = new ToggleButton { Content = UiHelpers.IconText(MaterialIconKind.Play, "Watch") };
        _adviceOnly = new CheckBox { Content = "Only with advice", VerticalAlignment = VerticalAlignment.Center };
        _search = new TextBox { Width = 220, PlaceholderText = "Collection or query…", VerticalAlignment = VerticalAlignment.Center };
        _statusText = DashboardUi.Text("", "muted");
        _tiles = new WrapPanel();
        // Thin indeterminate bar laid over the top of the grid while a read runs.
        _busy = new ProgressBar { IsIndeterminate = true, VerticalAlignment = VerticalAlignment.Top, Height = 4, MinHeight = 4, IsVisible = false };
        _emptyText = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 48),
            IsVisible = false,
        };
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            CanUserSortColumns = true,
        };
        // Drives Watch; its interval starts at the log interval and is switched per source in the
        // SelectionChanged handler.
        _timer = new DispatcherTimer();

        _adviceIcon = new MaterialIcon { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        _adviceSummary = DashboardUi.Text("");
        _adviceDetail = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
        _createText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        _createButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.VectorArrangeAbove, "Create index…") };
        _createButton.Classes.Add("accent");
        _explainButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.DatabaseSearch, "Explain") };
        _askAiButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.AutoAwesome, "Ask AI") };
        _indexesButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.VectorArrangeAbove, "Open indexes") };
        _dataButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.DatabaseEye, "Open data") };
        _copyButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.ContentCopy, "Copy createIndex") };

        // Read-only editor for the slowest example of the selected shape, pretty-printed JSON of
        // the command as received.
        _example = new JsonEditor { IsReadOnly = true, Mode = QueryEditorMode.Document, ShowLineNumbers = false, ShowFolding = true, Padding = new Thickness(4) };
        // Read-only editor for the planner result of ExplainAsync; RenderDetail empties it
        // whenever the selection changes.
        _explain = new JsonEditor { IsReadOnly = true, Mode = QueryEditorMode.Document, ShowLineNumbers = false, ShowFolding = true, Padding = new Thickness(4) };
        _explainTitle = DashboardUi.Text("Explain (queryPlanner, not executed)", "muted", "small");
        _exampleTitle = DashboardUi.Text("Example (the slowest observed, as the server received it)", "muted", "small");
        _shapesGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Single,
            CanUserSortColumns = true,
            IsVisible = false,
        };
        // Rows are the grouped-shapes grid, its splitter and the example; the first two start at
        // zero height and RenderDetail opens them only for a row that groups more than one shape.
        _exampleGrid = new Grid { RowDefinitions = new RowDefinitions("0,0,*") };

        FontWeight = FontWeight.Regular;
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The icon colour, like IconBrush below, tells a server-wide tab from a database tab.
        toolbar.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Flash, Foreground = database == null ? Palette.Server : Palette.Database });
        var title = DashboardUi.Text("Query advisor: " + (database ?? server.Name));
        title.FontWeight = FontWeight.SemiBold;
        toolbar.Children.Add(title);
        var beta = new BririFen.Views.Controls.BetaBadge();
        ToolTip.SetTip(beta, "The query advisor is new and its index suggestions are a heuristic. Check them before "
            + "creating an index. If a suggestion looks wrong, please tell us: Help → Send feedback.");
        toolbar.Children.Add(beta);
        toolbar.Children.Add(_sourceBox);
        toolbar.Children.Add(_refreshButton);
        toolbar.Children.Add(_stopButton);
        toolbar.Children.Add(_watchButton);
        toolbar.Children.Add(new Border { Classes = { "vseparator" } });
        toolbar.Children.Add(_byIndexButton);
        toolbar.Children.Add(_adviceOnly);
        toolbar.Children.Add(_search);
        toolbar.Children.Add(_statusText);

        ToolTip.SetTip(_byIndexButton, "One row per suggested index: the shapes of a collection that the same index would serve are added up. "
            + "This gives the list of indexes to create instead of the list of queries. Shapes without a suggestion stay as rows.");
        // Only regroups what is already read; toggling it sends nothing to the server.
        _byIndexButton.IsCheckedChanged += (_, _) => RenderGrid();
        ToolTip.SetTip(_sourceBox, Sources[0].Tooltip);
        ToolTip.SetTip(_refreshButton, "Reads the source once more on every member of the replica set and adds what is new. Reading only: nothing is enabled or changed on the server.");
        ToolTip.SetTip(_watchButton, "Keeps reading (every 10 s the log and $queryStats, every 2 s the running operations) and collects the shapes " +
            "until stopped. The log buffer alone holds only the last 1024 lines.");
        ToolTip.SetTip(_adviceOnly, "Show only shapes with a warning: a collection scan, a sort in memory, an index that examines far more than it returns");
        _refreshButton.Click += async (_, _) => await RefreshAsync();
        // Cancels the running read; RefreshAsync then catches the cancellation, shows "Stopped."
        // and switches Watch off.
        _stopButton.Click += (_, _) => _cts?.Cancel();
        _sourceBox.SelectionChanged += async (_, _) =>
        {
            // Math.Max keeps the index at 0 when the box reports no selection (-1), so Sources is
            // never indexed out of range.
            var source = Sources[Math.Max(0, _sourceBox.SelectedIndex)];
            ToolTip.SetTip(_sourceBox, source.Tooltip);
            _session.Source = source.Source;
            _timer.Interval = source.Source == QuerySource.CurrentOp ? WatchOps : WatchLog;
            // Old rows are dropped at once so the grid never shows shapes of the previous source
            // next to the new source's name.
            _shapes = new List<QueryShapeStats>();
            RenderGrid();
            RenderTiles();
            // If a read of the old source is still running this call returns at once; that read's
            // finally block sees the changed source, clears the session and starts the new read.
            await RefreshAsync();
        };
        _watchButton.IsCheckedChanged += (_, _) =>
        {
            // Turning Watch on reads once right away instead of waiting a full interval; turning
            // it off only stops the timer and lets a running read finish.
            if (_watchButton.IsChecked == true)
            {
                _timer.Start();
                _ = RefreshAsync();
            }
            else
            {
                _timer.Stop();
            }
        };
        _timer.Interval = WatchLog;
        // A tick that comes while a read is still running is dropped by the _refreshing guard, so
        // slow reads never pile up.
        _timer.Tick += async (_, _) => await RefreshAsync();
        _adviceOnly.IsCheckedChanged += (_, _) => RenderGrid();
        _search.TextChanged += (_, _) => RenderGrid();

        // Takes the application's "MonoFont" resource when it exists and is a FontFamily,
        // otherwise the default font, for the shape and plan columns.
        var mono = Application.Current?.TryGetResource("MonoFont", null, out var f) == true && f is FontFamily ff
            ? ff
            : FontFamily.Default;

        // The Advice column is a template column so it can show the severity icon next to the
        // summary; it sorts by SeverityRank rather than by the text.
        var adviceColumn = new DataGridTemplateColumn
        {
            Header = "Advice",
            SortMemberPath = nameof(Row.SeverityRank),
            CellTemplate = new FuncDataTemplate<Row>((row, _) =>
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(4, 0) };
                // The template can be called without a row, and then returns an empty panel.
                if (row is not null)
                {
                    panel.Children.Add(new MaterialIcon
                    {
                        Kind = row.AdviceIcon,
                        Width = 16,
                        Height = 16,
                        Foreground = row.AdviceBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                    panel.Children.Add(DashboardUi.Text(row.Advice));
                }
                return panel;
            }),
        };
        _grid.Columns.Add(adviceColumn);
        // Each column binds a display string but sorts by the raw number behind it, so "1.2 s"
        // sorts above "950 ms" and not as text.
        _grid.Columns.Add(new DataGridTextColumn { Header = "Impact", Binding = new ReflectionBinding(nameof(Row.ImpactText)), SortMemberPath = nameof(Row.Impact) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Collection", Binding = new ReflectionBinding(nameof(Row.Collection)), SortMemberPath = nameof(Row.Collection), MaxWidth = 300 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Query shape", Binding = new ReflectionBinding(nameof(Row.Query)), SortMemberPath = nameof(Row.Query), FontFamily = mono, MaxWidth = 520 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Count", Binding = new ReflectionBinding(nameof(Row.CountText)), SortMemberPath = nameof(Row.Count) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Total", Binding = new ReflectionBinding(nameof(Row.TotalText)), SortMemberPath = nameof(Row.TotalMs) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Average", Binding = new ReflectionBinding(nameof(Row.AverageText)), SortMemberPath = nameof(Row.AverageMs) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Max", Binding = new ReflectionBinding(nameof(Row.MaxText)), SortMemberPath = nameof(Row.MaxMs) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Examined / returned", Binding = new ReflectionBinding(nameof(Row.Examined)), SortMemberPath = nameof(Row.Ratio) });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Plan", Binding = new ReflectionBinding(nameof(Row.Plan)), SortMemberPath = nameof(Row.Plan), FontFamily = mono, MaxWidth = 320 });
        _grid.Columns.Add(new DataGridTextColumn { Header = "Per member", Binding = new ReflectionBinding(nameof(Row.Members)), SortMemberPath = nameof(Row.Members), MaxWidth = 420 });
        // Makes a click on a column already sorted descending remove all sort descriptions, so the
        // grid goes back to the order RenderGrid built (severity, then total time) instead of
        // turning ascending again.
        _grid.Sorting += (_, e) =>
        {
            // Columns without a SortMemberPath, or a grid not bound to a collection view yet, keep
            // the grid's own sorting.
            if (_grid.ItemsSource is not DataGridCollectionView view || string.IsNullOrEmpty(e.Column.SortMemberPath))
            {
                return;
            }
            var sorting = view.SortDescriptions.FirstOrDefault(d => d.PropertyPath == e.Column.SortMemberPath);
            if (sorting is not null && sorting.Direction == ListSortDirection.Descending)
            {
                e.Handled = true;
                view.SortDescriptions.Clear();
            }
        };
        // Every selection change, including the one caused by a redraw that replaces ItemsSource,
        // rebuilds the detail pane.
        _grid.SelectionChanged += (_, _) => RenderDetail();
        UiHelpers.AllowWideningCappedColumns(_grid);
        _grid.DoubleTapped += (_, e) =>
        {
            // Only a double tap on a row opens the indexes; taps on the header or empty space are
            // ignored.
            if (UiHelpers.FindAncestor<DataGridRow>(e.Source) is not null)
            {
                _ = OpenIndexesAsync();
            }
        };
        _grid.KeyDown += (_, e) =>
        {
            // Enter matches the InputGesture shown on the "Open indexes of the collection" menu
            // item.
            if (e.Key == Key.Enter)
            {
                _ = OpenIndexesAsync();
                e.Handled = true;
            }
        };
        // The context menu works on the current selection, as the detail buttons do; each item
        // returns without acting when no row is selected.
        var menu = new ContextMenu();
        var create = new MenuItem
        {
            Header = "Create index…",
            Icon = new MaterialIcon { Kind = MaterialIconKind.VectorArrangeAbove },
        };
        create.Click += async (_, _) => await CreateIndexAsync();
        var explain = new MenuItem
        {
            Header = "Explain",
            Icon = new MaterialIcon { Kind = MaterialIconKind.DatabaseSearch },
        };
        explain.Click += async (_, _) => await ExplainAsync();
        var indexes = new MenuItem
        {
            Header = "Open indexes of the collection",
            Icon = new MaterialIcon { Kind = MaterialIconKind.VectorArrangeAbove },
            InputGesture = new KeyGesture(Key.Enter),
        };
        indexes.Click += async (_, _) => await OpenIndexesAsync();
        var data = new MenuItem
        {
            Header = "Open data",
            Icon = new MaterialIcon { Kind = MaterialIconKind.DatabaseEye },
        };
        data.Click += async (_, _) => await OpenDataAsync();
        var copyShape = new MenuItem
        {
            Header = "Copy query shape",
            Icon = new MaterialIcon { Kind = MaterialIconKind.ContentCopy },
        };
        copyShape.Click += async (_, _) =>
        {
            if (_grid.SelectedItem is Row r)
            {
                // Copies the collection (or namespace in a server-wide tab) and the shape text
                // with its values replaced, not the example command.
                await ClipboardHelper.SetTextAsync(r.Collection + ": " + r.Query);
            }
        };
        menu.Items.Add(create);
        menu.Items.Add(explain);
        menu.Items.Add(new Separator());
        menu.Items.Add(indexes);
        menu.Items.Add(data);
        menu.Items.Add(copyShape);
        _grid.ContextMenu = menu;

        _createButton.Click += async (_, _) => await CreateIndexAsync();
        _explainButton.Click += async (_, _) => await ExplainAsync();
        _indexesButton.Click += async (_, _) => await OpenIndexesAsync();
        _dataButton.Click += async (_, _) => await OpenDataAsync();
        _copyButton.Click += async (_, _) =>
        {
            // Copies only when the advice suggests a key; the pattern also proves Advice is not
            // null for the call below.
            if (_grid.SelectedItem is Row { Stats.Advice.SuggestedKey: not null } r)
            {
                await ClipboardHelper.SetTextAsync(r.Stats.Advice!.CreateIndexText(r.Stats.Shape.Collection));
            }
        };
        ToolTip.SetTip(_explainButton, "Asks the planner how it would run the slowest example (verbosity queryPlanner, so the " +
            "query is not executed), from a secondary when there is one.");
        ToolTip.SetTip(_askAiButton, "Opens the AI assistant with the shape, the plan, the numbers, the existing indexes and the " +
            "advice and asks it to explain and recommend. No query values and no data are sent. The assistant asks you before it reads any.");
        _askAiButton.Click += (_, _) =>
        {
            if (_grid.SelectedItem is Row r)
            {
                // The question is built from the row's numbers, shape and advice by AiQuestion;
                // the assistant is opened through the shell.
                _shell.AskAi(AiQuestion(r));
            }
        };
        ToolTip.SetTip(_createButton, "Opens the index editor prefilled with the suggested keys. Nothing is created until you confirm there.");

        var hint = new TextBlock
        {
            Text = "Reading only: the log buffer, $queryStats and the running operations are already kept in memory by the server. Nothing is enabled or " +
                "changed, the profiler stays off and slowOpThresholdMs stays as it is. The suggestions follow the ESR rule (equality, sort, range); confirm " +
                "with Explain and judge the write cost before creating an index.",
            Classes = { "muted", "small" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        var header = new StackPanel { Margin = new Thickness(16, 16, 16, 0) };
        header.Children.Add(_tiles);
        header.Children.Add(hint);
        var adviceBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        adviceBar.Children.Add(_adviceIcon);
        _adviceSummary.FontWeight = FontWeight.SemiBold;
        adviceBar.Children.Add(_adviceSummary);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(_createButton);
        actions.Children.Add(_explainButton);
        actions.Children.Add(_askAiButton);
        actions.Children.Add(_indexesButton);
        actions.Children.Add(_dataButton);
        actions.Children.Add(_copyButton);
        var detailBar = new StackPanel { Spacing = 6, Margin = new Thickness(12, 8) };
        detailBar.Children.Add(adviceBar);
        detailBar.Children.Add(_adviceDetail);
        detailBar.Children.Add(_createText);
        detailBar.Children.Add(actions);

        // Left of the detail: the namespace's query shapes grouped per index (the advice applies
        // to all of them), then the slowest example of the selected shape as the server received
        // it. Right of that: the planner. The group is hidden until an index covers more than one
        // shape, then it takes two thirds of the height.
        var exampleAndPlan = new Grid
        {
            Margin = new Thickness(12, 0, 12, 8),
            ColumnDefinitions = new ColumnDefinitions("*,4,*"),
        };
        var sample = new DockPanel();
        DockPanel.SetDock(_exampleTitle, Dock.Top);
        sample.Children.Add(_exampleTitle);
        _shapesGrid.Columns.Add(new DataGridTextColumn { Header = "Query shape", Binding = new ReflectionBinding(nameof(Row.Query)), SortMemberPath = nameof(Row.Query), FontFamily = mono, MaxWidth = 520 });
        _shapesGrid.Columns.Add(new DataGridTextColumn { Header = "Share", Binding = new ReflectionBinding(nameof(Row.ImpactText)), SortMemberPath = nameof(Row.Impact) });
        _shapesGrid.Columns.Add(new DataGridTextColumn { Header = "Count", Binding = new ReflectionBinding(nameof(Row.CountText)), SortMemberPath = nameof(Row.Count) });
        _shapesGrid.Columns.Add(new DataGridTextColumn { Header = "Total", Binding = new ReflectionBinding(nameof(Row.TotalText)), SortMemberPath = nameof(Row.TotalMs) });
        _shapesGrid.Columns.Add(new DataGridTextColumn { Header = "Average", Binding = new ReflectionBinding(nameof(Row.AverageText)), SortMemberPath = nameof(Row.AverageMs) });
        _shapesGrid.Columns.Add(new DataGridTextColumn { Header = "Max", Binding = new ReflectionBinding(nameof(Row.MaxText)), SortMemberPath = nameof(Row.MaxMs) });
        _shapesGrid.Columns.Add(new DataGridTextColumn { Header = "Examined / returned", Binding = new ReflectionBinding(nameof(Row.Examined)), SortMemberPath = nameof(Row.Ratio) });
        _shapesGrid.Columns.Add(new DataGridTextColumn { Header = "Plan", Binding = new ReflectionBinding(nameof(Row.Plan)), SortMemberPath = nameof(Row.Plan), FontFamily = mono, MaxWidth = 320 });
        UiHelpers.AllowWideningCappedColumns(_shapesGrid);
        _shapesGrid.SelectionChanged += (_, _) =>
        {
            if (_shapesGrid.SelectedItem is Row r && r.Stats.Example is { } example)
            {
                _example.Json = BsonFormat.ToJson(example.Command, pretty: true);
            }
        };
        Grid.SetRow(_shapesGrid, 0);
        var rowSplit = new GridSplitter { ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(rowSplit, 1);
        var exampleFrame = new Border { Classes = { "editorframe" }, Padding = new Thickness(0), Child = _example };
        Grid.SetRow(exampleFrame, 2);
        _exampleGrid.Children.Add(_shapesGrid);
        _exampleGrid.Children.Add(rowSplit);
        _exampleGrid.Children.Add(exampleFrame);
        sample.Children.Add(_exampleGrid);
        var plan = new DockPanel();
        DockPanel.SetDock(_explainTitle, Dock.Top);
        plan.Children.Add(_explainTitle);
        plan.Children.Add(new Border { Classes = { "editorframe" }, Padding = new Thickness(0), Child = _explain });
        Grid.SetColumn(sample, 0);
        Grid.SetColumn(plan, 2);
        var columnSplit = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(columnSplit, 1);
        exampleAndPlan.Children.Add(sample);
        exampleAndPlan.Children.Add(columnSplit);
        exampleAndPlan.Children.Add(plan);

        var detail = new DockPanel();
        DockPanel.SetDock(detailBar, Dock.Top);
        detail.Children.Add(detailBar);
        detail.Children.Add(exampleAndPlan);
        // The main area: the grid takes the remaining height, a 4-pixel splitter, then the detail
        // pane at 340 pixels.
        var grid = new Grid { RowDefinitions = new RowDefinitions("*,4,340") };
        var gridHost = new Panel();
        gridHost.Children.Add(_grid);
        gridHost.Children.Add(_emptyText);
        // The grid, the empty-state text and the progress bar share one Panel, so the text and bar
        // are drawn over the grid rather than beside it.
        gridHost.Children.Add(_busy);
        Grid.SetRow(gridHost, 0);
        var split = new GridSplitter { ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(split, 1);
        Grid.SetRow(detail, 2);
        grid.Children.Add(gridHost);
        grid.Children.Add(split);
        grid.Children.Add(detail);

        var root = new DockPanel();
        var bar = new Border { Classes = { "toolbar" }, Child = toolbar };
        DockPanel.SetDock(bar, Dock.Top);
        var body = new Border { Child = header };
        // The background brush is bound to a resource so it follows theme changes instead of being
        // read once.
        body.Bind(TemplatedControl.BackgroundProperty, body.GetResourceObservable("DashboardBackgroundBrush"));
        DockPanel.SetDock(body, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(body);
        root.Children.Add(grid);
        Content = root;
        // Called once before any data so the detail pane starts with its "Select a query shape"
        // prompt and disabled buttons.
        RenderDetail();
        // The first read waits for the control to be loaded rather than running in the
        // constructor.
        Loaded += OnFirstLoaded;
    }

    /// <summary>
    /// Members of ITabContent: the tab title, icon and tooltip show the database when there is one,
    /// otherwise the server.
    /// </summary>
    public string Header => (_database ?? _server.Name) + " · query advisor";
    public MaterialIconKind Icon => MaterialIconKind.Flash;
    public IBrush IconBrush => _database == null ? Palette.Server : Palette.Database;
    public string TabToolTip => _server.Name + (_database == null ? "" : " / " + _database)
        + " · slow queries and the indexes that would help, read from every member";

    public ServerNode Server => _server;
    public string? DatabaseName => _database;
    /// <summary>
    /// The advisor spans a whole database or server, so no collection is reported to the shell.
    /// </summary>
    public string? CollectionName => null;

    /// <summary>
    /// Stops watching, cancels a read in progress and releases the session; a read that was running
    /// ends through its cancellation path.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _cts?.Cancel();
        _session.Dispose();
    }

    /// <summary>
    /// async void because it is an event handler; RefreshAsync catches its own errors, so nothing
    /// escapes here.
    /// </summary>
    private async void OnFirstLoaded(object? sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // A run can take a few seconds on a busy server and the watch timer ticks every 10 s, so
        // this guard bounds the parallel reads.
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        // A new token source per read; the local copy is what the finally block disposes, even
        // when _cts no longer points to it.
        var cts = _cts = new CancellationTokenSource();
        // The source at the start of the read, compared after the await and in finally to notice a
        // change made while reading.
        var source = _session.Source;
        _refreshButton.IsEnabled = false;
        _stopButton.IsEnabled = true;
        _busy.IsVisible = true;
        _emptyText.IsVisible = false;
        // Rows are rebuilt on each render, so the selection is remembered by shape key and
        // restored below rather than by row object.
        var selectedKey = (_grid.SelectedItem as Row)?.Stats.Shape.Key;
        try
        {
            // The session read runs on the thread pool; the continuation comes back to the UI
            // thread, where the fields and controls are updated.
            var result = await Task.Run(() => _session.RefreshAsync(cts.Token), cts.Token);
            // The source changed while this read ran: its shapes are of the old one, so the new
            // one is read in finally.
            if (_session.Source != source) return;
            // Snapshot of the members so the rows built from this result keep the same list even
            // if the session changes its own.
            var members = _session.Members.ToList();
            _shapes = result;
            _members = members;
            RenderTiles();
            RenderGrid();

            if (selectedKey is not null)
            {
                // Searches the newly bound rows for the same shape key; when filters hide the
                // shape, no row is selected.
                var same = _grid.ItemsSource?.OfType<Row>().FirstOrDefault(r => r.Stats.Shape.Key == selectedKey);
                if (same is not null)
                {
                    _grid.SelectedItem = same;
                }
            }
            var missing = members.Where(m => m.Error is not null).ToList();
            // QueryStatsCollecting is compared with false so that an unknown (null) state does not
            // count as not collecting.
            var notCollecting = _session.Source == QuerySource.QueryStats && _session.QueryStatsCollecting is false;
            // The empty text depends on the result count only; the search box or "Only with
            // advice" can still empty the grid without showing it.
            _emptyText.IsVisible = result.Count == 0;
            _emptyText.Text = _session.Source switch
            {
                QuerySource.Log => "No slow queries in the log buffer so far. Every operation slower than slowOpThresholdMs (100 ms by default) would " +
                    "be listed here. Turn on Watch to keep collecting over a busy period.",
                QuerySource.QueryStats => notCollecting
                    ? "The server is not collecting query statistics (internalQueryStatsRateLimit is 0, the default of a self-hosted server). " +
                      "BsonJet does not change server parameters. Use the server log instead."
                    : "No query shapes recorded yet.",
                _ => "Nothing is running longer than a moment right now. Turn on Watch to sample every 2 s.",
            };
            // Example: shapes with counts 40, 7 and 3 show "50 operations in 3 shapes", followed
            // by the time of the update and, for members that failed, their labels with the error.
            _statusText.Text = $"{result.Sum(g => g.Count):N0} operations in {result.Count:N0} shapes · updated {DateTime.Now:T}"
                + (missing.Count > 0 ? " · " + string.Join(", ", missing.Select(f => f.Label + ": " + f.Error)) : "")
                + (notCollecting ? " · the server is not collecting query statistics (internalQueryStatsRateLimit is 0)"
                    + "; BsonJet does not change server parameters, so use the log instead" : "");
            // Warning colour when a member could not be read or $queryStats is switched off,
            // otherwise muted.
            _statusText.Foreground = missing.Count > 0 || notCollecting ? Palette.Warning : Palette.Muted;
        }
        catch (OperationCanceledException)
        {
            _statusText.Text = "Stopped.";
            _statusText.Foreground = Palette.Muted;
            // Clearing Watch here runs its IsCheckedChanged handler, which stops the timer, so a
            // cancelled read is not restarted by the next tick.
            _watchButton.IsChecked = false;
        }
        catch (Exception ex)
        {
            // InvalidOperationException messages are shown as they are; other exceptions go
            // through QueryAdvisorSession.Describe.
            var message = ex is InvalidOperationException ? ex.Message : QueryAdvisorSession.Describe(ex);
            // A permission error is recognised by the role name appearing in the message, and then
            // the text explains which role is enough.
            var denied = message.Contains("clusterMonitor", StringComparison.Ordinal);
            _statusText.Text = denied ? "Not allowed for this user" : "Could not read the source";
            _statusText.Foreground = Palette.Warning;
            _emptyText.Text = denied
                ? $"This user cannot read {SourceName()}: {message}.\n\nThe advisor only reads what the server keeps in memory; a user with the " +
                  "clusterMonitor role on admin can do that without any other right."
                : $"{SourceName()} could not be read: {message}";
            _emptyText.IsVisible = true;
            // Any error also ends Watch, so a failing source is not read again every few seconds.
            _watchButton.IsChecked = false;
        }
        finally
        {
            // Only the refresh that owns the current token source resets it, so a token source set
            // by another call is left alone.
            if (_cts == cts)
            {
                _cts = null;
            }
            cts.Dispose();
            _busy.IsVisible = false;
            _refreshButton.IsEnabled = true;
            _stopButton.IsEnabled = false;
            // Cleared before the source check below, otherwise the follow-up RefreshAsync would
            // return at once through its own guard.
            _refreshing = false;
            // The old source's samples merged after the change are cleared first.
            if (_session.Source != source)
            {
                _session.Clear();
                _ = RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Builds the assistant prompt from values already in the row: the shape with values replaced,
    /// the counts and times, the plan, the existing indexes and the advice, with no document data.
    /// </summary>
    private string AiQuestion(Row row)
    {
        var stats = row.Stats;
        var shape = stats.Shape;
        var sb = new StringBuilder();
        sb.AppendLine("Explain this finding of the query advisor in plain words and recommend what to do.");
        sb.AppendLine($"Server \"{_server.Name}\", database \"{shape.Database}\", collection \"{shape.Collection}\".");
        sb.AppendLine($"Query shape (values replaced by ?): {shape.Operation} {QueryShapes.Display(shape.Command)}");
        // For a "By index" row, at most 8 distinct shape texts are listed, so a large group does
        // not flood the prompt.
        if (stats.Merged.Count > 1)
        {
            sb.AppendLine($"The row groups {stats.Merged.Count} shapes the same index would serve: "
                + string.Join("; ", stats.Merged.Select(m => m.Shape.Text).Distinct().Take(8)));
        }
        sb.AppendLine($"Seen {stats.Count:N0} times, total {stats.TotalMs:N0} ms, average {stats.AverageMs:N0} ms, max {stats.MaxMs:N0} ms. "
            + $"Plan: {stats.PlanSummary ?? "unknown"}. "
            + $"Documents examined {stats.DocsExamined:N0}, keys examined {stats.KeysExamined:N0}, returned {stats.Returned:N0}"
            + (stats.HasSortStage ? ", sorted in memory" : "") + ".");
        var indexes = _session.IndexesOf(shape.Namespace);
        // IndexesOf returns null when the indexes of the namespace could not be read, which the
        // prompt says instead of listing none.
        sb.AppendLine(indexes is null
            ? "Existing indexes: could not be read."
            : "Existing indexes: " + string.Join("; ", indexes.Select(i => $"{i.GetValue("name", "")} {QueryShapes.Display(i.GetValue("key", new BsonDocument()))}")));
        if (stats.Advice is { } advice)
        {
            sb.AppendLine($"Advice of the advisor: {advice.Summary}. {advice.Detail}");
            if (advice.CreateIndexText(shape.Collection) is { } text)
            {
                sb.AppendLine($"Suggested: {text}");
            }
        }
        sb.Append("Is the advice right (ESR rule, direction of the keys, covering), what would the index cost on writes and memory, " +
            "and is there a better option such as rewriting the query? You may look at the schema and the indexes of the collection with your tools.");
        return sb.ToString();
    }

    /// <summary>
    /// Names the current source in error texts; the log is the default arm, matching the first
    /// entry of Sources.
    /// </summary>
    private string SourceName() => _session.Source switch
    {
        QuerySource.QueryStats => "the query statistics ($queryStats)",
        QuerySource.CurrentOp => "the running operations ($currentOp)",
        _ => "the server log (getLog)",
    };

    /// <summary>
    /// Rebuilds all tiles from _shapes and the session's members on each call; the critical and
    /// warning counts are taken from the advice of each shape.
    /// </summary>
    private void RenderTiles()
    {
        _tiles.Children.Clear();
        var shapes = _shapes.Count;
        var critical = _shapes.Count(s => s.Advice?.Severity == Severity.Critical);
        var warnings = _shapes.Count(s => s.Advice?.Severity == Severity.Warning);
        _tiles.Children.Add(DashboardUi.Tile("Query shapes", MongoStats.FormatNumber(shapes),
            $"{_shapes.Sum(s => s.Count):N0} operations", Severity.Ok));
        _tiles.Children.Add(DashboardUi.Tile("Need an index", MongoStats.FormatNumber(critical),
            "collection scans that run often or read a lot", critical > 0 ? Severity.Critical : Severity.Ok,
            "A collection scan over 10,000 documents or more, or a shape seen 10 times or more without an index."));
        _tiles.Children.Add(DashboardUi.Tile("Worth a look", MongoStats.FormatNumber(warnings),
            "sorts in memory, small scans, poor indexes", warnings > 0 ? Severity.Warning : Severity.Ok));
        var members = _session.Members;
        var readAt = members.Where(m => m.Error is null).ToList();
        var failed = members.Where(m => m.Error is not null).ToList();
        if (members.Count > 0)
        {
            // A single member named "server" is shown as "the server"; otherwise the count of
            // members that answered, with the failed ones listed as missing.
            _tiles.Children.Add(DashboardUi.Tile("Read from",
                readAt.Count == 1 && readAt[0].Name == "server" ? "the server" : $"{readAt.Count} member{(readAt.Count == 1 ? "" : "s")}",
                failed.Count > 0 ? "missing: " + string.Join(", ", failed.Select(m => m.Label)) : (readAt.Count > 1 ? "every data-bearing member" : null),
                failed.Count > 0 ? Severity.Warning : Severity.Ok,
                string.Join("\n", members.Select(m => m.Error is null ? m.Name : m.Name + ": " + m.Error))));
        }
        // The "Log reaches back" tile exists only for the log source and only once the session
        // knows the time of the oldest line.
        if (_session.Source == QuerySource.Log && _session.LogReachesBack is { } reachesBack)
        {
            var window = DateTime.Now - reachesBack;
            _tiles.Children.Add(DashboardUi.Tile("Log reaches back",
                MongoStats.FormatDuration(window),
                $"since {reachesBack:g}",
                window < TimeSpan.FromMinutes(10) ? Severity.Warning : Severity.Ok,
                window < TimeSpan.FromMinutes(10) ? "The log buffer holds only the last 1024 lines and this server fills it fast - turn on Watch to keep collecting." : "The oldest line still in the log buffer of the server."));
        }
    }

    /// <summary>
    /// Rebuilds the grid from _shapes: optional grouping by suggested index, advice for merged
    /// rows, the advice and search filters, then a default order with the user's column sort laid
    /// on top.
    /// </summary>
    private void RenderGrid()
    {
        var search = _search.Text?.Trim() ?? "";
        var byIndex = _byIndexButton.IsChecked == true;
        var source = byIndex ? QueryShapes.GroupBySuggestedIndex(_shapes) : _shapes;
        // Only rows that combine several shapes get their advice computed again, against the
        // namespace's indexes as cached now.
        foreach (var shape in source.Where(s => s.Merged.Count > 1))
        {
            shape.Advice = IndexAdvisor.Advise(shape, _session.IndexesOf(shape.Shape.Namespace));
        }
        // Impact is measured against the time of all shapes, not of the filtered rows. Example: a
        // shape with 300 ms out of 1,200 ms in total shows 25 percent even when it is the only row
        // left.
        var totalOfAll = _shapes.Sum(s => s.TotalMs);
        var rows = source.Select(s => new Row(s, _members, _database is not null, totalOfAll));
        if (_adviceOnly.IsChecked == true)
        {
            rows = rows.Where(r => r.HasAdvice);
        }
        if (search.Length > 0)
        {
            rows = rows.Where(r => r.Collection.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.Query.Contains(search, StringComparison.OrdinalIgnoreCase));
        }
        // The sort chosen by the user is copied from the old view and added to the new one, so
        // redraws from Watch keep the column order.
        var sort = _grid.ItemsSource is DataGridCollectionView old
            ? old.SortDescriptions.ToList() : new List<DataGridSortDescription>();
        // Default order before any column sort: most severe first, then the largest total time.
        var view = new DataGridCollectionView(rows
            .OrderByDescending(r => (int)r.Severity)
            .ThenByDescending(r => r.TotalMs)
            .ToList());
        foreach (var description in sort)
        {
            view.SortDescriptions.Add(description);
        }
        _grid.ItemsSource = view;
    }

    /// <summary>
    /// Redraws the detail pane for the grid's selection; with no row it shows the prompt and
    /// disables every action that needs a row.
    /// </summary>
    private void RenderDetail()
    {
        var row = _grid.SelectedItem as Row;
        var advice = row?.Stats.Advice;
        _adviceIcon.IsVisible = advice is not null;
        _adviceSummary.Text = advice?.Summary ?? (row is null ? "Select a query shape to see the advice, the example and its plan." : "");
        if (advice is not null)
        {
            _adviceIcon.Kind = DashboardUi.Icon(advice.Severity);
            _adviceIcon.Foreground = DashboardUi.Brush(advice.Severity);
        }
        _adviceDetail.Text = advice?.Detail ?? "";
        _adviceDetail.IsVisible = advice is not null;

        // The shapes an index would serve are the detail of a row of the "By index" view.
        var group = row?.Stats.Merged ?? new List<QueryShapeStats>();
        // A group is shown only when the row covers two shapes or more; a single shape keeps the
        // plain example layout.
        var hasGroup = group.Count > 1;
        _shapesGrid.IsVisible = hasGroup;
        // The grouped-shapes grid gets two parts of the height against one for the example, and
        // its splitter 4 pixels; both collapse to zero without a group.
        _exampleGrid.RowDefinitions[0].Height = hasGroup ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        _exampleGrid.RowDefinitions[1].Height = hasGroup ? new GridLength(4) : new GridLength(0);
        if (hasGroup)
        {
            // Share inside the group is measured against the group's own total, so the shares in
            // this small grid add up to about 100 percent.
            var groupTotal = group.Sum(m => m.TotalMs);
            _shapesGrid.ItemsSource = new DataGridCollectionView(group
                .OrderByDescending(m => m.TotalMs)
                .Select(m => new Row(m, _members, _database is not null, groupTotal))
                .ToList());
            _exampleTitle.Text = $"Query shapes this index would serve ({group.Count}). Select one for its example";
        }
        else
        {
            _shapesGrid.ItemsSource = null;
            _exampleTitle.Text = "Example (the slowest observed, as the server received it)";
        }

        // When advice is set, row is set too, since advice comes from it; CreateIndexText may
        // still give null, which leaves the text empty.
        _createText.Text = advice?.CreateIndexText(row!.Stats.Shape.Collection) ?? "";
        _createText.IsVisible = advice?.SuggestedKey is not null;
        _createButton.IsEnabled = _copyButton.IsEnabled = advice?.SuggestedKey is not null;
        // Explain needs an example and a command that IndexAdvisor.ExplainCommand can build from
        // it; otherwise the button stays disabled.
        _explainButton.IsEnabled = row?.Stats.Example is { } e && IndexAdvisor.ExplainCommand(e) is not null;
        _askAiButton.IsEnabled = row is not null;
        _indexesButton.IsEnabled = _dataButton.IsEnabled = row is not null;
        _example.Json = row?.Stats.Example is { } example ? BsonFormat.ToJson(example.Command, pretty: true) : "";
        // A new selection drops the previous plan, because it belonged to another shape.
        _explain.Json = "";
        _explainTitle.Text = "Explain (queryPlanner, not executed)";
    }

    /// <summary>
    /// Asks the session to explain the selected row's example and shows the planner output; the
    /// button stays disabled while the request runs.
    /// </summary>
    private async Task ExplainAsync()
    {
        if (_grid.SelectedItem is not Row row)
        {
            return;
        }
        _explainButton.IsEnabled = false;
        _explainTitle.Text = "Explain: asking the planner…";
        // The planner is normally answered in milliseconds, but it runs on the server of the
        // database under investigation, so it is bounded anyway.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            var result = await Task.Run(() => _session.ExplainAsync(row.Stats, cts.Token), cts.Token);
            _explain.Json = BsonFormat.ToJson(result, pretty: true);
            _explainTitle.Text = "Explain (queryPlanner, not executed)";
        }
        catch (Exception ex)
        {
            _explain.Json = "";
            _explainTitle.Text = "Explain failed: " + (ex is OperationCanceledException ? "no answer within 30 s" : QueryAdvisorSession.Describe(ex));
        }
        finally
        {
            // Re-enabled in every case, after success, failure or timeout.
            _explainButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Maps a row to the explorer's collection node: the database by exact name among the server's
    /// children, then the collection through DashboardUi.FindCollectionAsync; null and a status
    /// message when either is missing.
    /// </summary>
    private async Task<CollectionNode?> CollectionOfAsync(Row row)
    {
        var database = _server.Children.OfType<DatabaseNode>().FirstOrDefault(d => d.Name == row.Stats.Shape.Database);
        if (database is null)
        {
            _statusText.Text = "Database " + row.Stats.Shape.Database + " is not in the explorer (refresh the server).";
            return null;
        }
        var collection = await DashboardUi.FindCollectionAsync(database, row.Stats.Shape.Collection);
        if (collection is null)
        {
            _statusText.Text = "Collection " + row.Collection + " was not found (refresh the database in the explorer).";
        }
        return collection;
    }

    /// <summary>
    /// Needs a selected row whose advice suggests a key and whose collection is in the explorer;
    /// the editor is prefilled with that key and the existing indexes, and closing it without a
    /// spec creates nothing.
    /// </summary>
    private async Task CreateIndexAsync()
    {
        if (_grid.SelectedItem is not Row { Stats.Advice.SuggestedKey: { } key } row
            || await CollectionOfAsync(row) is not { } collection)
        {
            return;
        }
        // When the indexes could not be read, the editor gets an empty list rather than null.
        var existing = _session.IndexesOf(row.Stats.Shape.Namespace) ?? Array.Empty<BsonDocument>();
        var spec = await CreateIndexWindow.ShowAsync(UiHelpers.GetWindow(this), collection, existing, key);
        if (spec is null)
        {
            return;
        }

        _statusText.Text = $"Creating index {spec.GetValue("name", "")} on {row.Collection}…";
        try
        {
            var database = collection.DatabaseNode.Database;
            // A single createIndexes command carrying the spec returned by the editor, run on the
            // collection's database.
            var command = new BsonDocument { { "createIndexes", collection.Name }, { "indexes", new BsonArray { spec } } };
            await Task.Run(() => database.RunCommandAsync<BsonDocument>(command));
            // The cached indexes of this namespace are dropped, so the refresh below judges the
            // shapes against the new index.
            _session.InvalidateIndexes(row.Stats.Shape.Namespace);
            _statusText.Text = $"Index {spec.GetValue("name", "")} created on {row.Collection}. Refresh re-reads the advice.";
            _statusText.Foreground = Palette.Success;
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // On failure the error is shown in a dialog and the status line is cleared; the cached
            // indexes stay as they were.
            await MessageDialog.ShowErrorAsync(UiHelpers.GetWindow(this), "The index could not be created: " + ex.Message, "Error");
            _statusText.Text = "";
        }
    }

    /// <summary>
    /// Opens the indexes tab of the selected row's collection; nothing happens when the collection
    /// cannot be found.
    /// </summary>
    private async Task OpenIndexesAsync()
    {
        if (_grid.SelectedItem is Row r && await CollectionOfAsync(r) is { } collection)
        {
            _shell.OpenTab(new IndexesView(collection));
        }
    }

    private async Task OpenDataAsync()
    {
        if (_grid.SelectedItem is not Row r || await CollectionOfAsync(r) is not { } collection)
        {
            return;
        }
        // Without a usable filter the data tab opens on the collection with its own default query.
        var view = new CollectionView(collection, _shell);
        // A Query shape has the values replaced, so it cannot be re-filtered; a log line is the
        // actual operation, and its own find is what to re-open.
        var command = r.Stats.Example?.Command;
        // The filter is looked for under "filter" first and then "query"; a missing or
        // non-document field leaves it null.
        var filter = command?.GetValue("filter", BsonNull.Value) as BsonDocument
            ?? command?.GetValue("query", BsonNull.Value) as BsonDocument;
        // An empty filter is not applied, and $queryStats examples are skipped because their
        // values are replaced.
        if (filter is not null && filter.ElementCount > 0
            && _session.Source != QuerySource.QueryStats)
        {
            view.SetQuery(BsonFormat.ToJson(filter, pretty: false),
                command?.GetValue("sort", BsonNull.Value) is BsonDocument sort ? BsonFormat.ToJson(sort, pretty: false) : null,
                null);
        }
        _shell.OpenTab(view);
    }

    /// <summary>
    /// One grid's row: an individual query shape, or under "By index" the sum of the shapes an
    /// index would serve. Everything except the advice, the plan and the identity is additive.
    /// </summary>
    private sealed class Row
    {
        /// <summary>
        /// Members of the read the row belongs to, used only by the Members column.
        /// </summary>
        private readonly IReadOnlyList<IndexUsageSource> _members;
        /// <summary>
        /// True inside a database tab: the Collection column then shows the collection name,
        /// otherwise the full namespace.
        /// </summary>
        private readonly bool _withinDatabase;
        /// <summary>
        /// Denominator for Impact: the total time of all shapes in the grid, or of the group in the
        /// grouped-shapes grid.
        /// </summary>
        private readonly double _totalOfAll;

        public Row(QueryShapeStats stats, IReadOnlyList<IndexUsageSource> members, bool withinDatabase, double totalOfAll)
        {
            _members = members;
            _withinDatabase = withinDatabase;
            _totalOfAll = totalOfAll;
            Stats = stats;
        }

        public QueryShapeStats Stats { get; }
        /// <summary>
        /// A zero total gives 0 rather than a division by zero.
        /// </summary>
        public double Impact => _totalOfAll > 0 ? Stats.TotalMs / _totalOfAll : 0;
        /// <summary>
        /// Shares under half a percent would round to 0, so they read "&lt;1 %". Example: 0.004
        /// gives "&lt;1 %", 0.25 gives 25 percent.
        /// </summary>
        public string ImpactText => Impact < 0.005 ? "<1 %" : $"{Impact:P0}";
        public string Collection => _withinDatabase ? Stats.Shape.Collection : Stats.Shape.Namespace;
        public string Operation => Stats.Shape.Operation;
        /// <summary>
        /// A merged row shows the number of shapes in front of the text of its first shape.
        /// </summary>
        public string Query => Stats.Merged.Count > 1 ? $"{Stats.Merged.Count} shapes · {Stats.Shape.Text}" : Stats.Shape.Text;
        public long Count => Stats.Count;
        public string CountText => Stats.Count.ToString("N0");
        public double TotalMs => Stats.TotalMs;
        public string TotalText => Millis(Stats.TotalMs);
        public double AverageMs => Stats.AverageMs;
        public string AverageText => Millis(Stats.AverageMs);
        public double MaxMs => Stats.MaxMs;
        public string MaxText => Millis(Stats.MaxMs);

        // Milliseconds for what is fast, then seconds, then the wall-clock "2 d 5 h" form for
        // anything long-running: 9,418 s is 2 h 37 m and reads better that way.
        private static string Millis(double ms) => ms switch
        {
            < 1000 => $"{ms:N0} ms",
            < 60_000 => $"{ms / 1000:0.0} s",
            _ => MongoStats.FormatDuration(TimeSpan.FromMilliseconds(ms)),
        };

        // No index at all shows as the largest possible ratio, so it sorts on top.
        public double Ratio => Stats.ExaminedPerReturned ?? (Stats.DocsExamined > 0 ? double.MaxValue : 0);
        /// <summary>
        /// Empty when nothing was examined at all. Example: 12,000 documents for 30 returned with a
        /// ratio of 400 reads "12,000 / 30 (400×)"; without a ratio the parenthesis is left out.
        /// </summary>
        public string Examined => Stats.DocsExamined == 0 && Stats.KeysExamined == 0 ? ""
            : Stats.ExaminedPerReturned is { } r ? $"{Stats.DocsExamined:N0} / {Stats.Returned:N0} ({r:N0}×)"
            : $"{Stats.DocsExamined:N0} / {Stats.Returned:N0}";
        /// <summary>
        /// Without a plan summary, a shape judged as a collection scan still gets a plan text;
        /// otherwise the cell stays empty.
        /// </summary>
        public string Plan => Stats.PlanSummary ?? (Stats.IsCollectionScan ? "collection scan (no keys examined)" : "");
        /// <summary>
        /// Shown only when more than one member answered; each member gets its own count for this
        /// shape, or a dash when it never saw the shape.
        /// </summary>
        public string Members => _members.Count(m => m.Error is null) > 1
            ? string.Join(" · ", _members.Where(m => m.Error is null).Select(m => m.Label + " "
                + (Stats.PerMember.TryGetValue(m.Name, out var c) ? c.ToString("N0") : "–")))
            : "";
        public Severity Severity => Stats.Advice?.Severity ?? Severity.Ok;
        /// <summary>
        /// Negated so that an ascending sort of the Advice column lists the highest severity first,
        /// as the default order does.
        /// </summary>
        public int SeverityRank => -(int)Severity;
        public string Advice => Stats.Advice?.Summary ?? "";
        public MaterialIconKind AdviceIcon => DashboardUi.Icon(Severity);
        public IBrush AdviceBrush => DashboardUi.Brush(Severity);
        /// <summary>
        /// Drives the "Only with advice" filter: a warning or critical severity, not just any
        /// advice text.
        /// </summary>
        public bool HasAdvice => Severity is Severity.Warning or Severity.Critical;
    }
}
