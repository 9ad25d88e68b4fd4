/*
 * Shows GridFS statistics for one bucket through a BucketStatsViewModel built from the bucket
 * node. The constructor adds a menu action to the largest-files chart that opens a files tab for
 * the chosen file. It loads the statistics once, on the first Loaded event. Button handlers open
 * the bucket's files tab or start and stop the orphan check, and disposing the tab also stops that
 * check.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;
using BririFen.Views.Controls;

namespace BririFen.Views;

/// <summary>
/// Statistics tab for one GridFS bucket: summary cards, what it takes on disk, the largest
/// files, breakdowns by type and upload month, and a check for orphaned chunks.
/// </summary>
public partial class BucketStatsView : UserControl, ITabContent, IDisposable
{
    private readonly BucketStatsViewModel _vm;
    private readonly IShell _shell;

    /// <summary>
    /// Leaves _vm and _shell unset, so the tab properties and click handlers need the two-argument
    /// constructor.
    /// </summary>
    public BucketStatsView()
    {
        InitializeComponent();
    }

    public BucketStatsView(BucketNode node, IShell shell) : this()
    {
        _shell = shell;
        DataContext = _vm = new BucketStatsViewModel(node);
        TitleText.Text = $"GridFS statistics: {node.DatabaseNode.Name}.{node.Name}";

        LargestChart.ItemActions = item =>
        {
            var fileName = _vm.FileNameOf(item);
            // Items whose file name cannot be resolved get an empty action list, so no menu entry.
            return fileName is null ? [] :
            [
                MenuAction.Sync("Show in files", MaterialIconKind.File, () =>
                        _shell.OpenTab(new BucketView(_vm.Node, _shell, fileName)), singleSelection: true)
            ];
        };

        Loaded += OnFirstLoaded;
    }

    public string Header => $"{_vm.Node.Name} · statistics";
    public MaterialIconKind Icon => MaterialIconKind.Fan;
    public IBrush IconBrush => Palette.Bucket;
    public string TabToolTip => $"{_vm.Node.Server.Name} / {DatabaseName} · bucket {CollectionName} · statistics";
    public ServerNode Server => _vm.Node.Server;
    public string DatabaseName => _vm.Node.DatabaseNode.Name;
    public string CollectionName => _vm.Node.Name;

    public void Dispose() => _vm.StopOrphans();

    private void OnFirstLoaded(object? sender, RoutedEventArgs e)
    {
        // Unsubscribing before loading means later Loaded events, such as after the view is
        // reattached, do not reload the statistics.
        Loaded -= OnFirstLoaded;
        _vm.LoadCommand.Execute(null);
    }

    private void OpenFiles_Click(object? sender, RoutedEventArgs e)
        => _shell.OpenTab(new BucketView(_vm.Node, _shell));

    private async void CheckOrphans_Click(object? sender, RoutedEventArgs e)
        => await _vm.CheckOrphansAsync();

    private void StopOrphans_Click(object? sender, RoutedEventArgs e)
        => _vm.StopOrphans();
}
