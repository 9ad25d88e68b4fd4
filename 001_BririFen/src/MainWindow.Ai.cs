using BririFen.Services.Ai;
using BririFen.ViewModels;
using BririFen.Views;

namespace BririFen;

/// <summary>The AI assistant: the chat of a collection tab, or a chat tab of its own, on the saved AI settings.</summary>
public partial class MainWindow
{
    /// <summary>The AI settings the chats use.</summary>
    internal AiSettings ChatSettings => AiSettings();

    /// <summary>
    /// Opens the chat of the active collection tab, or else the chat tab (opened when there is
    /// none) on what the active tab shows, and sends the question.
    /// </summary>
    void OpenAiChat(string text)
    {
        if (ActiveTab is CollectionView view)
        {
            view.AiToggle.IsChecked = true;
            _ = view.AiPanel.AskAsync(text);
            return;
        }
        var scope = ScopeOf(ActiveTab);
        var tab = SelectTab(t => t is AiChatTab) as AiChatTab;
        if (tab is null) OpenTab(tab = new AiChatTab());
        if (scope is not null) tab.Panel.Scope = scope;
        _ = tab.Panel.AskAsync(text);
    }

    /// <summary>The chat tab talks about the last other tab that shows a server; a collection's chat shows its own.</summary>
    void FollowAiContext()
    {
        if (ActiveTab is CollectionView view) view.AiPanel.ShowScope();
        if (ScopeOf(ActiveTab) is not { } scope) return;
        foreach (var chat in OpenTabs.OfType<AiChatTab>()) chat.Panel.Scope = scope;
    }

    static AiScope? ScopeOf(ITabContent? tab) => tab switch
    {
        CollectionView view => view.Scope,
        { Server: { } server } => new AiScope(server.Name, server.Client, tab.DatabaseName, tab.CollectionName, $"the user is looking at the \"{tab.Header}\" tab"),
        _ => null,
    };
}
