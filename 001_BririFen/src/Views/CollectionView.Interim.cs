using Avalonia.Controls;
using BririFen.ViewModels;

namespace BririFen.Views;

// INTERIM, branch explorer only: lets ExplorerActions compile until the collection tab's
// CollectionView is on main. Delete this file when merging main brings CollectionView.
public partial class CollectionView : UserControl
{
    public ServerNode? Server => null;
    public string? DatabaseName => null;
    public string? CollectionName => null;
    public Task ReloadAsync() => Task.CompletedTask;
}
