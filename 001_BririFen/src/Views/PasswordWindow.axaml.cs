using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;
using System.Threading.Tasks;

namespace BririFen.Views;

/// <summary>What the password window is asking for.</summary>
public enum PasswordMode
{
    /// <summary>A first-time local master password, entered twice.</summary>
    Create,
    /// <summary>The current team password, after the saved one no longer matches the shared connection store.</summary>
    Enter,
    /// <summary>The password once more, before its key is handed to the system key store.</summary>
    Confirm,
    /// <summary>The local password at start, before the encrypted settings are read.</summary>
    Unlock
}

/// <summary>The start-up password prompt, styled like the rest of the app.</summary>
public partial class PasswordWindow : Window
{
    private readonly PasswordMode _mode;
    private readonly Func<string, Task>? _verify;

    /// <summary>The entered password. Valid when <see cref="Confirmed"/> is true.</summary>
    public string Password { get; private set; } = "";

    public PasswordWindow() : this(PasswordMode.Create, null) { }

    private PasswordWindow(PasswordMode mode, Func<string, Task>? verify)
    {
        InitializeComponent();
        _mode = mode;
        _verify = verify;
        ConfirmPanel.IsVisible = mode == PasswordMode.Create;
        (HeadingText.Text, InfoText.Text) = mode switch
        {
            PasswordMode.Create => ("Set a password",
                "The password will encrypt your local settings and saved connections. It is never stored. You will enter it on every start."),
            PasswordMode.Confirm => ("Confirm your password",
                "Enter your password once more. BsonJet will then open without it. The key is kept by "
                + Services.SystemKeyStore.AccountName + ", so anyone signed in as you can open your connections."),
            PasswordMode.Unlock => ("Enter your password",
                "Your local settings and saved connections are encrypted. Enter your password to open them."),
            _ => ("Team password", "The saved team password does not match the shared connection store. A colleague "
                + "has probably changed it. Enter the current team password; it will be saved to your settings.")
        };
        Opened += (_, _) => PasswordBox.Focus();
    }

    /// <summary>True when the user submitted and the password validated.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// Returns after the dialog closes. Callers read Confirmed before using Password.
    /// </summary>
    public static async Task<PasswordWindow> AskAsync(Window owner, PasswordMode mode,
        Func<string, Task>? verify = null)
    {
        var window = new PasswordWindow(mode, verify);
        await UiHelpers.ShowDialogAsync(window, owner);
        return window;
    }

    /// <summary>
    /// Asks for the local password before any other window is open; true when it opened the
    /// settings, false when the user cancelled.
    /// </summary>
    public static Task<bool> AskAtStartAsync(Func<string, Task> verify)
    {
        var window = new PasswordWindow(PasswordMode.Unlock, verify) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        var done = new TaskCompletionSource<bool>();
        window.Closed += (_, _) => done.TrySetResult(window.Confirmed);
        window.Show();
        return done.Task;
    }

    private async void Ok_Click(object? sender, RoutedEventArgs e)
    {
        string password = PasswordBox.Text ?? "";
        if (password.Length == 0)
        {
            ErrorText.Text = "Enter a password.";
            return;
        }
        // The length and match rules apply only to Create, so a three-letter password in Enter or
        // Confirm mode goes straight to the check.
        if (_mode == PasswordMode.Create)
        {
            if (password.Length < 8) { ErrorText.Text = "The password must have at least 8 characters."; return; }
            if (password != ConfirmBox.Text) { ErrorText.Text = "The passwords do not match."; return; }
        }
        if (_verify != null)
        {
            // Disabling OK while the check awaits stops a second click or Enter press from
            // starting another check. The finally block re-enables it on every path.
            OkButton.IsEnabled = false;
            ErrorText.Text = "";
            StatusText.IsVisible = true;
            // A wrong password keeps the dialog open with the text selected for retyping. Any
            // other failure shows its message and also keeps the dialog open.
            try { await _verify(password); }
            catch (Services.WrongPasswordException)
            {
                ErrorText.Text = "Wrong password.";
                PasswordBox.SelectAll();
                PasswordBox.Focus();
                return;
            }
            catch (Exception ex) { ErrorText.Text = ex.Message; return; }
            finally { StatusText.IsVisible = false; OkButton.IsEnabled = true; }
        }
        // Password and Confirmed are set only after every check passes, so a cancelled or closed
        // window leaves Confirmed false and Password empty.
        Password = password;
        Confirmed = true;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
}
