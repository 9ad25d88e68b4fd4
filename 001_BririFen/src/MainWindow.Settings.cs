using Avalonia.Threading;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using Material.Icons;

namespace BririFen;

/// <summary>
/// The settings: their window, the appearance applied at once, the password that protects the
/// local settings, and the shared store's connections in the explorer.
/// </summary>
public partial class MainWindow
{
    void AddSettingsCommands()
    {
        AddCommandGroup("Settings",
            new Command("Settings", MaterialIconKind.Cog, OpenSettingsAsync, null));
        // The theme and the font size saved last time; the menu style and status check follow in the constructor.
        ThemeHelper.Apply(_repository.Settings.Preferences.Theme);
        InterfaceFont.Apply(_repository.Settings.Preferences.FontSize);
        if (_repository.Settings.Shared.Enabled) Task.Run(ReloadSharedConnections);
    }

    async Task OpenSettingsAsync()
    {
        await new SettingsWindow(_repository.Settings.Ai, AppPaths.DataDirectory).ShowDialogAsync(this);
        ApplyAppearance();
    }

    /// <summary>Shows the saved appearance at once: theme, font size, menu style and server status.</summary>
    void ApplyAppearance()
    {
        var preferences = _repository.Settings.Preferences;
        ThemeHelper.Apply(preferences.Theme);
        InterfaceFont.Apply(preferences.FontSize);
        ApplyMenuStyle();
        CheckServerStatus();
    }

    /// <summary>
    /// Brings the protection of the local settings in line with the security page before they are
    /// saved: protection switched on without a password asks for a new one (Create); opening
    /// without the password asks for it once more (Confirm) before its key goes to the system key
    /// store. A cancelled dialog leaves the protection as it was. True when the key store must
    /// change with the save (or force).
    /// </summary>
    public async Task<bool> SaveConnectionStringsAsync(bool force)
    {
        if (PasswordService.AnyConfigured && PasswordService.CurrentDigest is null)
        {
            var created = await PasswordWindow.AskAsync(this, PasswordMode.Create);
            if (created.Confirmed) PasswordService.CurrentDigest = PasswordHasher.Digest256(created.Password);
            else PasswordService.AnyConfigured = false;
        }
        else if (!PasswordService.AnyConfigured && PasswordService.CurrentDigest is { } digest && SystemKeyStore.Load(_repository.FilePath) != digest)
        {
            var confirmed = await PasswordWindow.AskAsync(this, PasswordMode.Confirm, password =>
                PasswordHasher.Digest256(password) == digest ? Task.CompletedTask : throw new WrongPasswordException());
            if (!confirmed.Confirmed) PasswordService.AnyConfigured = true;
        }
        var kept = SystemKeyStore.Load(_repository.FilePath);
        var wanted = PasswordService.AnyConfigured ? null : PasswordService.CurrentDigest;
        return force || kept != wanted;
    }

    /// <summary>
    /// Writes the local settings (their saved connections) with the key the protection now calls
    /// for and, when it changed, hands the key to the system key store or takes it back.
    /// Runs off the UI thread.
    /// </summary>
    public void SaveConnectionStrings(bool protectionChanged)
    {
        Dispatcher.UIThread.Invoke(_repository.Save);
        if (!protectionChanged) return;
        if (!PasswordService.AnyConfigured && PasswordService.CurrentDigest is { } digest) SystemKeyStore.Save(_repository.FilePath, digest);
        else SystemKeyStore.Clear(_repository.FilePath);
    }

    /// <summary>
    /// Shows the shared store's connections in the explorer after the local ones, marked shared.
    /// Runs off the UI thread: it reads the store, and when the saved team password no longer
    /// opens it, asks for the current one on the UI thread (PasswordWindow, Enter) and saves it.
    /// </summary>
    public void ReloadSharedConnections()
    {
        var settings = SharedSettingsService.Current;
        LoadedStores.SharedConnections.Clear();
        IReadOnlyList<SavedConnection> shared = [];
        if (settings.Enabled)
        {
            var salt = SharedStoreService.PeekSalt(settings)?.ToArray();
            var password = Dispatcher.UIThread.InvokeAsync(() => SharedStoreService.PendingPasswordAsync(this, settings, salt)).GetAwaiter().GetResult();
            if (password is not null)
            {
                settings.TeamPassword = password;
                Dispatcher.UIThread.Invoke(settings.Save);
            }
            shared = LoadedStores.SharedConnections.GetClient(null)?.Connections ?? [];
        }
        Dispatcher.UIThread.Invoke(() =>
        {
            foreach (var node in Explorer.OfType<ServerNode>().Where(n => n.IsShared).ToList())
            {
                CloseTabs(t => t.Server == node);
                Explorer.Remove(node);
            }
            foreach (var connection in shared)
                Explorer.Add(new ServerNode(connection) { IsShared = true });
        });
    }
}
