using Material.Icons;

namespace BririFen.Views.Controls;

/// <summary>
/// One entry of a context menu built for an item: header, icon and what it does.
/// SingleSelection marks an action that makes sense for one item only.
/// </summary>
public sealed record MenuAction(string Header, MaterialIconKind Icon, Func<Task> Run, bool SingleSelection)
{
    /// <summary>An action that finishes at once.</summary>
    public static MenuAction Sync(string header, MaterialIconKind icon, Action action, bool singleSelection = false) =>
        new(header, icon, () => { action(); return Task.CompletedTask; }, singleSelection);
}
