using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;
using BririFen.Views;
using Material.Icons;

namespace BririFen;

/// <summary>
/// Compare a collection or a database of the explorer with another one: the form in a tab, and
/// each comparison it starts in a job tab of its own.
/// </summary>
public partial class MainWindow
{
    void AddCompareCommands()
    {
        AddCommandGroup("Compare",
            new Command("Compare…", MaterialIconKind.CompareHorizontal, () =>
            {
                var view = new CompareView(SingleNode!, _repository.Connections);
                view.Started += (_, request) => StartCompare(request);
                OpenTab(view);
                return Task.CompletedTask;
            }, () => SingleNode is CollectionNode or DatabaseNode));
    }

    async void StartCompare(CompareRequest request)
    {
        var job = new CompareJobViewModel(request);
        OpenTab(new JobView(job, new CompareResultsView(job, this)));
        await job.RunAsync();
    }
}
