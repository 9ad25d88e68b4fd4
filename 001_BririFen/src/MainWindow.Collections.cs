using Avalonia.Controls;
using Avalonia.Input;
using BririFen.ViewModels;
using BririFen.Views;

namespace BririFen;

/// <summary>The main window's collection tabs: opened from the explorer, reopened at start.</summary>
public partial class MainWindow
{
    void JoinCollectionTabs()
    {
        ExplorerList.DoubleTapped += ExplorerList_DoubleTapped;
        // The explorer's servers are added after this runs; the tabs reopen once the window shows.
        Opened += (_, _) => RestoreOpenTabs();
    }

    void ExplorerList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (UiHelpers.FindAncestor<TreeViewItem>(e.Source)?.DataContext is CollectionNode node) OpenCollection(node);
    }

    /// <summary>Selects the collection's tab if one is open, or opens one.</summary>
    void OpenCollection(CollectionNode node)
    {
        if (SelectTab(t => t is CollectionView && t.Server == node.Server
                && t.DatabaseName == node.DatabaseNode.Name && t.CollectionName == node.Name) is null)
            OpenTab(new CollectionView(node, this));
    }

    /// <summary>Reopens the collection tabs saved at the last close; a tab whose connection is gone is skipped.</summary>
    void RestoreOpenTabs()
    {
        if (_repository.Settings.Preferences.SkipSessionRestore) return;
        foreach (var tab in _repository.Settings.OpenTabs)
        {
            if (tab is not { Kind: "collection", Database: { } database, Collection: { } collection }) continue;
            var server = Explorer.OfType<ServerNode>().FirstOrDefault(s => s.Info.Id == tab.ConnectionId);
            if (server is null) continue;
            // The saved tab does not say whether it was a view; the node serves a view's documents alike.
            OpenCollection(new CollectionNode(new DatabaseNode(server, database), collection, isView: false));
        }
    }
}
