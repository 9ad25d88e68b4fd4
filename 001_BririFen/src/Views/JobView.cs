/*
 * Builds the tab for a JobViewModel: a toolbar, then a summary, a progress bar, warnings, an
 * optional extra control and column headers. Below them sit the log list and a line with the
 * selected entry's full message. Most texts and enabled states are bound by name to the job or to
 * each log entry, so the view follows the job as it runs. Each log entry becomes a two-line grid
 * built in code, whose columns depend on which counters the job shows; the headers use the same
 * column string so they line up. Start also makes every follow-up job open in a tab of its own the
 * same way.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen.Views;

/// <summary>
/// The tab of a running or finished job: title, summary, progress bar, one row per log entry
/// with its status, counters and message, the job's warnings, and Cancel / Retry failed. A job
/// that allows it gets pause, resume and cancel buttons on its rows. Extra holds a part that
/// only one kind of job shows.
/// </summary>
public sealed class JobView : UserControl, ITabContent
{
    /// <summary>
    /// An empty ContentControl that sits in the top panel; setting Extra fills it.
    /// </summary>
    readonly ContentControl _extra = new();

    public JobView(JobViewModel job)
    {
        Job = job;
        // With the job as DataContext, the bindings below that name only a property resolve
        // against the job.
        DataContext = job;

        // Cancel is enabled only while the job is running, through the IsRunning binding.
        var cancel = new Button { Content = UiHelpers.IconText(MaterialIconKind.Cancel, "Cancel"), [!IsEnabledProperty] = new ReflectionBinding(nameof(JobViewModel.IsRunning)) };
        cancel.Click += (_, _) => job.Cancel();
        var retry = new Button { Content = UiHelpers.IconText(MaterialIconKind.Refresh, "Retry failed"), [!IsEnabledProperty] = new ReflectionBinding(nameof(JobViewModel.CanRetry)) };
        retry.Click += (_, _) => job.RetryFailed();
        var copy = new Button { Content = UiHelpers.IconText(MaterialIconKind.ContentCopy, "Copy log") };
        ToolTip.SetTip(copy, "Copies the log as tab-separated text");
        copy.Click += async (_, _) => await ClipboardHelper.SetTextAsync(job.ToText());
        var toolbar = new Border
        {
            Classes = { "toolbar" },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new MaterialIcon { Kind = job.Icon, Foreground = Palette.Collection },
                    new TextBlock { Text = job.Title, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                    cancel, retry, copy,
                },
            },
        };

        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new ReflectionBinding(nameof(JobViewModel.Summary)) };
        // Progress is a fraction from 0 to 1, so 0.25 fills a quarter of the bar.
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, [!ProgressBar.ValueProperty] = new ReflectionBinding(nameof(JobViewModel.Progress)) };
        var warnings = new StackPanel
        {
            Spacing = 2,
            [!IsVisibleProperty] = new ReflectionBinding(nameof(JobViewModel.HasWarnings)),
            Children =
            {
                new TextBlock { Text = "Warnings", Classes = { "section" } },
                new ItemsControl
                {
                    ItemsSource = job.Warnings,
                    ItemTemplate = new FuncDataTemplate<string>((w, _) => new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new MaterialIcon { Kind = MaterialIconKind.Alert, Foreground = Palette.Warning, Width = 14, Height = 14 },
                            new SelectableTextBlock { Text = w, TextWrapping = TextWrapping.Wrap },
                        },
                    }),
                },
            },
        };

        // SelectedEntry is bound two-way, so clicking a row updates the job, and the message line
        // below reads its text through the job.
        var log = new ListBox
        {
            Classes = { "lined" },
            ItemsSource = job.Log,
            ItemTemplate = new FuncDataTemplate<JobLogEntry>((entry, _) => entry is null ? new Panel() : Row(entry)),
            [!ListBox.SelectedItemProperty] = new ReflectionBinding(nameof(JobViewModel.SelectedEntry)) { Mode = BindingMode.TwoWay },
        };
        // The selected row's whole message, which the row shows on one line.
        var message = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 4),
            [!TextBlock.TextProperty] = new ReflectionBinding($"{nameof(JobViewModel.SelectedEntry)}.{nameof(JobLogEntry.Message)}"),
        };

        // The column headers come last in the top panel, right above the log whose columns they
        // label.
        var top = new StackPanel { Margin = new Thickness(8), Spacing = 6, Children = { summary, progress, warnings, _extra, ColumnHeaders() } };
        var body = new DockPanel();
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(message, Dock.Bottom);
        body.Children.Add(toolbar);
        body.Children.Add(top);
        body.Children.Add(message);
        // The log is added last and not docked, so it fills the space between the docked top parts
        // and the message line.
        body.Children.Add(log);
        Content = body;
    }

    public JobViewModel Job { get; }

    /// <summary>A part of the view that only this kind of job has, shown above the log.</summary>
    public Control? Extra
    {
        get => _extra.Content as Control;
        set => _extra.Content = value;
    }

    /// <summary>
    /// Opens the job in a tab of its own and runs it; Retry failed starts its retry job the same way.
    /// </summary>
    public static JobView Start(IShell shell, JobViewModel job)
    {
        var view = new JobView(job);
        // Jobs that this job starts, such as a retry, open and run through this same method, so
        // each one gets its own tab.
        job.StartJob = next => Start(shell, next);
        shell.OpenTab(view);
        // RunAsync is not awaited, so Start returns while the job runs.
        _ = job.RunAsync();
        return view;
    }

    // ------------------------------------------------------------------
    //                              ITabContent
    // ------------------------------------------------------------------

    public string Header => Job.Title;
    /// <summary>
    /// Implemented explicitly, so a JobView shows its icon only through the ITabContent interface.
    /// </summary>
    MaterialIconKind ITabContent.Icon => Job.Icon;
    public IBrush? IconBrush => Palette.Collection;
    public string TabToolTip => $"{Job.Kind}: {Job.Title}";
    /// <summary>
    /// A job tab reports no server, database or collection.
    /// </summary>
    public ServerNode? Server => null;
    public string? DatabaseName => null;
    public string? CollectionName => null;

    // ------------------------------------------------------------------
    //                              Rows
    // ------------------------------------------------------------------

    // Status, source, target, action, documents, [size], [inserted, replaced, skipped], [deleted], time, buttons;
    // the message goes on a line of its own under the row, where it has the width.
    string Columns => "28,*,*,115,145"
                      + (Job.ShowSize ? ",90" : "")
                      + (Job.ShowWriteCounts ? ",75,75,75" : "")
                      + (Job.ShowDeleted ? ",75" : "")
                      + ",70,Auto";

    /// <summary>
    /// The headers follow the same conditions and order as the cells in Row and use the same
    /// Columns string, so header i sits over cell i. The icon column gets an empty header, and the
    /// Auto button column gets none. For example, with only ShowSize set there are 8 columns and 7
    /// headers.
    /// </summary>
    Control ColumnHeaders()
    {
        var cells = new List<string> { "", "Source", "Target", "Action", "Documents" };
        if (Job.ShowSize) cells.Add("Size");
        if (Job.ShowWriteCounts) cells.AddRange(["Inserted", "Replaced", "Skipped"]);
        if (Job.ShowDeleted) cells.Add("Deleted");
        cells.Add("Time");
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), Margin = new Thickness(12, 6, 4, 0) };
        for (var i = 0; i < cells.Count; i++)
        {
            var text = new TextBlock { Text = cells[i], Classes = { "muted", "small" } };
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return grid;
    }

    /// <summary>
    /// A counter moves each cell one column to the right as Add places it. The full message goes on
    /// a second line that starts in column 1.
    /// </summary>
    Control Row(JobLogEntry entry)
    {
        // The entry is the DataContext, so Bound cells resolve their property names against the
        // entry rather than the job.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), RowDefinitions = new RowDefinitions("Auto,Auto"), DataContext = entry };
        var column = 0;
        var icon = new MaterialIcon { Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Left };
        Add(icon);
        // Source and target are set once as plain text, while the other cells are bound and follow
        // the entry.
        Add(Cell(entry.Source));
        Add(Cell(entry.Target));
        Add(Bound(nameof(JobLogEntry.Action)));
        Add(Bound(nameof(JobLogEntry.DocumentsText)));
        if (Job.ShowSize) Add(Bound(nameof(JobLogEntry.SizeText)));
        if (Job.ShowWriteCounts)
        {
            Add(Bound(nameof(JobLogEntry.Inserted), "{0:N0}"));
            Add(Bound(nameof(JobLogEntry.Replaced), "{0:N0}"));
            Add(Bound(nameof(JobLogEntry.Skipped), "{0:N0}"));
        }
        if (Job.ShowDeleted) Add(Bound(nameof(JobLogEntry.Deleted), "{0:N0}"));
        Add(Bound(nameof(JobLogEntry.Duration)));
        var message = Bound(nameof(JobLogEntry.MessageLine));
        message.Classes.AddRange(["muted", "small"]);
        message[!ToolTip.TipProperty] = new ReflectionBinding(nameof(JobLogEntry.Message));
        Grid.SetRow(message, 1);
        Grid.SetColumn(message, 1);
        // The message starts in column 1, so it spans all but one column; with 8 columns it spans
        // 7.
        Grid.SetColumnSpan(message, grid.ColumnDefinitions.Count - 1);
        grid.Children.Add(message);

        var pause = EntryButton(MaterialIconKind.Pause, "Pause", () => Job.Pause(entry));
        var resume = EntryButton(MaterialIconKind.Play, "Resume", () => Job.Resume(entry));
        var stop = EntryButton(MaterialIconKind.Stop, "Cancel this one", () => Job.CancelEntry(entry));
        // Added last, so the buttons fall into the Auto column at the end of the row.
        Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { pause, resume, stop } });

        // The job says per state which buttons apply, so they follow the entry's status.
        void Refresh()
        {
            var (kind, brush) = StatusIcon(entry.Status);
            icon.Kind = kind;
            icon.Foreground = brush;
            ToolTip.SetTip(icon, entry.StatusText);
            pause.IsVisible = Job.CanPause(entry);
            resume.IsVisible = Job.CanResume(entry);
            stop.IsVisible = Job.CanCancelEntry(entry);
            // The message line is hidden while the message is empty, so a row without one takes
            // only one line.
            message.IsVisible = entry.Message.Length > 0;
        }
        void Changed(object? sender, PropertyChangedEventArgs e)
        {
            // Only Status and Message changes need a refresh, because the other cells update
            // through their bindings.
            if (e.PropertyName is nameof(JobLogEntry.Status) or nameof(JobLogEntry.Message)) Refresh();
        }
        entry.PropertyChanged += Changed;
        // Unhooks the handler when the row leaves the tree; otherwise the entry's event would keep
        // referring to this row's controls.
        grid.DetachedFromLogicalTree += (_, _) => entry.PropertyChanged -= Changed;
        // Sets the icon and buttons for the entry's status at the time the row is built, before
        // any change arrives.
        Refresh();
        return grid;

        void Add(Control cell)
        {
            Grid.SetColumn(cell, column++);
            grid.Children.Add(cell);
        }
    }

    static TextBlock Cell(string text)
    {
        var cell = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // The full text goes in the tooltip, because the cell cuts it off with an ellipsis.
        ToolTip.SetTip(cell, text);
        return cell;
    }

    /// <summary>
    /// The format goes into the binding, so "{0:N0}" shows 1234 as 1,234.
    /// </summary>
    static TextBlock Bound(string property, string? format = null) => new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0),
        [!TextBlock.TextProperty] = new ReflectionBinding(property) { StringFormat = format },
    };

    static Button EntryButton(MaterialIconKind kind, string tip, Action click)
    {
        var button = new Button { Content = new MaterialIcon { Kind = kind, Width = 14, Height = 14 }, Classes = { "icon" }, Padding = new Thickness(2) };
        ToolTip.SetTip(button, tip);
        // The action runs on the UI thread in the button's Click handler, with the entry captured
        // when the row was built.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>The icon and colour of an entry's status.</summary>
    public static (MaterialIconKind Kind, IBrush Brush) StatusIcon(JobEntryStatus status) => status switch
    {
        JobEntryStatus.Queued => (MaterialIconKind.ClockOutline, Palette.Muted),
        JobEntryStatus.Running => (MaterialIconKind.ProgressClock, Palette.Server),
        JobEntryStatus.Paused => (MaterialIconKind.PauseCircleOutline, Palette.Warning),
        JobEntryStatus.Done => (MaterialIconKind.CheckCircle, Palette.Success),
        JobEntryStatus.Warning => (MaterialIconKind.Alert, Palette.Warning),
        JobEntryStatus.Skipped => (MaterialIconKind.SkipNextCircleOutline, Palette.Muted),
        JobEntryStatus.Cancelled => (MaterialIconKind.Cancel, Palette.Muted),
        _ => (MaterialIconKind.CloseCircle, Palette.Error),
    };
}
