/*
 * Measures on demand why one MongoDB node is busy, or watches the CPU of every node and records
 * reports by itself, and shows each result as findings, tiles and tables. The node list is loaded
 * once the view is attached, and until then Measure and Watch stay disabled. RunAsync measures the
 * chosen node once, and WatchAsync loops over all nodes until it is cancelled; both hand a
 * CpuDiagnosisResult to Show, which stores the report text and the AI question in shared fields
 * and calls Render. The two runs never overlap, because each one disables the other's controls,
 * and Dispose cancels whichever of them is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Material.Icons;
using Material.Icons.Avalonia;
using MongoDB.Driver;
using BririFen.Services;
using BririFen.ViewModels;

namespace BririFen.Views.Dashboards;

// "Why is the server busy" - a per-node report built on what the server keeps in memory
// (CpuDiagnosis). Next to the measurement it offers watching the CPU once a minute and
// recording a report when it stays high. The watching runs while this tab is open, also
// when it is hidden (another tab is on front) - after recording, that node waits 15 minutes.
public sealed class CpuDiagnosisView : UserControl, ITabContent, IDisposable
{
    // Offered length of the measurement in seconds.
    private static readonly int[] Durations = { 30, 60, 120 };

    // CPU thresholds the watching can wait for, in percent of the box.
    private static readonly int[] Thresholds = { 70, 80, 90 };

    // Time between CPU checks.
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);

    // Length of the measurement a record is taken with.
    private static readonly TimeSpan WatchMeasurement = TimeSpan.FromSeconds(60);

    // Consecutive checks over the threshold that open a measurement.
    private const int HitsNeeded = 2;

    // Measurements recorded per watching - a forgotten tab cannot fill the disk.
    private const int MaxRecords = 20;

    // Measurements per node of one watching are at least this far apart.
    private static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(15);

    /// <summary>
    /// The state one node keeps for a single watching. Owned is the direct client the watching
    /// created and must dispose; it is null when the node uses the tab's own client, which must
    /// stay open.
    /// </summary>
    private sealed class WatchedNode
    {
        public WatchedNode(string label, IMongoClient client, MongoClient? owned)
        {
            Label = label;
            Client = client;
            Owned = owned;
            // MinValue makes DateTime.Now - LastRecord far longer than the cooldown, so the first
            // record of a node is never held back.
            LastRecord = DateTime.MinValue;
        }

        public string Label { get; }
        public IMongoClient Client { get; }
        public MongoClient? Owned { get; }
        /// <summary>
        /// Null until hostInfo has been read, and passed to CpuDiagnosis.Busy as it is.
        /// </summary>
        public int? Cores { get; set; }
        public CpuDiagnosis.CpuReading? Previous { get; set; }
        public int Hits { get; set; }
        public DateTime LastRecord { get; set; }
    }

    private readonly ServerNode _server;
    private readonly IShell _shell;
    private readonly ComboBox _nodeBox = new ComboBox { MinWidth = 240 };
    private readonly ComboBox _durationBox = new ComboBox
    {
        ItemsSource = Durations.Select(d => $"{d} s").ToList(),
        SelectedIndex = 0,
    };
    private readonly Button _startButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.Speedometer, "Measure"), Classes = { "accent" }, IsEnabled = false };
    private readonly Button _stopButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.Stop, "Stop"), IsEnabled = false };
    private readonly Button _copyButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.ContentCopy, "Copy report"), IsEnabled = false };
    private readonly Button _askAiButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.Brain, "Ask AI"), IsEnabled = false };
    private readonly TextBlock _statusText = DashboardUi.Text("", "muted");
    private readonly TextBlock _watchText = new TextBlock
    {
        Classes = { "muted" }, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly ProgressBar _busy = new ProgressBar { IsIndeterminate = true, VerticalAlignment = VerticalAlignment.Bottom, Height = 4, MinHeight = 4, IsVisible = false };
    private readonly CheckBox _watchBox = new CheckBox { Content = "Watch", VerticalAlignment = VerticalAlignment.Center, IsEnabled = false };
    private readonly ComboBox _thresholdBox = new ComboBox
    {
        ItemsSource = Thresholds.Select(t => $"CPU over {t} %").ToList(),
        SelectedIndex = 1,
    };
    private readonly Button _folderButton = new Button { Content = UiHelpers.IconText(MaterialIconKind.FolderOutline, "Reports") };
    /// <summary>
    /// Not null exactly while WatchAsync runs, and OnWatchChanged uses that to tell whether there
    /// is a watching to cancel.
    /// </summary>
    private CancellationTokenSource? _watchCts;
    private readonly StackPanel _body = new StackPanel { Spacing = 12 };
    private readonly StackPanel _result = new StackPanel { Spacing = 12 };
    private readonly StackPanel _records = new StackPanel { Spacing = 6 };
    private readonly Border _recordsCard = new Border { Classes = { "card" }, IsVisible = false };
    /// <summary>
    /// Name is empty for the node the tab's own client reaches, so no direct client is built for
    /// it; Label is what the user sees. The list stays empty until OnFirstLoaded fills it.
    /// </summary>
    private List<(string Name, string Label)> _nodes = new();
    /// <summary>
    /// Set only while RunAsync runs; the Stop button and Dispose cancel it, and RunAsync cleans up
    /// in its finally.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Text of the result shown last, whether it came from Measure or from a watch record, read by
    /// the Copy and Ask AI buttons. Both start empty, which is why those buttons start disabled.
    /// </summary>
    private string _report = "";
    private string _aiQuestion = "";

    public CpuDiagnosisView(ServerNode server, IShell shell)
    {
        _server = server;
        _shell = shell;
        FontWeight = FontWeight.Normal;

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var watchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        top.Children.Add(new MaterialIcon { Kind = MaterialIconKind.Stethoscope, Foreground = Palette.Server });
        var title = DashboardUi.Text($"Why is it busy: {server.Name}");
        title.FontWeight = FontWeight.SemiBold;
        top.Children.Add(title);
        top.Children.Add(DashboardUi.Text("Node", "label"));
        top.Children.Add(_nodeBox);
        top.Children.Add(_durationBox);
        top.Children.Add(_startButton);
        top.Children.Add(_stopButton);
        top.Children.Add(_copyButton);
        top.Children.Add(_askAiButton);
        top.Children.Add(_statusText);
        watchRow.Children.Add(_watchBox);
        watchRow.Children.Add(_thresholdBox);
        watchRow.Children.Add(_folderButton);

        ToolTip.SetTip(_watchBox,
            "Checks the CPU of every node once a minute (one getDiagnosticData, or serverStatus when it is not allowed). When it stays over the threshold " +
            $"for {HitsNeeded} checks in a row, measures the node for {WatchMeasurement.TotalSeconds:0} s and saves the report into {CpuDiagnosis.ReportsDirectory}. " +
            $"Then that node waits {Cooldown.TotalMinutes:0} minutes, at most {MaxRecords} reports per watching. Runs while this tab is open, also when it is hidden.");
        ToolTip.SetTip(_folderButton, $"Opens the folder with the saved reports ({CpuDiagnosis.ReportsDirectory}).");
        // The handler starts or stops WatchAsync, depending on the new state of the box.
        _watchBox.IsCheckedChanged += OnWatchChanged;
        _folderButton.Click += async (_, _) =>
        {
            // Creating the folder first lets it open before any report has been saved; the call
            // does nothing when the folder already exists.
            Directory.CreateDirectory(CpuDiagnosis.ReportsDirectory);
            if (TopLevel.GetTopLevel(this) is { } topLevel)
                await topLevel.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(CpuDiagnosis.ReportsDirectory));
        };
        ToolTip.SetTip(_startButton,
            "Measures the node for the chosen time and stops. Reads only counters the server keeps in memory (serverStatus, top, hostInfo) and what runs right now " +
            "($currentOp, every 2 s or less often when the server answers slowly) - one command at a time, each limited to 5 s.");
        _startButton.Click += async (_, _) => await RunAsync();
        _stopButton.Click += (_, _) => _cts?.Cancel();
        _copyButton.Click += async (_, _) => await ClipboardHelper.SetTextAsync(_report);
        ToolTip.SetTip(_askAiButton,
            "Opens the AI assistant with the result and asks what the problem most likely is and what to do. Collection names, numbers and the queries " +
            "with their values replaced by ? are sent - no data. The assistant asks you before it reads any.");
        _askAiButton.Click += (_, _) => _shell.AskAi(_aiQuestion);

        _result.Children.Add(new TextBlock { Text =
            "Choose the busy node and press Measure. Nothing is read from the server before that, and nothing after the measurement ends. " +
            "Or turn on Watch: it checks the CPU once a minute and measures and saves a report by itself when it stays high. " +
            "Needs the clusterMonitor role.",
            Classes = { "muted" }, TextWrapping = TextWrapping.Wrap });

        // What watching has recorded in this session, newest first.
        var recentTitle = DashboardUi.Text("Recorded while watching");
        recentTitle.FontWeight = FontWeight.SemiBold;
        _recordsCard.Child = new StackPanel { Spacing = 8, Children = { recentTitle, _records } };
        _body.Children.Add(_recordsCard);
        _body.Children.Add(_result);

        var header = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(watchRow, Dock.Left);
        _watchText.Margin = new Thickness(12, 0, 0, 0);
        header.Children.Add(watchRow);
        header.Children.Add(_watchText);
        // Shows how many reports were saved earlier for this server, before anything is recorded
        // in this session.
        UpdateReportsCount();

        var toolbar = new Border { Classes = { "toolbar" }, Child = new StackPanel { Children = { top, header } } };
        DockPanel.SetDock(toolbar, Dock.Top);
        var scroll = new ScrollViewer
        {
            Content = new Border { Padding = new Thickness(16), Child = _body },
        };
        // The background is bound to the resource rather than read once, so it follows a change of
        // theme.
        scroll.Bind(BackgroundProperty, scroll.GetResourceObservable("DashboardBackgroundBrush"));
        // _busy shares one Panel with the scroll viewer, so the thin bar lies over the bottom edge
        // of the results instead of taking a row of its own.
        Content = new DockPanel
        {
            Children =
            {
                toolbar,
                new Panel { Children = { scroll, _busy } },
            },
        };
        // Nodes are looked up only once the view is attached, not in the constructor.
        Loaded += OnFirstLoaded;
    }

    public string Header => $"{_server.Name} · why busy";
    public MaterialIconKind Icon => MaterialIconKind.Stethoscope;
    public IBrush? IconBrush => Palette.Server;
    public string TabToolTip => $"{_server.Name} · why is the server busy";

    public ServerNode? Server => _server;
    public string? DatabaseName => null;
    public string? CollectionName => null;

    /// <summary>
    /// Only cancels; the running loops dispose their clients and token sources in their own finally
    /// blocks.
    /// </summary>
    public void Dispose()
    {
        _cts?.Cancel();
        _watchCts?.Cancel();
    }

    /// <summary>
    /// Uses async void because it is an event handler. A node is preselected when its name equals
    /// the replica set name or the selected host; FindIndex gives -1 when none matches, which falls
    /// back to the first node.
    /// </summary>
    private async void OnFirstLoaded(object? sender, RoutedEventArgs e)
    {
        var nodes = await ReplicaNodes.LabelledAsync(_server);
        _nodes = nodes;
        _nodeBox.ItemsSource = nodes.Select(n => n.Label).ToList();
        _nodeBox.SelectedIndex = nodes.FindIndex(n => n.Name == _server.Info.ReplicaSetName || n.Name == _server.Info.SelectedHost);
        if (_nodeBox.SelectedIndex < 0)
            _nodeBox.SelectedIndex = 0;
        // The chained assignment turns on both the Measure button and the Watch box.
        _startButton.IsEnabled = _watchBox.IsEnabled = true;
    }

    // Checking the box starts the watching; unchecking stops it, and the box comes back
    // once the watching has ended.
    private void OnWatchChanged(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so only an explicit true starts a watching.
        if (_watchBox.IsChecked == true)
        {
            // Not awaited: WatchAsync catches its own errors and restores the controls in its
            // finally.
            _ = WatchAsync();
            return;
        }
        // When WatchAsync's finally clears the box itself, _watchCts is already null, so this
        // handler does nothing then.
        if (_watchCts is { } cts)
        {
            cts.Cancel();
            // Disabling the box until the cancelled loop reaches its finally prevents a second
            // WatchAsync, which would overwrite _watchCts while the first is still running.
            _watchBox.IsEnabled = false;
        }
    }

    // Records a node when its CPU is over the threshold HitsNeeded checks in a row, a
    // minute apart. Each replica set member other than the one the tab was opened with
    // gets its own direct client, because a CPU figure has to come from the node it was
    // read from. Runs while this tab is open, also when it is hidden (another tab is on front).
    private async Task WatchAsync()
    {
        // The token comes from the field's new source, so unchecking the box or Dispose cancels
        // this loop.
        var ct = (_watchCts = new CancellationTokenSource()).Token;
        // Measure is locked during a watching, just as SetRunning locks Watch during a Measure.
        _startButton.IsEnabled = _nodeBox.IsEnabled = _durationBox.IsEnabled = false;
        var since = DateTime.Now;
        _watchText.Foreground = Palette.Muted;
        _watchText.Text = "Watching - the first CPU values in a minute…";
        var watched = new List<WatchedNode>();
        var recorded = 0;
        try
        {
            foreach (var (name, label) in _nodes)
            {
                // A named node gets its own direct client, which is stored as Owned so the finally
                // can dispose it.
                var owned = name.Length > 0
                    ? MongoClients.Create(ReplicaSetInspector.DirectProbe(_server.Info, name, true))
                    : null;
                watched.Add(new WatchedNode(ShortLabel(label), owned ?? _server.Client, owned));
            }
            // The core counts (one hostInfo each).
            foreach (var node in watched)
            {
                // Commands run through Task.Run, and each await comes back to the UI thread, so
                // the later writes to _watchText are allowed. If hostInfo fails, the whole
                // watching ends in the outer catch.
                node.Cores = await Task.Run(() => CpuDiagnosis.CoresAsync(node.Client, ct), ct);
            }
            while (true)
            {
                // The threshold is read again every round, so a change in the box counts from the
                // next check. Math.Max guards an index of -1; for example, index 1 gives 80 /
                // 100.0 = 0.8.
                var over = Thresholds[Math.Max(0, _thresholdBox.SelectedIndex)] / 100.0;
                var reports = new List<string>();
                foreach (var node in watched)
                {
                    // Cancellation is checked before every node, so a stop takes effect between
                    // nodes and not only during the delay.
                    ct.ThrowIfCancellationRequested();
                    CpuDiagnosis.CpuReading reading;
                    double? busy;
                    try
                    {
                        reading = await Task.Run(() => CpuDiagnosis.ReadCpuAsync(node.Client, ct), ct);
                        // Busy needs two readings. The first check after a start or a reset
                        // therefore gives null, shows "…", and compares as false below, so Hits
                        // goes back to 0.
                        busy = node.Previous is { } older ? CpuDiagnosis.Busy(older, reading, node.Cores) : null;
                        node.Previous = reading;
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        reports.Add($"{node.Label}: {MongoClients.DescribeError(error)}");
                        // After an error the pair of readings and the run of hits start over, so
                        // no figure is ever computed across the failed check.
                        node.Previous = null;
                        node.Hits = 0;
                        continue;
                    }
                    reports.Add($"{node.Label} {(busy is { } v ? $"{v:P0}" : "…")}");
                    // With a threshold of 0.8, two checks a minute apart at 0.85 and 0.90 raise
                    // Hits to 1 and then 2, which opens a measurement. One check at 0.75 between
                    // them would reset it to 0.
                    node.Hits = busy >= over ? node.Hits + 1 : 0;
                    // A measurement needs all three: enough hits, the cooldown of this node
                    // passed, and the session limit not reached.
                    if (node.Hits < HitsNeeded || DateTime.Now - node.LastRecord < Cooldown || recorded >= MaxRecords)
                        continue;
                    _watchText.Text = $"{node.Label}: CPU {busy:P0} - measuring why…";
                    try
                    {
                        // Progress is created on the UI thread, so its callback writes the text
                        // back on that thread.
                        var progress = new Progress<string>(text => _watchText.Text = node.Label + ": " + text);
                        var result = await Task.Run(() => CpuDiagnosis.RunAsync(node.Client, WatchMeasurement, progress, ct), ct);
                        // Only a saved report counts toward MaxRecords; a failure is only added to
                        // this round's status line.
                        var path = CpuDiagnosis.Save(result, _server.Name, node.Label);
                        recorded++;
                        AddRecord(result, node.Label, path);
                        UpdateReportsCount();
                    }
                    catch (Exception error) when (error is not OperationCanceledException)
                    {
                        reports.Add($"{node.Label}: the measurement failed - {MongoClients.DescribeError(error)}");
                    }
                    // The reset happens after a failed measurement too, so a failing node also
                    // waits the cooldown. Previous is cleared because the measurement took a
                    // minute, so the next check starts a fresh pair.
                    node.LastRecord = DateTime.Now;
                    node.Hits = 0;
                    node.Previous = null;
                }
                _watchText.Text = $"Watching since {since:t} · {recorded} recorded" +
                                  (recorded >= MaxRecords ? " (the limit, nothing more is recorded)" : "") +
                                  $" · CPU at {DateTime.Now:t}: {string.Join(", ", reports)}";
                // The delay follows a full round, so rounds are more than a minute apart whenever
                // readings or measurements take time. Cancellation ends the delay with
                // OperationCanceledException.
                await Task.Delay(CheckEvery, ct);
            }
        }
        catch (OperationCanceledException)
        {
            _watchText.Text = $"Watching stopped ({since:t} - {DateTime.Now:t}), {recorded} recorded.";
        }
        catch (Exception error)
        {
            _watchText.Text = MongoClients.DescribeError(error);
            _watchText.Foreground = Palette.Error;
        }
        finally
        {
            // Only the clients this watching created are disposed; the tab's own client stays
            // open.
            foreach (var node in watched)
                node.Owned?.Dispose();
            // _watchCts is cleared before the box is unchecked, so the IsCheckedChanged handler
            // fired by that line finds no watching and leaves the box enabled.
            _watchCts.Dispose();
            _watchCts = null;
            _watchBox.IsChecked = false;
            _startButton.IsEnabled = _nodeBox.IsEnabled = _durationBox.IsEnabled = _watchBox.IsEnabled = true;
        }
    }

    private void UpdateReportsCount()
    {
        // The count is per server name, so reports of other servers in the same folder are not
        // counted.
        var count = CpuDiagnosis.SavedCount(_server.Name);
        _folderButton.Content = UiHelpers.IconText(MaterialIconKind.FolderOutline, count > 0 ? $"Reports ({count})" : "Reports");
    }

    // "0 db1.example:27017" for the notes, "0 db1" next to the CPU - an IP address stays whole.
    private static string ShortLabel(string label)
    {
        var text = label.Trim();
        var space = text.LastIndexOf(' ');
        var host = space < 0 ? text : text[(space + 1)..];
        var dot = host.IndexOfAny(['.', ':']);
        return space < 0 || dot <= 0 || System.Net.IPAddress.TryParse(host.Split(':')[0], out _)
            ? text
            : text[..1] + " " + host[..dot];
    }

    /// <summary>
    /// The first finding gives the headline of the row. When Findings is empty, FirstOrDefault
    /// gives the default pair.
    /// </summary>
    private void AddRecord(CpuDiagnosisResult result, string node, string path)
    {
        var (severity, title) = result.Findings.FirstOrDefault();
        var row = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(12, 0, 0, 0) };
        DockPanel.SetDock(actions, Dock.Right);
        var show = new Button { Content = "Show" };
        // The closures keep this result and its file path, so the row can show or open that report
        // again later.
        show.Click += (_, _) => Show(result, node);
        var open = new Button { Content = "Open file" };
        open.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is { } topLevel)
                await topLevel.Launcher.LaunchFileInfoAsync(new FileInfo(path));
        };
        actions.Children.Add(show);
        actions.Children.Add(open);
        row.Children.Add(actions);
        row.Children.Add(Line(DashboardUi.StatusIcon(severity), $"{result.MeasuredAt:g} · {node} · {title}"));
        _records.Children.Insert(0, row);
        _recordsCard.IsVisible = true;
        // A new record replaces whatever result is on screen, including one from a manual Measure.
        Show(result, node);
    }

    /// <summary>
    /// This is the only place the shared report and AI question are set, and it enables the buttons
    /// that read them.
    /// </summary>
    private void Show(CpuDiagnosisResult result, string node)
    {
        _report = CpuDiagnosis.ToText(result, node);
        _aiQuestion = CpuDiagnosis.AiQuestion(result, node);
        Render(result);
        _copyButton.IsEnabled = _askAiButton.IsEnabled = true;
    }

    private async Task RunAsync()
    {
        // Returns when nothing is selected or the node list has not been loaded yet.
        if (_nodeBox.SelectedIndex < 0 || _nodeBox.SelectedIndex >= _nodes.Count) return;
        var (name, label) = _nodes[_nodeBox.SelectedIndex];
        // Math.Max guards an unselected box (-1), which falls back to the first duration.
        var duration = TimeSpan.FromSeconds(Durations[Math.Max(0, _durationBox.SelectedIndex)]);

        // Kept in a local too, so the finally disposes the source of this run even though it also
        // clears the field.
        var cts = _cts = new CancellationTokenSource();
        var ct = cts.Token;
        SetRunning(true);
        _statusText.Text = "Starting…";
        _statusText.Foreground = Palette.Muted;

        MongoClient? direct = null;
        try
        {
            // Another node of a replica set needs a client straight to it, or $currentOp/serverStatus
            // are routed to the primary whatever is selected.
            IMongoClient client = _server.Client;
            if (name.Length > 0)
            {
                direct = MongoClients.Create(ReplicaSetInspector.DirectProbe(_server.Info, name, true));
                client = direct;
            }
            var progress = new Progress<string>(text => _statusText.Text = text);
            // Runs off the UI thread; cancelling the token stops the measurement and lands in the
            // catch below.
            var result = await Task.Run(() => CpuDiagnosis.RunAsync(client, duration, progress, ct), ct);
            Show(result, label.Trim());
            _statusText.Text = $"Measured {DateTime.Now:T}";
        }
        catch (OperationCanceledException)
        {
            _statusText.Text = "Stopped.";
        }
        catch (Exception error)
        {
            // Code 13 is the server's authorization error, which here means the user lacks the
            // rights for serverStatus.
            _statusText.Text = error is MongoCommandException { Code: 13 }
                ? "Not allowed: this user cannot run serverStatus (the clusterMonitor role is needed)."
                : MongoClients.DescribeError(error);
            _statusText.Foreground = Palette.Error;
        }
        finally
        {
            // Only the direct client made for this run is disposed, never the tab's own client.
            direct?.Dispose();
            cts.Dispose();
            _cts = null;
            SetRunning(false);
        }
    }

    /// <summary>
    /// One switch for the whole run, so Measure, the node and duration boxes and Watch are locked
    /// together while Stop is offered.
    /// </summary>
    private void SetRunning(bool running)
    {
        _startButton.IsEnabled = _nodeBox.IsEnabled = _durationBox.IsEnabled = _watchBox.IsEnabled = !running;
        _stopButton.IsEnabled = running;
        _busy.IsVisible = running;
    }

    /// <summary>
    /// Clears the previous result first, so each call shows exactly one measurement.
    /// </summary>
    private void Render(CpuDiagnosisResult r)
    {
        _result.Children.Clear();

        var findings = new StackPanel { Spacing = 8 };
        var findingsTitle = DashboardUi.Text("What uses the server");
        findingsTitle.FontWeight = FontWeight.SemiBold;
        findings.Children.Add(findingsTitle);
        foreach (var (severity, title) in r.Findings)
        {
            findings.Children.Add(Line(DashboardUi.StatusIcon(severity), title));
        }
        foreach (var note in r.Notes)
        {
            findings.Children.Add(Line(DashboardUi.StatusIcon(Severity.Info), note, textClass: "muted"));
        }
        _result.Children.Add(new Border { Classes = { "card" }, Child = findings });

        var stats = new WrapPanel();
        // Warning at 0.8 or more and Notice at 0.5 or more; for example 0.85 gives Warning and 0.6
        // gives Notice. A null value fails both comparisons, so the tile shows "n/a" as Ok.
        stats.Children.Add(DashboardUi.Tile("CPU of the machine",
            r.MachineBusy is { } busy ? $"{busy:P0}" : "n/a",
            r.MachineBusy is { } _ ? $"steal {r.MachineSteal:P0}, waiting for disk {r.MachineIoWait:P0}" : "reported only on Linux",
            r.MachineBusy >= 0.8 ? Severity.Warning : r.MachineBusy >= 0.5 ? Severity.Notice : Severity.Ok,
            "All the cores of the machine, every process (from getDiagnosticData). Steal = CPU time the hypervisor gave to someone else."));
        // The share is mongod cores divided by machine cores; for example 3.2 of 4 cores is 80 %,
        // which gives Warning. When either value is missing, the tile is Ok.
        stats.Children.Add(DashboardUi.Tile("CPU of mongod",
            r.MongodCores is { } cores ? $"{cores:0.0} cores" : "n/a",
            r.Cores is { } count ? $"of {count} cores" + (r.MongodCores is { } c ? $" ({c / count:P0})" : "") : null,
            r.MongodCores is { } mongodCores && r.Cores is { } machineCores && mongodCores / machineCores >= 0.8 ? Severity.Warning : Severity.Ok,
            "User + system CPU time of the mongod process in the measured window (reported only on Linux)."));
        stats.Children.Add(DashboardUi.Tile("Operations", $"{r.OpsPerSecond:N0}/s", $"{r.AverageActive:0.#} running at once on average", Severity.Ok));
        // Warning needs at least 10,000 examined per second and at least 100 times the returned
        // count; for example 20,000 examined against 150 returned passes, since 15,000 ≤ 20,000.
        // Math.Max treats 0 returned as 1.
        stats.Children.Add(DashboardUi.Tile("Documents examined", $"{r.DocsExamined:N0}/s", $"returned {r.DocsReturned:N0}/s, index keys {r.KeysExamined:N0}/s",
            r.DocsExamined >= 10_000 && r.DocsExamined >= 100 * Math.Max(1, r.DocsReturned) ? Severity.Warning : Severity.Ok,
            "Many examined and few returned documents = queries without a fitting index."));
        stats.Children.Add(DashboardUi.Tile("Collection scans", $"{r.CollectionScans:N1}/s", $"in-memory sorts {r.InMemorySorts:N1}/s",
            r.CollectionScans >= 1 ? Severity.Notice : Severity.Ok));
        stats.Children.Add(DashboardUi.Tile("New connections", $"{r.NewConnections:N1}/s", $"{r.Connections:N0} open",
            r.NewConnections >= 10 ? Severity.Notice : Severity.Ok, "Every new connection is authenticated, which costs CPU."));
        stats.Children.Add(DashboardUi.Tile("Documents written", $"{r.DocsWritten:N0}/s", r.TtlDeleted > 0 ? $"TTL deletes {r.TtlDeleted:N0}/s" : null, Severity.Ok));
        _result.Children.Add(stats);

        // Each table and its heading are added only when the measurement produced rows for it.
        if (r.Collections.Count > 0)
        {
            _result.Children.Add(Section("Time by collection", "From the `top` counters: how long the server worked on each collection in the measured window."));
            _result.Children.Add(Table(r.Collections.Select(c => new CollectionRow(c)).ToList(),
                ("Share", "Share"), ("Time", "Time"), ("Operations", "Ops"), ("Mostly", "Kind"), ("Collection", "Namespace")));
        }

        if (r.Running.Count > 0)
        {
            _result.Children.Add(Section("Running operations", $"Sampled {r.Samples}× from $currentOp. \"At once\" = how many of them ran at the same time on average."));
            _result.Children.Add(Table(r.Running.Select(s => new RunningRow(s)).ToList(),
                ("At once", "Concurrency"), ("Longest", "Longest"), ("Collection", "Namespace"), ("Operation", "Operation"),
                ("Plan", "Plan"), ("Application", "App"), ("Example", "Example")));
        }
    }

    /// <summary>
    /// The icon is added first, so the DockPanel docks it left and the wrapping text fills the rest
    /// of the row.
    /// </summary>
    private static Control Line(Control icon, string text, string? textClass = null)
    {
        var row = new DockPanel();
        icon.Margin = new Thickness(0, 1, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(icon);
        var body = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        if (textClass is not null)
            body.Classes.Add(textClass);
        row.Children.Add(body);
        return row;
    }

    private static Control Section(string title, string help)
    {
        var heading = DashboardUi.Text(title);
        heading.FontWeight = FontWeight.SemiBold;
        return new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                heading,
                DashboardUi.Text(help, "muted", "small"),
            },
        };
    }

    /// <summary>
    /// Columns bind by property name through reflection, so each binding string must match a
    /// property of the row class passed in. The Example column gets a wider cap than the others.
    /// </summary>
    private static DataGrid Table<T>(List<T> rows, params (string Header, string Binding)[] columns)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserSortColumns = false,
            MaxHeight = 420,
            ItemsSource = rows,
        };
        foreach (var (header, binding) in columns)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new Avalonia.Data.ReflectionBinding(binding),
                MaxWidth = binding == "Example" ? 700 : 420,
            });
        UiHelpers.AllowWideningCappedColumns(grid);
        return grid;
    }

    /// <summary>
    /// Formats each value as a string up front, since the grid is read-only and cannot be sorted,
    /// so the cells only ever display this text.
    /// </summary>
    private sealed class CollectionRow(CollectionLoad load)
    {
        public string Share => $"{load.Share:P1}";
        public string Time => $"{load.TimeMs:N0} ms";
        public string Ops => load.Ops.ToString("N0");
        public string Kind => load.MainKind;
        public string Namespace => load.Namespace;
    }

    private sealed class RunningRow(RunningShape shape)
    {
        public string Concurrency => $"{shape.Concurrency:0.##}";
        public string Longest => $"{shape.MaxSeconds:0} s";
        public string Namespace => shape.Namespace;
        public string Operation => shape.Operation;
        public string Plan => shape.Plan;
        public string App => shape.App;
        public string Example => shape.Example;
    }
}
