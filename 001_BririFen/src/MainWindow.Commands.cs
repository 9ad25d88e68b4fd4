using Avalonia.Controls;
using BririFen.ViewModels;
using BririFen.Views;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen;

/// <summary>
/// The explorer's commands on the server: in the ribbon (or classic menu) and in the explorer's
/// context menu, each enabled from the explorer's selection.
/// </summary>
public partial class MainWindow
{
    void AddExplorerCommands()
    {
        Command[] commands =
        [
            new("Refresh", MaterialIconKind.Refresh, () => OnExplorer(RefreshSelectedAsync), null),
            new("Create database", MaterialIconKind.DatabasePlus,
                () => OnExplorer(() => ExplorerActions.CreateDatabaseAsync(this, (ServerNode)SingleNode!)),
                () => SingleNode is ServerNode),
            new("Create collection", MaterialIconKind.TablePlus,
                () => OnExplorer(() => ExplorerActions.CreateCollectionAsync(this, (DatabaseNode)SingleNode!)),
                () => SingleNode is DatabaseNode),
            // The server renames no views.
            new("Rename collection", MaterialIconKind.RenameOutline,
                () => OnExplorer(() => ExplorerActions.RenameCollectionAsync(this, (CollectionNode)SingleNode!)),
                () => SingleNode is CollectionNode { IsView: false }),
            new("Drop", MaterialIconKind.DeleteForever,
                () => OnExplorer(DropSelectedAsync),
                () => ExplorerActions.Droppable(SelectedNodes).Count > 0),
            new("Delete all documents", MaterialIconKind.DeleteSweep,
                () => OnExplorer(() => ExplorerActions.DeleteAllDocumentsAsync(this, (CollectionNode)SingleNode!)),
                () => SingleNode is CollectionNode { IsView: false }),
            new("Users", MaterialIconKind.AccountMultiple, OpenUsersAsync,
                () => SingleNode is UsersGroupNode or UserNode),
        ];
        AddCommandGroup("Explorer", commands);

        var menu = new ContextMenu();
        foreach (var command in commands)
            menu.Items.Add(new MenuItem { Header = command.Label, Icon = new MaterialIcon { Kind = command.Icon }, Tag = command });
        foreach (var item in menu.Items.OfType<MenuItem>())
            item.Click += (_, _) => _ = RunCommandAsync((Command)item.Tag!);
        menu.Opening += (_, _) =>
        {
            // A right click on a row outside the selection acts on that row; off the rows, on
            // nothing (Refresh then refreshes every server).
            if (_pointerNode is null) ExplorerList.SelectedItems?.Clear();
            else if (!SelectedNodes.Contains(_pointerNode)) ExplorerList.SelectedItem = _pointerNode;
            foreach (var item in menu.Items.OfType<MenuItem>())
                item.IsVisible = ((Command)item.Tag!).CanRun?.Invoke() ?? true;
        };
        ExplorerList.ContextMenu = menu;
    }

    /// <summary>The selected node when exactly one is selected.</summary>
    ExplorerNode? SingleNode => SelectedNodes.Count == 1 ? SelectedNode : null;

    /// <summary>Commands change the loaded tree, so the explorer filter is applied again afterwards.</summary>
    async Task OnExplorer(Func<Task> action)
    {
        try
        {
            await action();
        }
        finally
        {
            ScheduleFilterResult();
        }
    }

    /// <summary>Drops the selection; what the refreshed explorer no longer holds leaves the selection.</summary>
    async Task DropSelectedAsync()
    {
        var selection = SelectedNodes;
        await ExplorerActions.DropAsync(this, selection);
        foreach (var node in selection.Where(n => !Explorer.Any(s => Holds(s, n))))
            ExplorerList.SelectedItems?.Remove(node);

        static bool Holds(ExplorerNode parent, ExplorerNode node) => parent == node || parent.Children.Any(c => Holds(c, node));
    }

    /// <summary>The selected nodes, or every server with nothing selected; a leaf refreshes its parent.</summary>
    Task RefreshSelectedAsync()
    {
        var nodes = SelectedNodes.Count == 0 ? Explorer.ToList() : SelectedNodes.Select(n => n switch
        {
            CollectionNode c => c.DatabaseNode,
            BucketNode b => b.DatabaseNode,
            UserNode u => u.Group,
            _ => n,
        }).Distinct().ToList();
        return Task.WhenAll(nodes.Select(n => n.RefreshAsync()));
    }

    Task OpenUsersAsync()
    {
        switch (SingleNode)
        {
            case UsersGroupNode group: ExplorerActions.OpenUsers(this, group); break;
            case UserNode user: ExplorerActions.OpenUsers(this, user.Group, user.Name); break;
        }
        return Task.CompletedTask;
    }
}
