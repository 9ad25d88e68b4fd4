/*
 * Adds a GridFS menu group with one command, which opens a statistics tab for the bucket selected
 * in the explorer; the command is enabled only while a bucket node is selected.
 */
using BririFen.ViewModels;
using BririFen.Views;
using Material.Icons;

namespace BririFen;

/// <summary>The commands of a GridFS bucket selected in the explorer.</summary>
public partial class MainWindow
{
    void AddBucketCommands()
    {
        AddCommandGroup("GridFS",
            new Command("Bucket statistics", MaterialIconKind.ChartBar, () =>
            {
                if (SelectedNode is BucketNode bucket) OpenTab(new BucketStatsView(bucket, this));
                return Task.CompletedTask;
            }, () => SelectedNode is BucketNode));
    }
}
