/*
 * Shows a comparison's results: one row per collection with its counts, the differing documents of
 * the one selected collection, and the sync actions. Selecting rows in the collections grid runs
 * ShowSelectedItem, which follows that item's DifferencesChanged event and redraws the differences
 * grid. Every redraw and every change of the job's IsRunning passes through UpdateActions, which
 * enables the buttons. A sync action turns the selection and direction into SyncRequests and asks
 * for confirmation. It then starts a SyncJobViewModel in its own tab through JobView.Start, waits
 * for its Completed event, and takes what was written out of the listed differences.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;

namespace BririFen.Views;

/// <summary>
/// The comparison's own part of its job tab: one row per collection with its counts, the
/// differing _ids of the selected collection, and the sync actions, each run as a sync job in its
/// own tab.
/// </summary>
public sealed class CompareResultsView : UserControl
{
    /// <summary>
    /// The index of the chosen entry is cast straight to SyncDirection in Direction, so the order
    /// here must follow the order of that enum's values.
    /// </summary>
    private static readonly string[] DirectionNames = ["Left → right", "Right → left"];

    private readonly CompareJobViewModel _job;
    private readonly IShell _shell;
    private readonly DataGrid _items;
    private readonly DataGrid _differences;
    private readonly TextBlock _differencesTitle;
    private readonly ComboBox _directionBox;
    private readonly Button _syncSelected, _syncAll, _copy, _drop, _again;
    /// <summary>
    /// The item whose DifferencesChanged this view is subscribed to; null when no collection or
    /// several are selected.
    /// </summary>
    private CompareItem? _shown;
    /// <summary>
    /// True while a refresh is queued on the dispatcher, so a burst of DifferencesChanged events
    /// costs one redraw.
    /// </summary>
    private bool _refreshPosted;
    /// <summary>
    /// Counts sync jobs started here that have not completed; the actions count as idle only at
    /// zero.
    /// </summary>
    private int _syncing;

    public CompareResultsView(CompareJobViewModel job, IShell shell)
    {
        _job = job;
        _shell = shell;

        // Extended selection lets the collection-level actions work on several collections at
        // once.
        _items = new DataGrid
        {
            ItemsSource = job.Items,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserReorderColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            // The job tab stacks this part above its log, so each list keeps a height of its own.
            MaxHeight = 240,
        };
        _items.Columns.Add(new DataGridTextColumn { Header = "Collection", Binding = new Binding(nameof(CompareItem.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        _items.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Outcome",
            CellTemplate = new FuncDataTemplate<CompareItem>((_, _) => new TextBlock
            {
                Margin = new Thickness(8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
                [!TextBlock.TextProperty] = new Binding(nameof(CompareItem.OutcomeText)),
                [!TextBlock.ForegroundProperty] = new Binding(nameof(CompareItem.Outcome)) { Converter = CompareOutcomeBrush.Instance },
            }),
        });
        AddCount("Only left", nameof(CompareItem.OnlyLeftText));
        AddCount("Only right", nameof(CompareItem.OnlyRightText));
        AddCount("Different", nameof(CompareItem.DifferentText));
        AddCount("Same", nameof(CompareItem.SameText));
        _items.Columns.Add(new DataGridTextColumn { Header = "Note", Binding = new Binding(nameof(CompareItem.Note)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        _items.SelectionChanged += (_, _) => ShowSelectedItem();

        // No ItemsSource here: RefreshDifferences gives the grid a fresh snapshot on every redraw.
        _differences = new DataGrid
        {
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            CanUserReorderColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            MaxHeight = 300,
        };
        _differences.Columns.Add(new DataGridTextColumn { Header = "Difference", Binding = new Binding(nameof(DocumentDifference.KindText)) });
        _differences.Columns.Add(new DataGridTextColumn { Header = "_id", Binding = new Binding(nameof(DocumentDifference.IdText)), FontFamily = new FontFamily("monospace") });
        _differences.Columns.Add(new DataGridTextColumn { Header = "Differing fields", Binding = new Binding(nameof(DocumentDifference.FieldsText)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Selecting documents is what enables "Sync selected documents".
        _differences.SelectionChanged += (_, _) => UpdateActions();
        _differencesTitle = new TextBlock { Classes = { "muted" }, Margin = new Thickness(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap };

        _directionBox = new ComboBox { ItemsSource = DirectionNames, SelectedIndex = 0, MinWidth = 130 };
        _directionBox.SelectionChanged += (_, _) => UpdateActions();
        _syncSelected = ActionButton(MaterialIconKind.CheckboxMultipleMarkedOutline, "Sync selected documents", SyncMode.SelectedDocuments,
            "Copies the selected documents that are only on the source side or differ, and deletes the selected ones only on the target side.");
        _syncAll = ActionButton(MaterialIconKind.Sync, "Sync all differences", SyncMode.AllDifferences,
            "Compares the selected collections again and brings the target side into agreement with the source side, document by document.");
        _copy = ActionButton(MaterialIconKind.ContentCopy, "Copy collection", SyncMode.CopyCollection,
            "Copies the selected collections that exist only on the source side, with their indexes.");
        _drop = ActionButton(MaterialIconKind.DeleteForever, "Drop collection", SyncMode.DropCollection,
            "Drops the selected collections that exist only on the target side.");
        _again = new Button { Content = UiHelpers.IconText(MaterialIconKind.Refresh, "Compare again") };
        // Reruns the same comparison; its IsRunning change disables the buttons through the
        // handler below.
        _again.Click += (_, _) => _ = _job.RunAsync();

        var actions = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 6),
            Children =
            {
                new TextBlock { Text = "Sync", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
                _directionBox, _syncSelected, _syncAll, _copy, _drop, _again,
            },
        };
        // Only the buttons get the left margin; the label and direction box keep their own
        // spacing.
        foreach (var child in actions.Children.OfType<Button>())
            child.Margin = new Thickness(6, 0, 0, 0);

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        grid.Children.Add(actions);
        Grid.SetRow(_items, 1);
        grid.Children.Add(_items);
        Grid.SetRow(_differencesTitle, 2);
        grid.Children.Add(_differencesTitle);
        Grid.SetRow(_differences, 3);
        grid.Children.Add(_differences);
        Content = grid;

        job.PropertyChanged += (_, e) =>
        {
            // IsRunning is the only property that changes which actions are allowed.
            if (e.PropertyName == nameof(JobViewModel.IsRunning)) UpdateActions();
        };
        // A change to the item list can remove the selected row, so the shown item is chosen
        // again.
        job.Items.CollectionChanged += (_, _) => ShowSelectedItem();
        // Sets the title and the button states before the user selects anything.
        ShowSelectedItem();
    }

    private void AddCount(string header, string path) => _items.Columns.Add(new DataGridTextColumn
    {
        Header = header,
        Binding = new Binding(path),
    });

    private Button ActionButton(MaterialIconKind icon, string text, SyncMode mode, string tip)
    {
        var button = new Button { Content = UiHelpers.IconText(icon, text) };
        ToolTip.SetTip(button, tip);
        button.Click += async (_, _) => await SyncAsync(mode);
        return button;
    }

    /// <summary>
    /// Max maps -1, when the box has no selection, to 0, the first entry's direction.
    /// </summary>
    private SyncDirection Direction => (SyncDirection)Math.Max(_directionBox.SelectedIndex, 0);

    /// <summary>
    /// A new list on every read; empty when the grid has no selection list.
    /// </summary>
    private List<CompareItem> SelectedItems => _items.SelectedItems?.OfType<CompareItem>().ToList() ?? [];

    /// <summary>Whether the mode applies to the collection in the chosen direction.</summary>
    private static bool Applies(CompareItem item, SyncMode mode, SyncDirection direction)
    {
        // Swaps the sides so that source and target follow the direction. Example: a collection
        // only on the left, synced right to left, gives source false and target true, so
        // DropCollection applies and CopyCollection does not.
        var (sourceExists, targetExists) = direction == SyncDirection.LeftToRight
            ? (item.LeftExists, item.RightExists)
            : (item.RightExists, item.LeftExists);
        // SelectedDocuments falls to false here; its button is decided separately in
        // UpdateActions.
        return mode switch
        {
            SyncMode.AllDifferences => sourceExists && targetExists && item.Outcome == CompareOutcome.Different,
            // The copy makes a new collection, so it is for a collection missing on the target.
            SyncMode.CopyCollection => sourceExists && !targetExists,
            SyncMode.DropCollection => targetExists && !sourceExists,
            _ => false,
        };
    }

    private void UpdateActions()
    {
        var idle = !_job.IsRunning && _syncing == 0;
        var items = SelectedItems;
        // Needs exactly one collection, because the differences grid lists one collection's
        // documents only.
        _syncSelected.IsEnabled = idle && items.Count == 1 && _differences.SelectedItems?.Count > 0;
        _syncAll.IsEnabled = idle && items.Any(i => Applies(i, SyncMode.AllDifferences, Direction));
        _copy.IsEnabled = idle && items.Any(i => Applies(i, SyncMode.CopyCollection, Direction));
        _drop.IsEnabled = idle && items.Any(i => Applies(i, SyncMode.DropCollection, Direction));
        _again.IsEnabled = idle;
    }

    // ---- differences of the selected collection ------------------------------

    private void ShowSelectedItem()
    {
        var items = SelectedItems;
        var item = items.Count == 1 ? items[0] : null;
        // Unsubscribes from the old item first, so its batches no longer redraw another
        // collection's list.
        if (item != _shown)
        {
            if (_shown is not null) _shown.DifferencesChanged -= PostRefresh;
            _shown = item;
            if (item is not null) item.DifferencesChanged += PostRefresh;
        }
        // Redraws even when the item is unchanged, because the title and the buttons depend on its
        // current counts.
        RefreshDifferences();
    }

    // The comparison adds differences from its reading threads; the list is redrawn on the UI
    // thread, once for a burst of batches.
    private void PostRefresh()
    {
        // Called from reading threads; a refresh already queued will pick up this batch too.
        if (_refreshPosted) return;
        _refreshPosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before the redraw, so a batch arriving during the redraw queues
            // another one.
            _refreshPosted = false;
            RefreshDifferences();
        }, DispatcherPriority.Background);
    }

    private void RefreshDifferences()
    {
        var item = _shown;
        // A snapshot gives the grid a fixed list while the reading threads keep adding to the
        // item.
        var differences = item?.SnapshotDifferences() ?? [];
        // The selection is saved before ItemsSource is replaced. Entries of the new snapshot that
        // the set contains are then selected again, matched by the set's equality for
        // DocumentDifference.
        var selected = _differences.SelectedItems?.OfType<DocumentDifference>().ToHashSet() ?? [];
        _differences.ItemsSource = differences;
        foreach (var difference in differences.Where(selected.Contains))
            _differences.SelectedItems!.Add(difference);
        // Example: ListedCount 500, IsTruncated true and Differences 12000 give "orders: 500
        // differing documents listed of 12,000. Select documents to sync them one by one." in an
        // English culture.
        _differencesTitle.Text = item is null
            ? "Select a collection to list its differing documents."
            : item.ListedCount == 0
                ? item.Name + ": no differing documents listed."
                : $"{item.Name}: {item.ListedCount:N0} differing documents"
                  + (item.IsTruncated ? $" listed of {item.Differences:N0}" : "")
                  + ". Select documents to sync them one by one.";
        // Every redraw also recomputes the buttons, including the redraw after a sync ends.
        UpdateActions();
    }

    // ---- sync ------------------------------------------------------------------

    private async Task SyncAsync(SyncMode mode)
    {
        var direction = Direction;
        var items = SelectedItems;
        // SelectedDocuments gives one request that carries the chosen documents, and only for a
        // single collection. The other modes give one request per selected collection the mode
        // applies to. Example: three selected collections, two only on the left, copied left to
        // right, give two requests.
        List<SyncRequest> requests = mode == SyncMode.SelectedDocuments
            ? items.Count == 1 && _differences.SelectedItems?.OfType<DocumentDifference>().ToList() is { Count: > 0 } documents
                ? [new SyncRequest(_job.Request, items[0].Name, direction, mode, documents)]
                : []
            : items.Where(i => Applies(i, mode, direction))
                .Select(i => new SyncRequest(_job.Request, i.Name, direction, mode)).ToList();
        // Returns without a dialog when nothing applies.
        if (requests.Count == 0) return;

        // All requests share the mode and direction, so the first one supplies the wording.
        var first = requests[0];
        var what = mode switch
        {
            SyncMode.SelectedDocuments => $"Write {first.Documents!.Count:N0} selected documents of {first.Collection} to",
            SyncMode.AllDifferences => "Write every difference of " + Names(requests) + " to",
            SyncMode.CopyCollection => "Copy " + Names(requests) + " to",
            _ => "Drop " + Names(requests) + " on",
        };
        // The side that is written, which is the target of the direction.
        var side = direction == SyncDirection.LeftToRight ? "right" : "left";
        // Several collections share the target's server and database; one names its collection too.
        var target = requests.Count == 1 ? first.Target : first.Target with { Collection = null };
        // Only a sync of differences deletes documents: those only on the target side.
        var deletes = mode == SyncMode.AllDifferences
            || (mode == SyncMode.SelectedDocuments && first.Documents!.Any(d => d.Kind == first.OnlyTarget));
        // Nothing is started if the user declines.
        if (!await MessageDialog.ConfirmAsync(UiHelpers.GetWindow(this),
                $"{what} the {side} side ({target.Display})?"
                + (deletes ? " Documents only on the " + side + " side are deleted there." : ""),
                "Sync", mode switch { SyncMode.CopyCollection => "Copy", SyncMode.DropCollection => "Drop", _ => "Sync" }))
            return;

        var sync = new SyncJobViewModel(requests);
        // The awaited task completes from the job's Completed event; TrySetResult ignores a
        // repeated event.
        var finished = new TaskCompletionSource();
        sync.Completed += () => finished.TrySetResult();
        // Raised before the job starts, so UpdateActions disables every action while it runs.
        _syncing++;
        UpdateActions();
        try
        {
            JobView.Start(_shell, sync);
            await finished.Task;
        }
        finally
        {
            // Runs even if starting or awaiting throws, so the counter cannot stay above zero.
            _syncing--;
        }
        // The buttons come back once RefreshDifferences calls UpdateActions after the results are
        // applied.
        ApplySynced(sync);
        RefreshDifferences();
    }

    /// <summary>
    /// Example: one request gives its collection's name, three give "3 collections".
    /// </summary>
    private static string Names(List<SyncRequest> requests) =>
        requests.Count == 1 ? requests[0].Collection : $"{requests.Count} collections";

    /// <summary>Takes what a finished sync wrote out of the listed differences.</summary>
    private void ApplySynced(SyncJobViewModel sync)
    {
        // Results can be null; then nothing is applied. Each pair is a request and its outcome
        // entry.
        foreach (var (request, entry) in sync.Results ?? [])
        {
            // Only entries that finished Done change anything, and only for collections still in
            // the job's items, matched by name.
            if (entry.Status != JobEntryStatus.Done
                || _job.Items.FirstOrDefault(i => i.Name == request.Collection) is not { } item)
                continue;
            var side = request.Direction == SyncDirection.LeftToRight ? "right" : "left";
            switch (request.Mode)
            {
                case SyncMode.SelectedDocuments:
                    item.RemoveSynced(request.Documents!);
                    break;
                case SyncMode.AllDifferences:
                    // A sync of all differences covers the whole collection, so every difference
                    // listed now is removed.
                    item.RemoveSynced(item.SnapshotDifferences());
                    break;
                // The outcome stays the comparison's; the note says what changed since.
                case SyncMode.CopyCollection:
                    // Copy and drop leave the counts and outcome as the comparison found them.
                    item.Note = $"Copied to the {side} side. Compare again to see the result.";
                    break;
                default:
                    item.Note = $"Dropped on the {side} side. Compare again to see the result.";
                    break;
            }
        }
    }
}
