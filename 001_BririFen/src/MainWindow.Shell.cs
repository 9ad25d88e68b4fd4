/*
 * Builds the main window. The constructor registers every command group, fills the explorer with
 * one ServerNode per saved connection, and wires the filter box, tree, tabs and licence label.
 * Tabs are TabItems whose Content and Tag hold the ITabContent. Every open or close rebuilds all
 * headers, so duplicate titles get a suffix and the empty-workspace panel shows once no tab
 * remains. The explorer filter runs off a timer that restarts on each keystroke, and it only marks
 * loaded nodes visible or hidden. The selected node drives the status text and the command states,
 * and SaveOpenTabs stores the open collection tabs in the repository settings.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using BririFen.Infrastructure;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using Material.Icons.Avalonia;

namespace BririFen;

/// <summary>The main window's explorer, tabs and status bar, and IShell for the tabs.</summary>
public partial class MainWindow
{
    readonly ConnectionRepository _repository;
    readonly DispatcherTimer _filterTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly ExplorerContext _explorerFilter = new();
    ExplorerNode? _pointerNode;

    /// <summary>The open main window, for the settings window's calls.</summary>
    public static MainWindow Instance { get; private set; } = null!;

    /// <summary>The explorer's top level: one node per saved connection.</summary>
    public ObservableCollection<ExplorerNode> Explorer { get; } = [];

    /// <summary>
    /// The parameterless constructor builds its own ConnectionRepository.
    /// </summary>
    public MainWindow() : this(new ConnectionRepository()) { }

    public MainWindow(ConnectionRepository repository)
    {
        _repository = repository;
        // Each new MainWindow replaces Instance, so it points at the last window built.
        Instance = this;
        // InitializeComponent must come first, because the command setup and the handler wiring
        // below use controls it creates, such as FilterBox, ExplorerList and Tabs.
        InitializeComponent();
        AddConnectionCommands();
        AddExplorerCommands();
        AddIndexCommands();
        AddBucketCommands();
        AddCompareCommands();
        AddAdvisorCommands();
        AddDiagnosisCommands();
        AddBackupCommands();
        AddPluginCommands();
        AddSettingsCommands();
        StartServerStatus();
        JoinCollectionTabs();

        _filterTimer.Tick += FilterTimer_Tick;
        Explorer.CollectionChanged += Explorer_CollectionChanged;
        FilterBox.TextChanged += (_, _) => ScheduleFilterResult();
        // The tree items handle the press themselves, so the handler asks for handled events too.
        ExplorerList.AddHandler(PointerPressedEvent, ExplorerList_PointerPressed, handledEventsToo: true);
        ExplorerList.ItemsSource = Explorer;
        Tabs.SelectionChanged += Tabs_BringSelectedIntoView;
        AppLicense.Changed += ShowLicense;

        // Server nodes are added after the CollectionChanged handler is attached, so the handler
        // sees each of them.
        foreach (var connection in _repository.Connections)
            Explorer.Add(new ServerNode(connection));
        ApplyMenuStyle();
        ShowLicense();
        // Runs once at the end, so the status bar and buttons start from the current selection.
        UpdateCommandStates();
    }

    // ------------------------------------------------------------------
    //                              IShell
    // ------------------------------------------------------------------

    public Window Window => this;

    /// <summary>
    /// Null when no tab is selected, or when the selected tab holds something other than
    /// ITabContent.
    /// </summary>
    public ITabContent? ActiveTab => (Tabs.SelectedItem as TabItem)?.Content as ITabContent;

    IEnumerable<TabItem> TabItems => Tabs.Items.OfType<TabItem>();

    IReadOnlyList<ITabContent> OpenTabs => TabItems.Select(t => t.Content).OfType<ITabContent>().ToList();

    public void OpenTab(ITabContent tab)
    {
        // Content is what the other methods search by; Tag holds the same tab.
        var item = new TabItem { Content = tab, Tag = tab };
        Tabs.Items.Add(item);
        Tabs.SelectedItem = item;
        // Headers are built only in RefreshTabHeaders, so a new tab has no header until this call.
        RefreshTabHeaders();
    }

    public ITabContent? SelectTab(Func<ITabContent, bool> match)
    {
        // The first matching tab in tab order wins. When nothing matches, the selection is left
        // unchanged and the method returns null.
        var item = TabItems.FirstOrDefault(t => t.Content is ITabContent c && match(c));
        if (item is null) return null;
        Tabs.SelectedItem = item;
        return (ITabContent)item.Content!;
    }

    public void AskAi(string text) => OpenAiChat(text);

    public void CloseTabs(Func<ITabContent, bool> match)
    {
        // ToList copies the matches first, because CloseTab removes items from the collection
        // being enumerated.
        foreach (var item in TabItems.Where(t => t.Content is ITabContent c && match(c)).ToList())
            CloseTab(item);
    }

    void CloseTab(TabItem item)
    {
        // The item leaves the tab strip before its content is disposed, and content is disposed
        // only when it implements IDisposable.
        Tabs.Items.Remove(item);
        (item.Content as IDisposable)?.Dispose();
        // Closing one of two same-titled tabs can make the other's suffix unnecessary, so all
        // headers are rebuilt.
        RefreshTabHeaders();
    }

    /// <summary>Headers carry a suffix (server, database) only where two tabs would read the same.</summary>
    void RefreshTabHeaders()
    {
        var items = TabItems.Where(t => t.Content is ITabContent).ToList();
        // suffixes[i] belongs to items[i]. An empty suffix means the header is already unique.
        var suffixes = TabSuffixes.For(items.Select(t => (ITabContent)t.Content!).ToList());
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var tab = (ITabContent)item.Content!;
            // Headers and close buttons are rebuilt on every call. The close click captures this
            // TabItem rather than an index, so it still closes the right tab after other tabs
            // move.
            var close = new Button { Content = new MaterialIcon { Kind = Material.Icons.MaterialIconKind.Close, Width = 12, Height = 12 }, Classes = { "icon" }, Padding = new Thickness(2) };
            close.Click += (_, _) => CloseTab(item);
            // Example: a tab headed orders with the suffix db1 reads "orders (db1)"; with an empty
            // suffix it reads just "orders".
            var text = suffixes[i].Length > 0 ? $"{tab.Header} ({suffixes[i]})" : tab.Header;
            // Without a brush of its own, the icon takes the tab text's colour.
            var icon = new MaterialIcon { Kind = tab.Icon, Width = 16, Height = 16 };
            if (tab.IconBrush is { } brush) icon.Foreground = brush;
            item.Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    icon,
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 },
                    close,
                },
            };
            ToolTip.SetTip(item, tab.TabToolTip);
        }
        EmptyWorkspace.IsVisible = items.Count == 0;
    }

    // ------------------------------------------------------------------
    //                              Explorer
    // ------------------------------------------------------------------

    /// <summary>The nodes selected in the explorer, in tree order.</summary>
    IReadOnlyList<ExplorerNode> SelectedNodes => ExplorerList.SelectedItems?.OfType<ExplorerNode>().ToList() ?? [];

    /// <summary>
    /// The tree's single SelectedItem. When several nodes are selected, SelectedNodes gives them
    /// all.
    /// </summary>
    ExplorerNode? SelectedNode => ExplorerList.SelectedItem as ExplorerNode;

    void ScheduleFilterResult()
    {
        // Restarting the timer applies the filter once the user pauses typing.
        _filterTimer.Stop();
        _filterTimer.Start();
    }

    /// <summary>
    /// Hides the nodes whose name does not match, keeping the path to every match visible. Only
    /// loaded nodes are searched: the filter loads nothing from the servers.
    /// </summary>
    void ApplyFilter()
    {
        // A null text counts as empty.
        _explorerFilter.SetFilter(FilterBox.Text ?? "");
        var matcher = _explorerFilter.Matcher;
        var matches = 0;
        foreach (var server in Explorer) Apply(server);
        // Matcher is null when the text sets no filter. Every node then stays visible and the
        // count is hidden.
        FilterResult.IsVisible = matcher is not null;
        // One match reads "1 match"; any other count, zero included, reads "N matches".
        FilterResult.Text = matches == 1 ? "1 match" : $"{matches} matches";

        bool Apply(ExplorerNode node)
        {
            // With no matcher, self is true for every node, so all nodes stay visible and nothing
            // is counted.
            var self = matcher is null || matcher(node.Name);
            if (self && matcher is not null) matches++;
            // Example: filtering by ord under a database db holding orders and users. orders
            // matches, so db stays visible as its path and users is hidden. If db itself matched,
            // users would show too.
            var anyChild = false;
            // Every child is visited even after one matches, because each visit also sets that
            // child's visibility and counts its matches.
            foreach (var child in node.Children)
                anyChild |= Apply(child);
            // A matching node shows with all its children; above a match, only the path to it.
            if (self && matcher is not null) foreach (var child in node.Children) ShowAll(child);
            // ShowAll has already run after the recursion, so it overrides the hidden state the
            // recursion gave to the descendants of a match.
            node.IsVisible = self || anyChild;
            return node.IsVisible;
        }

        static void ShowAll(ExplorerNode node)
        {
            node.IsVisible = true;
            foreach (var child in node.Children) ShowAll(child);
        }
    }

    void UpdateCommandStates()
    {
        var node = SelectedNode;
        // With no selection the status reads Ready; otherwise Describe gives the node's place in
        // the tree.
        StatusText.Text = node is null ? "Ready" : Describe(node);
        UpdateCommandButtons();
    }

    /// <summary>
    /// Example: the collection orders in database shop on server Local reads "Local / shop.orders".
    /// </summary>
    static string Describe(ExplorerNode node) => node switch
    {
        ServerNode s => s.Info.DisplayName,
        DatabaseNode d => $"{d.Server.Name} / {d.Name}",
        CollectionNode c => $"{c.Server.Name} / {c.DatabaseNode.Name}.{c.Name}",
        BucketNode b => $"{b.Server.Name} / {b.DatabaseNode.Name} · bucket {b.Name}",
        UsersGroupNode g => $"{g.Server.Name} / {g.DatabaseNode.Name} · users",
        UserNode u => $"{u.Server.Name} / {u.Group.DatabaseNode.Name} · user {u.Name}",
        _ => node.Name,
    };

    void UpdateAiContext()
    {
        RefreshTabHeaders();
        FollowAiContext();
    }

    void ShowLicense() => LicenseText.Text = AppLicense.StateText;

    void SaveOpenTabs()
    {
        // Only collection tabs are saved, each as its server id, database and collection. The
        // null-forgiving Server requires every open CollectionView to have a server.
        _repository.Settings.OpenTabs = OpenTabs.OfType<CollectionView>()
            .Select(v => new SavedTab("collection", v.Server!.Info.Id, v.DatabaseName, v.CollectionName))
            .ToList();
        _repository.Save();
    }
}
