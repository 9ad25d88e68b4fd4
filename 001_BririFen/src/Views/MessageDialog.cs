/*
 * Builds a small modal window in code with an icon, a wrapping selectable message and one or two
 * buttons. It offers three static entry points: a confirmation, an information notice and an error
 * notice. The private constructor lays the window out. ConfirmAsync awaits the modal and then
 * reads the flag that only the confirming button sets, so Cancel, Escape or closing the window all
 * give false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BririFen.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen.Views;

/// <summary>A modal message: a question with a confirming button, or information, or an error.</summary>
public sealed class MessageDialog : Window
{
    /// <summary>
    /// Stays false unless the confirming button is clicked; ConfirmAsync reads it only after the
    /// dialog has closed.
    /// </summary>
    bool _confirmed;

    MessageDialog(string message, string title, MaterialIconKind icon, IBrush iconBrush, string ok, string? cancel)
    {
        Title = title;
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        MaxWidth = 640;
        // IsDefault makes Enter press this button, so Enter confirms.
        var okButton = new Button { Content = ok, Classes = { "dialog", "accent" }, IsDefault = true };
        okButton.Click += (_, _) => { _confirmed = true; Close(); };
        var buttons = new StackPanel { Classes = { "buttons" }, Children = { okButton } };
        // Only ConfirmAsync passes a cancel label; the notices get a single OK button.
        if (cancel is not null)
        {
            // IsCancel binds Escape to this button, which closes without setting the flag.
            var cancelButton = new Button { Content = cancel, Classes = { "dialog" }, IsCancel = true };
            cancelButton.Click += (_, _) => Close();
            buttons.Children.Add(cancelButton);
        }
        Content = new DockPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new MaterialIcon { Kind = icon, Foreground = iconBrush, Width = 32, Height = 32, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 16, 0), [DockPanel.DockProperty] = Dock.Left },
                new StackPanel
                {
                    Spacing = 16,
                    Children =
                    {
                        new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                        buttons,
                    },
                },
            },
        };
    }

    /// <summary>True when the user chose the confirming button; a destructive one shows the question in the error colour.</summary>
    public static async Task<bool> ConfirmAsync(Window owner, string message, string title, string yes, string no = "Cancel", bool destructive = false)
    {
        var dialog = destructive
            ? new MessageDialog(message, title, MaterialIconKind.AlertOutline, Palette.Error, yes, no)
            : new MessageDialog(message, title, MaterialIconKind.HelpCircleOutline, Palette.Warning, yes, no);
        await dialog.ShowDialogAsync(owner);
        return dialog._confirmed;
    }

    public static Task ShowInfoAsync(Window owner, string message, string title) =>
        new MessageDialog(message, title, MaterialIconKind.InformationOutline, Palette.Server, "OK", null).ShowDialogAsync(owner);

    public static Task ShowErrorAsync(Window owner, string message, string title) =>
        new MessageDialog(message, title, MaterialIconKind.AlertCircleOutline, Palette.Error, "OK", null).ShowDialogAsync(owner);
}
