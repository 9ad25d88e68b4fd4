using Avalonia.Controls;
using Avalonia.Media;
using BririFen.ViewModels;
using BririFen.Views.Controls;
using Material.Icons;

namespace BririFen.Views;

/// <summary>A tab holding only the AI chat: where "Ask AI" goes from a tab with no chat of its own (a dashboard).</summary>
public sealed class AiChatTab : UserControl, ITabContent
{
    public AiChatTab()
    {
        Panel = new AiChatPanel { IsVisible = true, Margin = new Avalonia.Thickness(8) };
        Content = Panel;
    }

    public AiChatPanel Panel { get; }

    public string Header => "AI assistant";
    public MaterialIconKind Icon => MaterialIconKind.Creation;
    public IBrush? IconBrush => null;
    public string TabToolTip => Panel.Scope?.Describe() ?? Header;
    public ServerNode? Server => null;
    public string? DatabaseName => null;
    public string? CollectionName => null;
}
