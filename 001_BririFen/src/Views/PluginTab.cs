using Avalonia.Controls;
using Avalonia.Media;
using BririFen.ViewModels;
using Material.Icons;

namespace BririFen.Views;

/// <summary>A workspace tab holding a plugin's own control, with the header and icon the plugin gave.</summary>
public sealed class PluginTab : UserControl, ITabContent
{
    public PluginTab(Control content, string header, MaterialIconKind icon, string? toolTip)
    {
        Content = content;
        Header = header;
        Icon = icon;
        TabToolTip = toolTip ?? header;
    }

    public string Header { get; }
    public MaterialIconKind Icon { get; }
    public IBrush? IconBrush => null;
    public string TabToolTip { get; }
    public ServerNode? Server => null;
    public string? DatabaseName => null;
    public string? CollectionName => null;
}
