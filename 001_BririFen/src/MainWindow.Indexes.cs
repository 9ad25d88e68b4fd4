using BririFen.ViewModels;
using BririFen.Views;
using Material.Icons;

namespace BririFen;

/// <summary>The index commands of a collection selected in the explorer (not of a view: a view has no indexes).</summary>
public partial class MainWindow
{
    void AddIndexCommands()
    {
        AddCommandGroup("Indexes",
            new Command("Indexes", MaterialIconKind.TableKey, () =>
            {
                if (SelectedNode is CollectionNode { IsView: false } collection) IndexesTab(collection);
                return Task.CompletedTask;
            }, () => SelectedNode is CollectionNode { IsView: false }),
            new Command("New index…", MaterialIconKind.Plus, async () =>
            {
                if (SelectedNode is CollectionNode { IsView: false } collection) await IndexesTab(collection).NewIndexAsync();
            }, () => SelectedNode is CollectionNode { IsView: false }));
    }

    /// <summary>The collection's open indexes tab, selected, or a new one.</summary>
    IndexesView IndexesTab(CollectionNode collection)
    {
        if (SelectTab(t => t is IndexesView v && v.Node == collection) is IndexesView open) return open;
        var view = new IndexesView(collection);
        OpenTab(view);
        return view;
    }
}
