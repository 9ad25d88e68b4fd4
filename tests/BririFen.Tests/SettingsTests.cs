/*
 * Drives the settings window and the settings storage end to end. Appearance choices apply live
 * and persist on Save, and the shared store encrypts connections under a team password. A local
 * password encrypts settings.json and is asked at start, and a backup export brings local, AI and
 * shared settings back on import. UI tests build a fresh repository through Repository, show
 * MainWindow through Open and reach the settings through OpenSettingsAsync, giving Until lambdas
 * that return null until the awaited window or state appears. Theme, font and PasswordService
 * state are process-wide, so tests restore them or set them explicitly before each step.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using MongoDB.Bson;
using MongoDB.Driver;
using static BririFen.Tests.Ui;

namespace BririFen.Tests;

// The settings are the program's global state (theme, the current local settings, the password),
// so these tests run alone.
[CollectionDefinition("settings", DisableParallelization = true)]
public class SettingsCollection;

/// <summary>
/// Joins the non-parallel collection above, so no other test in it changes theme, font or password
/// state while one of these runs.
/// </summary>
[Collection("settings")]
public class SettingsTests
{
    [Fact]
    public Task Settings_window_applies_the_appearance_to_the_main_window_and_saves_it() => Ui.Run(async () =>
    {
        // Open saves a repository to a new directory first, so path points at a real settings.json
        // that is reread after Save.
        var (window, path) = Open();
        try
        {
            var settings = await OpenSettingsAsync(window);
            Check(settings, "ThemeDark");
            Check(settings, "FontExtraLarge");
            // Theme and font apply while the window is open; the rest on Save.
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
            Assert.Equal(18d, Application.Current.Resources["AppFontSize"]);
            // The menu style and the two check boxes take effect only on Save, which the
            // assertions after the settings window closes verify.
            Check(settings, "MenuClassic");
            settings.FindControl<CheckBox>("SkipSessionRestoreBox")!.IsChecked = true;
            settings.FindControl<CheckBox>("CheckServerStatusBox")!.IsChecked = false;
            Click(Button(settings, "Save"));
            // Waiting first for the owned window to close and then for the classic menu keeps the
            // assertions from running before the main window has applied the saved preferences.
            await Until(() => window.OwnedWindows.Count == 0 ? window : null);
            await Until(() => window.ClassicMenu.IsVisible ? window : null);

            Assert.False(window.Ribbon.IsVisible);
            Assert.Empty(window.StatusPanel.Children.OfType<MainWindow.StatusItem>());
            // A fresh ConnectionRepository reads the file back, showing that the values reached
            // disk and not only the in-memory settings.
            var saved = new ConnectionRepository(path).Settings.Preferences;
            Assert.Equal((ThemeEnum.Dark, FontSize.XLarge, MenuStyle.Classic, true, false),
                (saved.Theme, saved.FontSize, saved.MenuStyle, saved.SkipSessionRestore, saved.CheckServerStatus));
        }
        finally
        {
            // Theme and font are application-wide, so they are put back even when an assertion
            // fails, leaving later tests with the default look.
            ThemeHelper.Apply(ThemeEnum.System);
            InterfaceFont.Apply(FontSize.Normal);
            window.Close();
        }
    });

    [Fact]
    public void Shared_store_keeps_the_connections_encrypted_and_opens_only_with_the_team_password()
    {
        // SharedSettings picks a new database name, so the store starts empty and no salt can be
        // read yet.
        var settings = SharedSettings("team-1");
        Assert.Null(SharedStoreService.PeekSalt(settings));
        var store = SharedStoreClient.Open(settings, "team-1");
        // Loaded before the save, as the program holds a store: its change must keep what was saved since.
        var loadedEarlier = SharedStoreClient.Open(settings, "team-1");
        store.Save([new SavedConnection { Name = "a", ConnectionString = "mongodb://secret-host:1" }, new SavedConnection { Name = "b" }]);

        // Reads the one stored document with the plain driver, bypassing SharedStoreClient: its
        // salt must match PeekSalt and its data bytes must not hold the host name as text.
        var raw = StandIn.Client.GetDatabase(settings.Database).GetCollection<BsonDocument>(settings.CollectionName).Find(FilterDefinition<BsonDocument>.Empty).Single();
        Assert.Equal(raw["salt"].AsByteArray, SharedStoreService.PeekSalt(settings)!.Value.ToArray());
        Assert.DoesNotContain("secret-host", Encoding.UTF8.GetString(raw["data"].AsByteArray));
        Assert.Equal(["a", "b"], SharedStoreClient.Open(settings, "team-1").Connections.Select(c => c.Name));
        // A different password throws WrongPasswordException rather than opening an empty list.
        Assert.Throws<WrongPasswordException>(() => SharedStoreClient.Open(settings, "team-2"));

        // loadedEarlier was opened before the save, so changing the password through it must
        // re-encrypt connections a and b, not the empty list it first read.
        loadedEarlier.ChangeTeamPassword("team-2");
        Assert.Throws<WrongPasswordException>(() => SharedStoreClient.Open(settings, "team-1"));
        Assert.Equal(["a", "b"], SharedStoreClient.Open(settings, "team-2").Connections.Select(c => c.Name));
        // A password change writes a new salt, so the stored salt differs from the one captured
        // before.
        Assert.NotEqual(raw["salt"].AsByteArray, SharedStoreService.PeekSalt(settings)!.Value.ToArray());
    }

    [Fact]
    public Task Shared_connections_show_read_only_and_a_changed_team_password_is_asked() => Ui.Run(async () =>
    {
        var shared = SharedSettings("old");
        // The store is filled and rekeyed before the window exists, so the team password in these
        // settings is already stale when the window starts.
        SharedStoreClient.Open(shared, "old").Save([new SavedConnection { Name = "team-db", ConnectionString = StandIn.ConnectionString }]);
        // A colleague changed the team password; this user's settings still hold the old one.
        SharedStoreClient.Open(shared, "old").ChangeTeamPassword("new");
        // The main window loads the shared connections at start.
        var (window, path) = Open(r => r.Settings.Shared = shared);
        try
        {
            // The stale team password makes loading at start ask again, in a PasswordWindow owned
            // by the main window.
            var ask = await Until(() => window.OwnedWindows.OfType<PasswordWindow>().FirstOrDefault());
            ask.PasswordBox.Text = "wrong";
            Click(ask.OkButton);
            // A wrong entry keeps the dialog open with an error text; only the right password lets
            // loading go on.
            await Until(() => ask.ErrorText.Text == "Wrong password." ? ask : null);
            ask.PasswordBox.Text = "new";
            Click(ask.OkButton);

            var node = await Until(() => window.Explorer.OfType<ServerNode>().SingleOrDefault(n => n.IsShared));
            Assert.Equal("team-db", node.Name);
            // The accepted password is written back into the user's settings file.
            Assert.Equal("new", new ConnectionRepository(path).Settings.Shared.TeamPassword);
            window.ExplorerList.SelectedItem = node;
            // With the shared node selected, Edit and Delete are disabled while Duplicate stays
            // enabled.
            Assert.False(Button(window.RibbonPanel, "Edit").IsEnabled);
            Assert.False(Button(window.RibbonPanel, "Delete").IsEnabled);
            Assert.True(Button(window.RibbonPanel, "Duplicate").IsEnabled);

            // Test opens the store as the boxes hold it, before Save: a new database is initialized.
            var settings = await OpenSettingsAsync(window);
            // A fresh database name makes Test initialize an empty store, hence the expected count
            // of 0 shared connections.
            settings.FindControl<TextBox>("SharedDatabaseBox")!.Text = StandIn.NewDatabaseName();
            Click(Button(settings, "Test"));
            await Until(() => settings.FindControl<TextBlock>("TestResult")!.Text == "Connected: 0 shared connections." ? settings : null);
            settings.Close();
        }
        finally
        {
            window.Close();
        }
    });

    [Fact]
    public Task Password_encrypts_the_local_settings_and_is_asked_at_start() => Ui.Run(async () =>
    {
        var (window, path) = Open(r => r.Connections.Add(new SavedConnection { Name = "mine", ConnectionString = "mongodb://private-host:1" }));
        try
        {
            // Protection switched on in the settings, without a password yet: the save asks for one.
            PasswordService.AnyConfigured = true;
            var saving = window.SaveConnectionStringsAsync(false);
            var create = await Until(() => window.OwnedWindows.OfType<PasswordWindow>().FirstOrDefault());
            create.PasswordBox.Text = create.ConfirmBox.Text = "correct horse";
            Click(create.OkButton);
            // The async save returns false here; the SaveConnectionStrings(false) call that
            // follows writes the file checked for the missing host name.
            Assert.False(await saving);
            window.SaveConnectionStrings(false);
            var text = File.ReadAllText(path);
            Assert.DoesNotContain("private-host", text);
            Assert.True(PasswordService.AskedAtStart(path));

            // The next start: nothing opens without the password; a wrong one is asked again.
            PasswordService.CurrentDigest = null;
            Assert.Throws<WrongPasswordException>(() => new ConnectionRepository(path));
            PasswordWindow? opened = null;
            Task<bool> start;
            // The class handler records the PasswordWindow as it opens, since this dialog is not
            // looked up among the main window's OwnedWindows; disposing removes the handler.
            using (Window.WindowOpenedEvent.AddClassHandler<PasswordWindow>((w, _) => opened = w))
                start = PasswordWindow.AskAtStartAsync(p => Task.Run(() => PasswordService.Unlock(path, p)));
            var prompt = await Until(() => opened);
            prompt.PasswordBox.Text = "wrong horse";
            Click(prompt.OkButton);
            await Until(() => prompt.ErrorText.Text == "Wrong password." ? prompt : null);
            prompt.PasswordBox.Text = "correct horse";
            Click(prompt.OkButton);
            Assert.True(await start);
            Assert.Equal("mine", Assert.Single(new ConnectionRepository(path).Connections).Name);
            Assert.True(PasswordService.AnyConfigured);

            // Opening without the password: confirmed once more, then the key is kept for the account.
            PasswordService.AnyConfigured = false;
            saving = window.SaveConnectionStringsAsync(false);
            var confirm = await Until(() => window.OwnedWindows.OfType<PasswordWindow>().FirstOrDefault());
            confirm.PasswordBox.Text = "correct horse";
            Click(confirm.OkButton);
            Assert.True(await saving);
            // Saving with true turns AskedAtStart off, yet the file stays protected and still
            // opens after CurrentDigest is cleared, so the key comes from the account and not from
            // memory.
            window.SaveConnectionStrings(true);
            Assert.False(PasswordService.AskedAtStart(path));
            PasswordService.CurrentDigest = null;
            Assert.Equal("mine", Assert.Single(new ConnectionRepository(path).Connections).Name);
            Assert.True(PasswordService.IsProtected(File.ReadAllText(path)));
        }
        finally
        {
            window.Close();
        }
    });

    [Fact]
    public void Export_and_import_round_trip_with_the_local_password()
    {
        var (repository, _) = Repository();
        var settings = repository.Settings;
        settings.Local.Connections.Add(new SavedConnection { Name = "exported" });
        settings.Ai.ApiKey = "key-1";
        settings.Preferences.MenuStyle = MenuStyle.Classic;
        settings.Shared = SharedSettings("team");
        settings.Shared.Enabled = true;
        // GetClient gives the client for the enabled shared settings; the one connection saved
        // here is what the export must carry.
        LoadedStores.SharedConnections.GetClient(settings.Shared)!.Save([new SavedConnection { Name = "shared-one" }]);
        // The export is encrypted under the current local password digest, set directly here
        // instead of through a dialog.
        PasswordService.CurrentDigest = PasswordHasher.Digest256("export password");

        var path = BackupService.Export();
        Assert.EndsWith(BackupService.FileExtension, path);
        // The API key must not appear in the exported file as plain text.
        Assert.DoesNotContain("key-1", File.ReadAllText(path));

        // Every exported value is changed or removed, so the import has to restore each one.
        settings.Local.Connections.Clear();
        settings.Ai.ApiKey = "changed";
        settings.Preferences.MenuStyle = MenuStyle.Ribbon;
        // The store is gone; the export's copy of its connections fills it again.
        StandIn.Client.GetDatabase(settings.Shared.Database).DropCollection(settings.Shared.CollectionName);
        var outcome = BackupService.Import(path);

        // Import reports RequiresRestart, and the restored values are checked by rereading the
        // file through a new repository.
        Assert.True(outcome.RequiresRestart);
        var reread = new ConnectionRepository(repository.FilePath).Settings;
        Assert.Equal(("exported", "key-1", MenuStyle.Classic), (Assert.Single(reread.Local.Connections).Name, reread.Ai.ApiKey, reread.Preferences.MenuStyle));
        Assert.Equal("shared-one", Assert.Single(SharedStoreClient.Open(settings.Shared, "team").Connections).Name);

        PasswordService.CurrentDigest = PasswordHasher.Digest256("another password");
        // A different local password digest cannot read the same backup and throws
        // WrongPasswordException.
        Assert.Throws<WrongPasswordException>(() => BackupService.Import(path));
    }

    /// <summary>
    /// Each call takes a new database name from StandIn, so stores from different tests never share
    /// documents.
    /// </summary>
    static SharedStoreSettings SharedSettings(string teamPassword) => new()
    {
        Enabled = true,
        ConnectionString = StandIn.ConnectionString,
        Database = StandIn.NewDatabaseName(),
        TeamPassword = teamPassword,
    };

    static (ConnectionRepository, string) Repository(Action<ConnectionRepository>? setUp = null)
    {
        var path = Path.Combine(Ui.NewDataDirectory(), "settings.json");
        var repository = new ConnectionRepository(path);
        setUp?.Invoke(repository);
        // Saved before returning, so the file exists and holds whatever setUp added; tests later
        // reopen it by path.
        repository.Save();
        return (repository, path);
    }

    static (MainWindow, string) Open(Action<ConnectionRepository>? setUp = null)
    {
        var (repository, path) = Repository(setUp);
        var window = new MainWindow(repository);
        window.Show();
        return (window, path);
    }

    /// <summary>
    /// Clicks Settings on the ribbon and returns the SettingsWindow once it shows up among the main
    /// window's owned windows.
    /// </summary>
    static async Task<SettingsWindow> OpenSettingsAsync(MainWindow window)
    {
        Click(Button(window.RibbonPanel, "Settings"));
        return await Until(() => window.OwnedWindows.OfType<SettingsWindow>().FirstOrDefault());
    }

    /// <summary>
    /// The null-forgiving operator means a wrong control name fails with a NullReferenceException
    /// rather than silently doing nothing.
    /// </summary>
    static void Check(Window window, string name) => window.FindControl<RadioButton>(name)!.IsChecked = true;
}
