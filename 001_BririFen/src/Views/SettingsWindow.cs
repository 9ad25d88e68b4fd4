/*
 * Lets the user edit appearance, AI, shared store, plugin, security and backup settings in one
 * window, with a side list that shows one page at a time. The constructor fills every control from
 * the current settings objects. Theme, font, AI provider and the protection switch take effect as
 * soon as they change. Save first checks the shared store fields and copies the boxes on the UI
 * thread. It then awaits the connection-string save on the UI thread from a worker, writes the AI,
 * shared and appearance settings, and closes. When protection or any shared value changed, it also
 * starts a background re-save, a reload of shared connections and a server status check. Long
 * calls run on worker tasks and return to the controls through the dispatcher.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using BririFen.Models;
using BririFen.Services;
using BririFen.Services.Ai;

namespace BririFen.Views;

/// <summary>The pages of the settings window, in the order of its side list.</summary>
public enum SettingsPage { Appearance, Ai, Shared, Plugins, Security, Backup }

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The caller's AI settings object. The provider radios and Load models write Provider into it
    /// at once, while Save writes the key, model and effort and then persists it.
    /// </summary>
    private readonly AiSettings _ai;
    private readonly string _workDataFolderPath;

    /// <summary>
    /// The constructor calls InitializeComponent before it touches any of these control fields,
    /// which are declared null! and must be non-null by then. ErrorText is the status line shared
    /// by validation, export, import and team-password messages.
    /// </summary>
    private TextBlock ErrorText = null!;
    private TextBlock VersionText = null!;
    private ListBox PageList = null!;
    private ScrollViewer PageScroll = null!;
    private Border AppearancePage = null!;
    private RadioButton ThemeSystem = null!;
    private RadioButton ThemeLight = null!;
    private RadioButton ThemeDark = null!;
    private RadioButton FontNormal = null!;
    private RadioButton FontLarge = null!;
    private RadioButton FontExtraLarge = null!;
    private RadioButton MenuRibbon = null!;
    private RadioButton MenuClassic = null!;
    private CheckBox SkipSessionRestoreBox = null!;
    private CheckBox CheckServerStatusBox = null!;
    private Border AiPage = null!;
    private RadioButton AiAnthropic = null!;
    private RadioButton AiOpenAi = null!;
    private TextBox AiKeyBox = null!;
    private ToggleButton AiRevealKey = null!;
    private Button AiLoadModelsButton = null!;
    private ComboBox AiModelBox = null!;
    private ComboBox AiEffortBox = null!;
    private TextBlock AiStatus = null!;
    private Border SharedPage = null!;
    private CheckBox SharedEnabledBox = null!;
    private TextBox SharedConnectionStringBox = null!;
    private TextBox SharedDatabaseBox = null!;
    private TextBox SharedCollectionBox = null!;
    private Button ChangeTeamPasswordButton = null!;
    private TextBox SharedPasswordBox = null!;
    private TextBox SharedCaFileBox = null!;
    private CheckBox SharedInsecureBox = null!;
    private Button TestButton = null!;
    private TextBlock TestResult = null!;
    private Border PluginsPage = null!;
    private TextBlock PluginsFolderText = null!;
    private StackPanel PluginsPanel = null!;
    private Border SecurityPage = null!;
    private TextBlock SecurityText = null!;
    private Button ChangePasswordButton = null!;
    private Button SwitchProtectionButton = null!;
    private Border ProtectionNote = null!;
    private TextBlock ProtectionNoteText = null!;
    private Border BackupPage = null!;

    public SettingsWindow(AiSettings ai, string workDataFolderPath)
    {
        // Must run first, because every control field is read in the lines below.
        InitializeComponent();
        _ai = ai;
        _workDataFolderPath = workDataFolderPath;

        // Selecting an item is what drives Page_Changed, so the first page shows on open. The
        // count check avoids setting an index on an empty list.
        if (PageList.Items.Count > 0)
        {
            PageList.SelectedIndex = 0;
        }

        ApplyThemeRadio();
        PluginsFolderText.Text = PluginHost.PluginsFolderPath;
        // The plugin list is rebuilt each time the window opens rather than here, so it reflects
        // PluginHost's lists at that moment.
        Opened += (_, _) => RenderPlugins();
        VersionText.Text = "Version " + AppInfo.Version;
        // Pre-release builds show the version in orange-red, all others in gray.
        VersionText.Foreground = AppInfo.IsPreRelease ? Avalonia.Media.Brushes.OrangeRed : Avalonia.Media.Brushes.Gray;

        AiKeyBox.Text = _ai.ApiKey;
        AiModelBox.Text = _ai.Model;
        // The effort choices are fixed strings. If _ai.Effort is null or not one of them, no
        // listed item matches and the box shows no choice.
        AiEffortBox.ItemsSource = new[] { "low", "medium", "high", "xhigh", "max" };
        AiEffortBox.SelectedItem = _ai.Effort;
        ApplyAiProviderRadio();

        // The boxes start from the current shared settings. Save later compares the entered values
        // against this same object to decide whether to reload the shared store.
        var shared = SharedSettingsService.Current;
        SharedEnabledBox.IsChecked = shared.Enabled;
        SharedConnectionStringBox.Text = shared.ConnectionString;
        SharedDatabaseBox.Text = shared.Database;
        SharedCollectionBox.Text = shared.Collection;
        SharedPasswordBox.Text = shared.TeamPassword;
        SharedCaFileBox.Text = shared.CaFilePath;
        SharedInsecureBox.IsChecked = shared.TlsInsecure;
        ShowProtection();
    }

    /// <summary>The appearance part of the local settings; Save writes the menu, start and status choices into it.</summary>
    private static Preferences Appearance => ConnectionRepository.Current.Settings.Preferences;

    /// <summary>Fills the security page from the protection state: what protects the settings, and the switch's text.</summary>
    private void ShowProtection()
    {
        // There are three states. No digest means nothing is encrypted. A digest with
        // AnyConfigured true means the password is asked at start. A digest with AnyConfigured
        // false means the system key store holds the key.
        SecurityText.Text = PasswordService.CurrentDigest is null
            ? "Your local settings and saved connections are not encrypted. Set a password to encrypt them."
            : PasswordService.AnyConfigured
                ? "Your local settings and saved connections are encrypted with your password, which is asked at every start."
                : "Your local settings and saved connections are encrypted; the key is kept by " + SystemKeyStore.AccountName + ", so BririFen opens without the password.";
        // The button text depends only on whether a digest exists, not on the start-up choice.
        ChangePasswordButton.Content = PasswordService.CurrentDigest is null ? "Set password…" : "Change password…";
        SwitchProtectionButton.Content = PasswordService.AnyConfigured ? "Open without the password" : "Ask for the password at start";
    }

    /// <summary>A new team password, or null when cancelled or left empty.</summary>
    private async System.Threading.Tasks.Task<string?> AskTeamPasswordAsync(string title, string prompt)
    {
        var dialog = new PasswordDialog(title, prompt);
        // Returns null both when the dialog result is false and when the password is empty, so
        // callers need only test for null.
        return await dialog.ShowDialog<bool>(this) && dialog.Password.Length > 0 ? dialog.Password : null;
    }

    /// <summary>A file chosen in the picker, filtered by one pattern under the given name; null when none.</summary>
    private System.Threading.Tasks.Task<string?> PickFileAsync(string name, string pattern, string title) =>
        UiHelpers.PickFileAsync(this, title, new Avalonia.Platform.Storage.FilePickerFileType(name) { Patterns = [pattern] });

    private void Page_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Items without a SettingsPage Tag leave the current page as it is.
        if (PageList.SelectedItem is ListBoxItem { Tag: SettingsPage page })
        {
            AppearancePage.IsVisible = page == SettingsPage.Appearance;
            AiPage.IsVisible = page == SettingsPage.Ai;
            SharedPage.IsVisible = page == SettingsPage.Shared;
            PluginsPage.IsVisible = page == SettingsPage.Plugins;
            SecurityPage.IsVisible = page == SettingsPage.Security;
            BackupPage.IsVisible = page == SettingsPage.Backup;
            // the scroll keeps the previous page's offset; start the new page at its top
            PageScroll.Offset = default;
        }
    }

    private void ExportSettings_Click(object? sender, RoutedEventArgs e)
    {
        // Any exception from the export appears in ErrorText, and the window stays open.
        try
        {
            var path = BackupService.Export();
            ErrorText.Text = $"Settings saved to {path}";
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Export: {ex.Message}";
        }
    }

    private async void ImportSettings_Click(object? sender, RoutedEventArgs e)
    {
        var path = await PickFileAsync("BsonJet settings", "*" + BackupService.FileExtension, "Import settings from a file");
        // Null means the picker was dismissed, so nothing is imported.
        if (path == null)
        {
            return;
        }

        try
        {
            var outcome = BackupService.Import(path);
            // When the import needs a restart, the user is told and the app restarts without
            // updating ErrorText. Otherwise the outcome's message is shown.
            if (outcome.RequiresRestart)
            {
                new RestartWindow("Settings imported. BsonJet will restart to load them.").ShowAndWait();
                AppLifetime.Restart();
                return;
            }

            ErrorText.Text = outcome.Message;
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Import: {ex.Message}";
        }
    }

    /// <summary>
    /// Clears and rebuilds the list: one row for each loaded plugin with a loaded badge, then one
    /// for each load error with a rejected badge. The placeholder text appears only when both lists
    /// are empty.
    /// </summary>
    private void RenderPlugins()
    {
        PluginsFolderText.Text = PluginHost.PluginsFolderPath;
        PluginsPanel.Children.Clear();
        if (PluginHost.Loaded.Count == 0 && PluginHost.LoadErrors.Count == 0)
        {
            PluginsPanel.Children.Add(new Avalonia.Controls.TextBlock { Text = "No plugins are installed. Install a plugin file (*.bsonjet) or copy it into the plugins folder.",
                Foreground = SecondaryText() });
            return;
        }

        foreach (var plugin in PluginHost.Loaded)
        {
            // Builds the detail text piece by piece. For version 1.2, author A and wants x and y
            // it reads "version 1.2, A | x, y", followed by the description and path lines when
            // they are present. An empty author or wants list drops its part.
            PluginsPanel.Children.Add(PluginRow(plugin.Name, "version " + plugin.Version + (plugin.Author.Length > 0 ? ", " + plugin.Author : "") + (plugin.Wants.Length > 0 ? " | " + string.Join(", ", plugin.Wants) : "")
                    + (plugin.Description.Length > 0 ? Environment.NewLine + plugin.Description : "") + (plugin.Path != null ? Environment.NewLine + plugin.Path : ""),
                BadgePanel("loaded", Avalonia.Media.Color.FromRgb(82, 160, 82))));
        }

        foreach (var error in PluginHost.LoadErrors)
        {
            // A rejected row uses the file name as its title and puts the message and full path in
            // the description. It passes the bare badge, while loaded rows wrap theirs in a
            // BadgePanel.
            PluginsPanel.Children.Add(PluginRow(System.IO.Path.GetFileName(error.Path), error.Message + Environment.NewLine + error.Path, Badge("rejected", Avalonia.Media.Color.FromRgb(117, 117, 117))));
        }
    }

    /// <summary>
    /// Looks up SecondaryTextBrush for the app's current theme variant, or the Default variant when
    /// there is no app. It falls back to gray when the resource is missing or is not a brush.
    /// </summary>
    private Avalonia.Media.IBrush SecondaryText() =>
        this.TryFindResource("SecondaryTextBrush", App.Current?.ActualThemeVariant ?? Avalonia.Styling.ThemeVariant.Default, out var value) && value is Avalonia.Media.IBrush brush ? brush : Avalonia.Media.Brushes.Gray;

    // a small colored label (no background), for the status line next to a name
    private static Avalonia.Controls.TextBlock Badge(string text, Avalonia.Media.Color color)
    {
        return new Avalonia.Controls.TextBlock
        {
            Text = text,
            Foreground = new Avalonia.Media.SolidColorBrush(color),
            FontSize = 11,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Wraps a single badge in a horizontal panel, so the trailing cell is a panel rather than a
    /// bare text block.
    /// </summary>
    private static StackPanel BadgePanel(string text, Avalonia.Media.Color color)
    {
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        panel.Children.Add(Badge(text, color));
        return panel;
    }

    // a settings row: name and description on the left, the status on the right
    private Avalonia.Controls.Control PluginRow(string name, string description, Avalonia.Controls.Control trailing)
    {
        // Two columns: the name and description stack fills the star column, and the trailing
        // control sits in the Auto column on the right.
        var row = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*, Auto"),
            Margin = new Avalonia.Thickness(0, 4, 0, 4),
        };
        var left = new StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        left.Children.Add(new Avalonia.Controls.TextBlock { Text = name, FontWeight = Avalonia.Media.FontWeight.SemiBold });
        left.Children.Add(new Avalonia.Controls.TextBlock { Text = description, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Foreground = SecondaryText() });
        row.Children.Add(left);
        // Alignment and column are set on the control passed in. Because an Avalonia control can
        // have only one parent, each call needs a fresh trailing control.
        trailing.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        trailing.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        Avalonia.Controls.Grid.SetColumn(trailing, 1);
        row.Children.Add(trailing);
        return row;
    }

    private void SwitchProtection_Click(object? sender, RoutedEventArgs e)
    {
        // Flips AnyConfigured immediately, without waiting for Save. The note and the security
        // texts are then refreshed to match the new value.
        PasswordService.AnyConfigured = !PasswordService.AnyConfigured;
        ProtectionNote.IsVisible = PasswordService.AnyConfigured;
        ProtectionNoteText.Text = PasswordService.AnyConfigured
            ? "Password protection is now enabled in client settings. When you close this dialog you must select a password from the list of configured passwords for this to take effect."
            : "Password protection is now disabled in client settings. When you close this dialog you must unselect the password for this to take effect.";
        ShowProtection();
    }

    private void BrowseCa_Click(object? sender, RoutedEventArgs e)
    {
        // Fire-and-forget: the discarded task catches its own exceptions.
        _ = BrowseCaAsync();
    }

    private async System.Threading.Tasks.Task BrowseCaAsync()
    {
        try
        {
            TopLevel? top = TopLevel.GetTopLevel(this);
            // With no top level there is no storage provider to open, so nothing happens.
            if (top == null)
            {
                return;
            }

            // Allows a single file, listing certificate extensions first with an all-files
            // fallback.
            var picked = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "CA certificate (PEM)",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("Certificates") { Patterns = new[] { "*.pem", "*.crt", "*.cer" } },
                    new Avalonia.Platform.Storage.FilePickerFileType("All files") { Patterns = new[] { "*.*" } },
                },
            });
            // The box takes the local path of the first pick. Dismissing the picker leaves the box
            // as it was.
            if (picked.Count > 0)
            {
                SharedCaFileBox.Text = picked[0].Path.LocalPath;
            }
        }
        catch
        {
            // no file picker backend in this environment
        }
    }

    private void Test_Click(object? sender, RoutedEventArgs e)
    {
        _ = TestAsync();
    }

    /// <summary>
    /// tests the shared store as entered in the boxes, saved or not.
    /// </summary>
    private System.Threading.Tasks.Task TestAsync()
    {
        // The boxes are read on the UI thread before anything else runs, so the test uses the
        // entered values even when they are unsaved.
        var entered = EnteredSharedSettings();
        // The pending-password task is created here and handed to the test, along with the result
        // text, the button and this window for the test to update.
        return SharedStoreService.TestAsync(entered, PendingTeamPasswordAsync(entered), TestResult, TestButton, this);
    }

    /// <summary>
    /// Peeks the salt for the entered settings and copies it to an array. Null passes through when
    /// no salt is found.
    /// </summary>
    private System.Threading.Tasks.Task<string?> PendingTeamPasswordAsync(SharedStoreSettings settings) =>
        SharedStoreService.PendingPasswordAsync(this, settings, SharedStoreService.PeekSalt(settings)?.ToArray());

    /// <summary>The shared store's boxes as settings, read the way Save reads them.</summary>
    private SharedStoreSettings EnteredSharedSettings() => new()
    {
        Enabled = SharedEnabledBox.IsChecked == true,
        ConnectionString = SharedConnectionStringBox.Text?.Trim() ?? "",
        Database = SharedDatabaseBox.Text?.Trim() ?? "",
        Collection = SharedCollectionBox.Text?.Trim() ?? "",
        TeamPassword = SharedPasswordBox.Text ?? "",
        CaFilePath = SharedCaFileBox.Text?.Trim() ?? "",
        TlsInsecure = SharedInsecureBox.IsChecked == true,
    };

    private void ChangeTeamPassword_Click(object? sender, RoutedEventArgs e)
    {
        // Runs on a worker thread, so every read of controls and every window it opens goes back
        // through the dispatcher.
        System.Threading.Tasks.Task.Run(async () =>
        {
            // GetClient(null) is called on the UI thread. When it returns null, only an error
            // window appears and nothing is changed.
            var client = Dispatcher.UIThread.Invoke(() => LoadedStores.SharedConnections.GetClient(null));
            if (client == null)
            {
                Dispatcher.UIThread.Invoke(() => new ErrorWindow("Enter the connection string and the current team password first (the shared store is not reachable).").Show());
                return;
            }

            // InvokeAsync around the async dialog lets the worker await the user's answer. A null
            // answer, from cancel or an empty password, ends the method with nothing changed.
            var newPassword = await Dispatcher.UIThread.InvokeAsync(() => AskTeamPasswordAsync("Change the team password",
                "Re-encrypts the shared connections with a new team password. Everyone who uses the store must then use the new password."));
            if (newPassword == null)
            {
                return;
            }

            try
            {
                // The re-encryption runs on the worker. Only when it succeeds does the password
                // box take the new value, and that value is kept only after Save.
                client.ChangeTeamPassword(newPassword);
                Dispatcher.UIThread.Post(() =>
                {
                    SharedPasswordBox.Text = newPassword;
                    ErrorText.Text = "The shared store is re-encrypted with the new team password. Save settings to remember it.";
                    new SuccessWindow("The shared store is re-encrypted with the new team password.").Show();
                });
            }
            catch (Exception ex)
            {
                // On failure the box keeps the old password, and the error window gets the message
                // plus the full exception text.
                Dispatcher.UIThread.Post(() => new ErrorWindow("Could not change the team password: " + ex.Message, ex.ToString()).Show());
            }
        });
    }

    private void Theme_Changed(object? sender, RoutedEventArgs e)
    {
        // Applies as soon as a radio is checked, independent of Save. If none is checked, the
        // stored value stays as it was.
        if (ThemeSystem.IsChecked == true)
        {
            ThemeHelper.ThemeEnumValue = (int)ThemeEnum.System;
        }
        else if (ThemeLight.IsChecked == true)
        {
            ThemeHelper.ThemeEnumValue = (int)ThemeEnum.Light;
        }
        else if (ThemeDark.IsChecked == true)
        {
            ThemeHelper.ThemeEnumValue = (int)ThemeEnum.Dark;
        }
    }

    private void Font_Changed(object? sender, RoutedEventArgs e)
    {
        // Applies the interface size immediately, in the same way as the theme. Save writes it
        // again from these radios.
        if (FontNormal.IsChecked == true)
        {
            InterfaceFont.Size = BririFen.Services.FontSize.Normal;
        }
        else if (FontLarge.IsChecked == true)
        {
            InterfaceFont.Size = BririFen.Services.FontSize.Large;
        }
        else if (FontExtraLarge.IsChecked == true)
        {
            InterfaceFont.Size = BririFen.Services.FontSize.XLarge;
        }
    }

    private void ApplyThemeRadio()
    {
        // Any theme value other than Light or Dark checks System. Any font size other than Large
        // or XLarge checks Normal.
        switch ((ThemeEnum)ThemeHelper.ThemeEnumValue)
        {
            case ThemeEnum.Light: ThemeLight.IsChecked = true; break;
            case ThemeEnum.Dark: ThemeDark.IsChecked = true; break;
            default: ThemeSystem.IsChecked = true; break;
        }
        switch (InterfaceFont.Size)
        {
            case BririFen.Services.FontSize.Large: FontLarge.IsChecked = true; break;
            case BririFen.Services.FontSize.XLarge: FontExtraLarge.IsChecked = true; break;
            default: FontNormal.IsChecked = true; break;
        }

        // If the stored style is neither Ribbon nor Classic, both radios stay unchecked, and Save
        // then writes Ribbon.
        MenuRibbon.IsChecked = Appearance.MenuStyle == MenuStyle.Ribbon;
        MenuClassic.IsChecked = Appearance.MenuStyle == MenuStyle.Classic;
        SkipSessionRestoreBox.IsChecked = Appearance.SkipSessionRestore;
        CheckServerStatusBox.IsChecked = Appearance.CheckServerStatus;
    }

    private void AiProvider_Changed(object? sender, RoutedEventArgs e)
    {
        // Written into _ai at once, but it reaches disk only when Save calls SaveHelper.Save.
        _ai.Provider = AiAnthropic.IsChecked == true ? AiProvider.Anthropic : AiProvider.OpenAi;
    }

    private void AiRevealKey_Changed(object? sender, RoutedEventArgs e)
    {
        // A PasswordChar of '\0' shows the key as typed, while the bullet masks each character.
        AiKeyBox.PasswordChar = AiRevealKey.IsChecked == true ? '\0' : '•';
    }

    private void AiLoadModels_Click(object? sender, RoutedEventArgs e)
    {
        // The provider and the untrimmed key are taken on the UI thread before the worker starts,
        // so the worker reads no controls.
        _ai.Provider = AiAnthropic.IsChecked == true ? AiProvider.Anthropic : AiProvider.OpenAi;
        var key = AiKeyBox.Text;
        AiStatus.Text = "Loading models...";
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // The provider call runs on the worker. The model list and any error message come
                // back to the UI through Post.
                var models = AiChatService.LoadModels(key, _ai.Provider);
                Dispatcher.UIThread.Post(() =>
                {
                    AiModelBox.ItemsSource = models;
                    if (models.Count == 0)
                    {
                        AiStatus.Text = "The provider returned no models.";
                        return;
                    }

                    // Picks in this order: the saved model id, then the provider's default model,
                    // then the first model. For example, when the saved id is absent but the
                    // default is listed, the default is selected.
                    AiModelBox.SelectedItem = models.FirstOrDefault(m => string.Equals(m.Id, _ai.Model, StringComparison.Ordinal))
                        ?? models.FirstOrDefault(m => string.Equals(m.Id, AiSettings.DefaultModels[_ai.Provider], StringComparison.Ordinal))
                        ?? models[0];
                    AiStatus.Text = models.Count + " models loaded.";
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() => AiStatus.Text = ex.Message);
            }
        });
    }

    private void ApplyAiProviderRadio()
    {
        // Any provider other than Anthropic checks the OpenAI radio.
        if (_ai.Provider == AiProvider.Anthropic)
        {
            AiAnthropic.IsChecked = true;
        }
        else
        {
            AiOpenAi.IsChecked = true;
        }
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        // With the shared store on, the connection string and database must not be blank, while
        // the collection may be empty. A failed check leaves everything unsaved and the window
        // open.
        if (SharedEnabledBox.IsChecked == true && string.IsNullOrWhiteSpace(SharedConnectionStringBox.Text))
        {
            ErrorText.Text = "You must enter the connection string of the shared store, or switch it off.";
            return;
        }
        if (SharedEnabledBox.IsChecked == true && string.IsNullOrWhiteSpace(SharedDatabaseBox.Text))
        {
            ErrorText.Text = "You must enter the database of the shared store, or switch it off.";
            return;
        }

        // The font is written from the radios again. With none checked, both tests fail and the
        // result is XLarge.
        InterfaceFont.Size = FontNormal.IsChecked == true ? BririFen.Services.FontSize.Normal : (FontLarge.IsChecked == true ? BririFen.Services.FontSize.Large : BririFen.Services.FontSize.XLarge);
        // The boxes and the current shared values are copied here on the UI thread, because the
        // work below runs later and compares the two sets.
        var sharedEnabled = SharedEnabledBox.IsChecked == true;
        var sharedConnectionString = SharedConnectionStringBox.Text?.Trim() ?? "";
        var sharedDatabase = SharedDatabaseBox.Text?.Trim() ?? "";
        var sharedCollection = SharedCollectionBox.Text?.Trim() ?? "";
        var sharedPassword = SharedPasswordBox.Text ?? "";
        var sharedCaFile = SharedCaFileBox.Text?.Trim() ?? "";
        var sharedInsecure = SharedInsecureBox.IsChecked == true;
        var oldSharedEnabled = SharedSettingsService.Current.Enabled;
        var oldSharedConnectionString = SharedSettingsService.Current.ConnectionString;
        var oldSharedDatabase = SharedSettingsService.Current.Database;
        var oldSharedCollection = SharedSettingsService.Current.Collection;
        var oldSharedPassword = SharedSettingsService.Current.TeamPassword;
        var oldSharedCaFile = SharedSettingsService.Current.CaFilePath;
        var oldSharedInsecure = SharedSettingsService.Current.TlsInsecure;
        // From a worker, awaits SaveConnectionStringsAsync(false) on the UI thread. Its bool
        // result becomes protectionChanged for the steps below.
        System.Threading.Tasks.Task.Run(async () =>
        {
            var protectionChanged = await Dispatcher.UIThread.InvokeAsync(() => MainWindow.Instance.SaveConnectionStringsAsync(false));
            Dispatcher.UIThread.Post(() =>
            {
                // The key and model are trimmed. The effort becomes null when no string item is
                // selected.
                _ai.ApiKey = AiKeyBox.Text?.Trim() ?? "";
                _ai.Model = AiModelBox.Text?.Trim() ?? "";
                _ai.Effort = AiEffortBox.SelectedItem as string;
                SaveHelper.Save(_ai);

                // Updates the shared Current object in place and then saves it, so later readers
                // of Current see the new values.
                var sharedSettings = SharedSettingsService.Current;
                sharedSettings.Enabled = sharedEnabled;
                sharedSettings.ConnectionString = sharedConnectionString;
                sharedSettings.Database = sharedDatabase;
                sharedSettings.Collection = sharedCollection;
                sharedSettings.TeamPassword = sharedPassword;
                sharedSettings.CaFilePath = sharedCaFile;
                sharedSettings.TlsInsecure = sharedInsecure;
                sharedSettings.Save();

                Appearance.MenuStyle = MenuClassic.IsChecked == true ? MenuStyle.Classic : MenuStyle.Ribbon;
                Appearance.SkipSessionRestore = SkipSessionRestoreBox.IsChecked == true;
                Appearance.CheckServerStatus = CheckServerStatusBox.IsChecked == true;
                SaveHelper.Save(Appearance);

                // the shared store calls the UI, so it is reloaded off the UI thread
                var sharedChanged = sharedEnabled != oldSharedEnabled
                    || sharedConnectionString != oldSharedConnectionString
                    || sharedDatabase != oldSharedDatabase
                    || sharedCollection != oldSharedCollection
                    || sharedPassword != oldSharedPassword
                    || sharedCaFile != oldSharedCaFile
                    || sharedInsecure != oldSharedInsecure;
                // A single differing field, such as only the CA path, is enough to start the
                // background pass: re-save with protectionChanged passed on, reload shared
                // connections, then post the server status check. Each step logs its own failure,
                // so the next step still runs.
                if (protectionChanged || sharedChanged)
                {
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try { MainWindow.Instance.SaveConnectionStrings(protectionChanged); }
                        catch (System.Exception ex) { DebugLogService.Exception("SettingsWindow.SaveConnectionStrings", ex, "ENGINE"); }
                        try { MainWindow.Instance.ReloadSharedConnections(); }
                        catch (System.Exception ex) { DebugLogService.Exception("SettingsWindow.ReloadSharedConnections", ex, "ENGINE"); }
                        Dispatcher.UIThread.Post(MainWindow.Instance.CheckServerStatus);
                    });
                }
                // Closes right after queueing that work and does not wait for it to finish.
                Close();
            });

        });
    }

    private async void ChangePassword_Click(object? sender, RoutedEventArgs e)
    {
        // Only a digest of the password is stored, and only when the dialog is confirmed with a
        // non-empty password. ShowProtection then shows the encrypted state.
        var dialog = new PasswordDialog("New password");
        if (await dialog.ShowDialog<bool>(this) && dialog.Password.Length > 0)
        {
            PasswordService.CurrentDigest = PasswordHasher.Digest256(dialog.Password);
            ErrorText.Text = "";
            ShowProtection();
        }
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Closes without writing the AI, shared or appearance fields. Theme, font, provider,
        // password and protection-switch changes made earlier stay in effect.
        Close();
    }
}
