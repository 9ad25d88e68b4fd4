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
                view.Started += (_, request) =>
                {
                    var job = new CompareJobViewModel(request);
                    JobView.Start(this, job).Extra = new CompareResultsView(job, this);
                };
                OpenTab(view);
                return Task.CompletedTask;
            }, () => SingleNode is CollectionNode or DatabaseNode));
    }
}
