using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace BririFen.Views;

/// <summary>
/// A small modal prompt: a line of text, a typed confirmation, or a password. Each Ask method
/// returns null (or false) when the user cancels.
/// </summary>
public sealed class InputWindow : Window
{
    readonly TextBox _input = new() { MinWidth = 360 };
    readonly CheckBox _remember = new() { Content = "Remember the password", IsVisible = false };
    readonly Button _ok = new() { Classes = { "dialog", "accent" }, IsDefault = true };
    bool _confirmed;

    InputWindow(string title, string prompt, string? initial, string ok, string cancel)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MaxWidth = 640;
        _input.Text = initial ?? "";
        _ok.Content = ok;
        _ok.Click += (_, _) => { _confirmed = true; Close(); };
        var cancelButton = new Button { Content = cancel, Classes = { "dialog" }, IsCancel = true };
        cancelButton.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = prompt, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                _input,
                _remember,
                new StackPanel { Classes = { "buttons" }, Margin = new Thickness(0, 6, 0, 0), Children = { _ok, cancelButton } },
            },
        };
        Opened += (_, _) => { _input.Focus(); _input.SelectAll(); };
    }

    /// <summary>The text entered, or null on cancel.</summary>
    public static async Task<string?> AskAsync(Window owner, string title, string prompt, string? initial = null)
    {
        var window = new InputWindow(title, prompt, initial, "OK", "Cancel");
        await window.ShowDialogAsync(owner);
        // An empty answer counts as no answer: nothing can be named with it.
        return window._confirmed && !string.IsNullOrWhiteSpace(window._input.Text) ? window._input.Text.Trim() : null;
    }

    /// <summary>True only when the user typed exactly the expected text and confirmed.</summary>
    public static async Task<bool> ConfirmByTypingAsync(Window owner, string title, string prompt, string expected, string action)
    {
        var window = new InputWindow(title, prompt, null, action, "Cancel");
        window._ok.IsEnabled = false;
        window._input.TextChanged += (_, _) => window._ok.IsEnabled = window._input.Text == expected;
        await window.ShowDialogAsync(owner);
        return window._confirmed && window._input.Text == expected;
    }

    /// <summary>The password and whether to remember it, or null on cancel.</summary>
    public static async Task<(string Password, bool Remember)?> AskPasswordAsync(Window owner, string title, string prompt,
        string? initial, string ok, string cancel)
    {
        var window = new InputWindow(title, prompt, initial, ok, cancel);
        window._input.PasswordChar = '•';
        window._input.Classes.Add("revealPasswordButton");
        window._remember.IsVisible = true;
        await window.ShowDialogAsync(owner);
        return window._confirmed ? (window._input.Text ?? "", window._remember.IsChecked == true) : null;
    }
}
