using Avalonia.Controls;

namespace BririFen.ViewModels;

/// <summary>What tabs and dialogs may ask of the main window.</summary>
public interface IShell
{
    Window Window { get; }
    ITabContent? ActiveTab { get; }
    void OpenTab(ITabContent tab);
    /// <summary>Selects the first open tab that matches and returns it, or null.</summary>
    ITabContent? SelectTab(Func<ITabContent, bool> match);
    void CloseTabs(Func<ITabContent, bool> match);
    /// <summary>Opens the AI assistant with the text as the question.</summary>
    void AskAi(string text);
}
