using Avalonia.Media;
using Material.Icons;

namespace BririFen.ViewModels;

/// <summary>The content of one workspace tab; the tab header is made from these.</summary>
public interface ITabContent
{
    string Header { get; }
    MaterialIconKind Icon { get; }
    IBrush? IconBrush { get; }
    string TabToolTip { get; }
    ServerNode? Server { get; }
    string? DatabaseName { get; }
    string? CollectionName { get; }
}
