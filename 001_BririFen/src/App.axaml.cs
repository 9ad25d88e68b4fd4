using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BririFen.Services;
using BririFen.Views;

namespace BririFen;

/// <summary>The application: themes and styles from App.axaml, then the main window.</summary>
public partial class App : Application
{
    public new static App? Current => Application.Current as App;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Encrypted settings need the password before the main window can read them.
            if (PasswordService.AskedAtStart(ConnectionRepository.DefaultPath)) _ = OpenAfterPasswordAsync(desktop);
            else desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>A wrong password is asked again (the prompt stays open); cancel ends the program.</summary>
    static async Task OpenAfterPasswordAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var path = ConnectionRepository.DefaultPath;
        // Closing the prompt must not end the program before the main window opens.
        var mode = desktop.ShutdownMode;
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (!await PasswordWindow.AskAtStartAsync(password => Task.Run(() => PasswordService.Unlock(path, password))))
        {
            desktop.Shutdown();
            return;
        }
        desktop.MainWindow = new MainWindow();
        desktop.MainWindow.Show();
        desktop.ShutdownMode = mode;
    }
}
