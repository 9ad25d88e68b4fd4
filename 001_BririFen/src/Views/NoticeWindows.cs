/*
 * Builds notice windows entirely in code. An abstract base lays out an icon, a wrapping message,
 * optional folded details and a single closing button. The three sealed kinds (error, success,
 * restart) only fix its title, icon, colour and button label. RestartWindow adds a blocking show
 * that pumps the UI loop until the window closes. PasswordDialog is a separate window that takes a
 * new password twice and closes with a bool result for its caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BririFen.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen.Views;

/// <summary>A small window with an icon, a message, optional details and one button.</summary>
public abstract class NoticeWindow : Window
{
    protected NoticeWindow(string title, string message, string? details, MaterialIconKind icon, IBrush iconBrush, string button)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        // Centred on the screen, not on an owner, so placement does not depend on the notice being
        // shown as another window's dialog.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        MaxWidth = 640;
        // Both IsDefault and IsCancel, so Enter and Escape both close the notice through this one
        // button.
        var ok = new Button { Content = button, Classes = { "dialog", "accent" }, IsDefault = true, IsCancel = true };
        ok.Click += (_, _) => Close();
        var text = new StackPanel { Spacing = 12, Children = { new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap } } };
        // Details appear only when given, inside an Expander that starts collapsed, with a scroll
        // viewer that caps them at 240 pixels high.
        if (details is not null)
            text.Children.Add(new Expander
            {
                Header = "Details",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new ScrollViewer { MaxHeight = 240, Content = new SelectableTextBlock { Text = details, Classes = { "mono" }, TextWrapping = TextWrapping.Wrap } },
            });
        text.Children.Add(new StackPanel { Classes = { "buttons" }, Children = { ok } });
        Content = new DockPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new MaterialIcon { Kind = icon, Foreground = iconBrush, Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 16, 0), [DockPanel.DockProperty] = Dock.Left },
                text,
            },
        };
    }
}

/// <summary>An error with its details (the exception) folded away.</summary>
public sealed class ErrorWindow(string message, string? details = null)
    : NoticeWindow("Error", message, details, MaterialIconKind.AlertCircleOutline, Palette.Error, "OK");

public sealed class SuccessWindow(string message)
    : NoticeWindow("Done", message, null, MaterialIconKind.CheckCircleOutline, Palette.Success, "OK");

/// <summary>Says that the program restarts; <see cref="ShowAndWait"/> shows it and waits until it is read.</summary>
public sealed class RestartWindow(string message)
    : NoticeWindow("Restart", message, null, MaterialIconKind.Restart, Palette.Server, "Restart")
{
    /// <summary>
    /// Shows the notice over the active window and returns once the user closed it, so that what
    /// the caller does next (the restart) comes after it was read.
    /// </summary>
    public void ShowAndWait()
    {
        // The owner is the first active window of a desktop lifetime; with no such lifetime or no
        // active window it is null, and the notice shows as a plain window.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault(w => w.IsActive);
        using var closed = new CancellationTokenSource();
        // Closing the window cancels the token, which ends the nested loop below; the using
        // disposes the source only after that loop has returned.
        Closed += (_, _) => closed.Cancel();
        if (owner is not null) ShowDialog(owner);
        else Show();
        // Runs a nested dispatcher loop until the token is cancelled, so this method returns only
        // after the window has closed while input and rendering go on.
        Dispatcher.UIThread.MainLoop(closed.Token);
    }
}

/// <summary>Asks for a new password twice, under an optional explanation; closes with true when both match.</summary>
public sealed class PasswordDialog : Window
{
    /// <summary>
    /// Its text is what Password returns once the dialog has closed with true.
    /// </summary>
    readonly TextBox _password = new() { PasswordChar = '•', Classes = { "revealPasswordButton" }, MinWidth = 320 };
    readonly TextBox _confirm = new() { PasswordChar = '•', Classes = { "revealPasswordButton" } };

    public PasswordDialog(string title, string? prompt = null)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var error = new TextBlock { Classes = { "error" } };
        var ok = new Button { Content = "OK", Classes = { "dialog", "accent" }, IsDefault = true };
        ok.Click += (_, _) =>
        {
            // A mismatch keeps the dialog open and shows the message; a match closes with true as
            // the dialog result. Two empty boxes match, so an empty password gets through here.
            if (_password.Text != _confirm.Text) error.Text = "The passwords do not match.";
            else Close(true);
        };
        var cancel = new Button { Content = "Cancel", Classes = { "dialog" }, IsCancel = true };
        // Cancel, or Escape through IsCancel, closes with false.
        cancel.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 4,
            MaxWidth = 460,
            Children =
            {
                new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), IsVisible = prompt is not null },
                new TextBlock { Text = "Password", Classes = { "field" } },
                _password,
                new TextBlock { Text = "Confirm password", Classes = { "field" }, Margin = new Thickness(0, 8, 0, 4) },
                _confirm,
                error,
                new StackPanel { Classes = { "buttons" }, Margin = new Thickness(0, 10, 0, 0), Children = { ok, cancel } },
            },
        };
        // Focus is set once the window has opened, so typing starts in the first box.
        Opened += (_, _) => _password.Focus();
    }

    /// <summary>
    /// Empty when the box holds null.
    /// </summary>
    public string Password => _password.Text ?? "";
}
