/*
 * Builds the whole settings window in code. InitializeComponent creates one NameScope and lays out
 * a DockPanel holding a footer, a sidebar page list and a scrolling panel with six page cards.
 * Every control that code-behind needs goes through Named, which sets its Name and AutomationId,
 * registers it in that scope and stores it in a field of this partial class. Change and click
 * handlers are attached while each control is built. Small helpers (Card, PageHeader, IconLabel,
 * RowLabel, Choices, FieldLabel, NoteText) produce the repeated layout pieces. BindResource ties
 * properties to dynamic resources, so colours and fonts follow resource changes such as a theme
 * switch.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen.Views;

/// <summary>
/// Okno nastavení – vlevo seznam stránek, vpravo obsah stránek (obecné, AI asistent,
/// sdílené úložiště, pluginy, zabezpečení, záloha), dole chyba, verze a tlačítka Save/Cancel.
/// </summary>
public partial class SettingsWindow : Window
{
    // ikony stránek a tlačítek
    private const MaterialIconKind GeneralIcon = (MaterialIconKind)6977;
    private const MaterialIconKind AiIcon = (MaterialIconKind)2179;
    private const MaterialIconKind SharedIcon = (MaterialIconKind)1944;
    private const MaterialIconKind PluginsIcon = (MaterialIconKind)5525;
    private const MaterialIconKind SecurityIcon = (MaterialIconKind)6015;
    private const MaterialIconKind BackupIcon = (MaterialIconKind)6490;
    /// <summary>
    /// The theme, menu, key, model, test, note and export/import icons appear only inside controls
    /// on the pages, while the six page icons above each appear twice: in a sidebar item and in the
    /// matching card header.
    /// </summary>
    private const MaterialIconKind ThemeSystemIcon = (MaterialIconKind)6683;
    private const MaterialIconKind ThemeLightIcon = (MaterialIconKind)7346;
    private const MaterialIconKind ThemeDarkIcon = (MaterialIconKind)7294;
    private const MaterialIconKind MenuRibbonIcon = (MaterialIconKind)2480;
    private const MaterialIconKind MenuClassicIcon = (MaterialIconKind)4489;
    private const MaterialIconKind RevealKeyIcon = (MaterialIconKind)2755;
    private const MaterialIconKind LoadModelsIcon = (MaterialIconKind)5632;
    private const MaterialIconKind TestIcon = (MaterialIconKind)4167;
    private const MaterialIconKind NoteIcon = (MaterialIconKind)3988;
    private const MaterialIconKind ExportIcon = (MaterialIconKind)2879;
    private const MaterialIconKind ImportIcon = (MaterialIconKind)2897;

    /// <summary>Sestaví obsah okna a zaregistruje pojmenované prvky</summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Title = "Settings";
        Width = 880;
        Height = 640;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel();
        Content = root;
        root.Children.Add(BuildFooter(scope));
        root.Children.Add(BuildPageList(scope));

        PageScroll = Named(scope, new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Panel
            {
                Margin = new Thickness(18, 18, 18, 0),
                Children =
                {
                    BuildAppearancePage(scope),
                    BuildAiPage(scope),
                    BuildSharedPage(scope),
                    BuildPluginsPage(scope),
                    BuildSecurityPage(scope),
                    BuildBackupPage(scope),
                },
            },
        }, "PageScroll");
        root.Children.Add(PageScroll);

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>Spodní lišta – chybové hlášení, verze a tlačítka</summary>
    private Control BuildFooter(NameScope scope)
    {
        // No text is set here, so the error line starts empty. As the first child of the footer
        // StackPanel it sits above the version and button row.
        ErrorText = Named(scope, new TextBlock { Classes = { "error" } }, "ErrorText");
        // Docked left inside the inner DockPanel. The button StackPanel is the last child there,
        // so it takes the remaining width to the right.
        VersionText = Named(scope, new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Left,
            Classes = { "muted" },
            VerticalAlignment = VerticalAlignment.Center,
        }, "VersionText");

        // IsDefault makes Enter click Save, and IsCancel on the Cancel button makes Escape click
        // Cancel. Neither button goes through Named, so neither has a field or name-scope entry,
        // and its AutomationId is set directly instead.
        var saveButton = new Button
        {
            Content = "Save",
            IsDefault = true,
            Classes = { "dialog", "accent" },
            [AutomationProperties.AutomationIdProperty] = "Save",
        };
        // Saving runs through Save_Click; this builder only wires it.
        saveButton.Click += Save_Click;
        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            Classes = { "dialog" },
            [AutomationProperties.AutomationIdProperty] = "Cancel",
        };
        // Cancel_Click is the only handler on the Cancel button; IsCancel routes Escape to the
        // same click.
        cancelButton.Click += Cancel_Click;

        // InitializeComponent adds this footer to the root DockPanel before the sidebar. Because
        // it is docked bottom and added first, it spans the full window width, and the sidebar and
        // pages share the area above it.
        return new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Margin = new Thickness(18, 10, 18, 18),
            Spacing = 10,
            Children =
            {
                ErrorText,
                new DockPanel
                {
                    Children =
                    {
                        VersionText,
                        new StackPanel { Classes = { "buttons" }, Children = { saveButton, cancelButton } },
                    },
                },
            },
        };
    }

    // ---------------------------------------------------------------- stránky

    /// <summary>Boční seznam stránek</summary>
    private Control BuildPageList(NameScope scope)
    {
        // Each item carries its SettingsPage value in Tag, so the chosen page can be read from the
        // selected item rather than from its index. The item order matches the order in which the
        // cards are added to the page panel.
        PageList = Named(scope, new ListBox
        {
            Classes = { "helptopics" },
            Background = Brushes.Transparent,
            SelectionMode = SelectionMode.Single,
            Items =
            {
                PageItem(SettingsPage.Appearance, GeneralIcon, "General"),
                PageItem(SettingsPage.Ai, AiIcon, "AI assistant"),
                PageItem(SettingsPage.Shared, SharedIcon, "Shared store"),
                PageItem(SettingsPage.Plugins, PluginsIcon, "Plugins"),
                PageItem(SettingsPage.Security, SecurityIcon, "Security"),
                PageItem(SettingsPage.Backup, BackupIcon, "Backup & transfer"),
            },
        }, "PageList");
        // Items are added first and none is selected while building, so this hookup does not fire
        // for the list's initial contents.
        PageList.SelectionChanged += Page_Changed;

        // The sidebar is docked left with a fixed width of 210. The page ScrollViewer, added last
        // to the root, fills what remains.
        var sidebar = new Border
        {
            [DockPanel.DockProperty] = Dock.Left,
            Width = 210,
            Padding = new Thickness(0, 10, 0, 10),
            Child = PageList,
        };
        // The background follows the SidebarBackgroundBrush resource through BindResource, so it
        // updates when that resource changes instead of being read once.
        BindResource(sidebar, Border.BackgroundProperty, "SidebarBackgroundBrush");
        return sidebar;
    }

    /// <summary>Stránka Obecné – motiv, písmo, menu, start a spojení</summary>
    private Border BuildAppearancePage(NameScope scope)
    {
        // The three theme buttons share the group name "theme", so checking one unchecks the
        // others. All three raise Theme_Changed. Switching from Light to Dark therefore calls the
        // handler twice: once for Light becoming unchecked and once for Dark becoming checked.
        ThemeSystem = Named(scope, new RadioButton
        {
            GroupName = "theme",
            Content = IconLabel(ThemeSystemIcon, "Auto (system)"),
        }, "ThemeSystem");
        ThemeSystem.IsCheckedChanged += Theme_Changed;
        ThemeLight = Named(scope, new RadioButton
        {
            GroupName = "theme",
            Content = IconLabel(ThemeLightIcon, "Light"),
        }, "ThemeLight");
        ThemeLight.IsCheckedChanged += Theme_Changed;
        ThemeDark = Named(scope, new RadioButton
        {
            GroupName = "theme",
            Content = IconLabel(ThemeDarkIcon, "Dark"),
        }, "ThemeDark");
        ThemeDark.IsCheckedChanged += Theme_Changed;

        // The font-size group works like the theme group: the three buttons exclude each other
        // through "font", and each raises Font_Changed, including when it becomes unchecked.
        FontNormal = Named(scope, new RadioButton { GroupName = "font", Content = "Normal" }, "FontNormal");
        FontNormal.IsCheckedChanged += Font_Changed;
        FontLarge = Named(scope, new RadioButton { GroupName = "font", Content = "Large" }, "FontLarge");
        FontLarge.IsCheckedChanged += Font_Changed;
        FontExtraLarge = Named(scope, new RadioButton { GroupName = "font", Content = "Extra large" }, "FontExtraLarge");
        FontExtraLarge.IsCheckedChanged += Font_Changed;

        // Unlike theme and font, the two menu buttons get no IsCheckedChanged handler here, so
        // picking one triggers nothing at once in this code; only their IsChecked state changes.
        MenuRibbon = Named(scope, new RadioButton
        {
            GroupName = "menu",
            Content = IconLabel(MenuRibbonIcon, "Ribbon"),
        }, "MenuRibbon");
        MenuClassic = Named(scope, new RadioButton
        {
            GroupName = "menu",
            Content = IconLabel(MenuClassicIcon, "Classic compact menu"),
        }, "MenuClassic");

        // This box is not wrapped by Choices, so it sets its own grid row 3 and column 1 to line
        // up with the "On start" label.
        SkipSessionRestoreBox = Named(scope, new CheckBox
        {
            [Grid.RowProperty] = 3,
            [Grid.ColumnProperty] = 1,
            Content = "Do not reopen the connections and tabs of the last session",
            [ToolTip.TipProperty] = "The application starts empty. Connect with Connect (Ctrl+O)",
        }, "SkipSessionRestoreBox");
        // Placed in row 4, column 1, beside the "Connections" label.
        CheckServerStatusBox = Named(scope, new CheckBox
        {
            [Grid.RowProperty] = 4,
            [Grid.ColumnProperty] = 1,
            Content = "Show the state of the servers in the connection manager",
            [ToolTip.TipProperty] = "Whether each server responds, its replica set members and version, found out without logging in",
        }, "CheckServerStatusBox");

        // The first column is fixed at 110 for the labels, and the controls take the rest. There
        // are five Auto rows, one for each of rows 0 to 4 used by the labels and controls.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 10,
            Children =
            {
                RowLabel("Theme", 0),
                Choices(0, ThemeSystem, ThemeLight, ThemeDark),
                RowLabel("Font size", 1),
                Choices(1, FontNormal, FontLarge, FontExtraLarge),
                RowLabel("Menu", 2),
                Choices(2, MenuRibbon, MenuClassic),
                RowLabel("On start", 3),
                SkipSessionRestoreBox,
                RowLabel("Connections", 4),
                CheckServerStatusBox,
            },
        };

        // The card stacks the header above the grid with spacing 10. It is kept in AppearancePage
        // and also returned, so InitializeComponent can place it in the page panel.
        AppearancePage = Card(scope, "AppearancePage", 10, PageHeader(GeneralIcon, "General"), grid);
        return AppearancePage;
    }

    /// <summary>Stránka AI asistenta – poskytovatel, klíč, model a míra uvažování</summary>
    private Border BuildAiPage(NameScope scope)
    {
        // The two provider buttons exclude each other through the "aiprovider" group. Both call
        // AiProvider_Changed, once for the button that becomes checked and once for the one that
        // becomes unchecked.
        AiAnthropic = Named(scope, new RadioButton { GroupName = "aiprovider", Content = "Anthropic (Claude)" }, "AiAnthropic");
        AiAnthropic.IsCheckedChanged += AiProvider_Changed;
        AiOpenAi = Named(scope, new RadioButton { GroupName = "aiprovider", Content = "OpenAI" }, "AiOpenAi");
        AiOpenAi.IsCheckedChanged += AiProvider_Changed;

        // This toggle is not placed in the grid. It becomes the InnerRightContent of the key box
        // below, so it is drawn inside the box's right edge.
        AiRevealKey = Named(scope, new ToggleButton
        {
            Classes = { "icon" },
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [ToolTip.TipProperty] = "Show / hide the key",
            Content = new MaterialIcon { Kind = RevealKeyIcon, Width = 14, Height = 14 },
        }, "AiRevealKey");
        // AiRevealKey_Changed runs on both checking and unchecking, so one handler covers showing
        // and hiding the key.
        AiRevealKey.IsCheckedChanged += AiRevealKey_Changed;
        // While PasswordChar is set, every typed or pasted character is shown as the bullet. The
        // box sits directly in grid row 1, column 1.
        AiKeyBox = Named(scope, new TextBox
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            Classes = { "mono" },
            PasswordChar = '•',
            PlaceholderText = "Paste the API key of the provider",
            InnerRightContent = AiRevealKey,
        }, "AiKeyBox");

        // Docked right and added before the model combo in their DockPanel, so the combo, as the
        // last child, stretches over the remaining width.
        AiLoadModelsButton = Named(scope, new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Margin = new Thickness(6, 0, 0, 0),
            [ToolTip.TipProperty] = "Load the models available for this API key from the provider",
            Content = IconLabel(LoadModelsIcon, "Load models"),
        }, "AiLoadModelsButton");
        AiLoadModelsButton.Click += AiLoadModels_Click;
        // IsEditable lets a model name be typed even when it is not among the combo's items.
        AiModelBox = Named(scope, new ComboBox
        {
            IsEditable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, "AiModelBox");
        // The target is a FontFamily property, not IBrush, so BindResource passes the MonoFont
        // resource value through unchanged.
        BindResource(AiModelBox, TemplatedControl.FontFamilyProperty, "MonoFont");

        // No effort items are added here. The combo is docked left at width 160, and AiStatus
        // beside it fills the rest of the row and wraps.
        AiEffortBox = Named(scope, new ComboBox
        {
            [DockPanel.DockProperty] = Dock.Left,
            Width = 160,
            [ToolTip.TipProperty] = "How much the model thinks before answering: higher = better answers to hard questions, but slower and more expensive",
        }, "AiEffortBox");
        AiStatus = Named(scope, new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, "AiStatus");

        // Four Auto rows hold provider, key, model and effort. The model and effort rows wrap
        // their controls in DockPanels that set grid row and column themselves.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 10,
            Children =
            {
                RowLabel("Provider", 0),
                Choices(0, AiAnthropic, AiOpenAi),
                RowLabel("API key", 1),
                AiKeyBox,
                RowLabel("Model", 2),
                new DockPanel
                {
                    [Grid.RowProperty] = 2,
                    [Grid.ColumnProperty] = 1,
                    Children = { AiLoadModelsButton, AiModelBox },
                },
                RowLabel("Effort", 3),
                new DockPanel
                {
                    [Grid.RowProperty] = 3,
                    [Grid.ColumnProperty] = 1,
                    Children = { AiEffortBox, AiStatus },
                },
            },
        };

        // The card holds the header, the grid and a trailing note, spaced 10 apart.
        AiPage = Card(scope, "AiPage", 10, PageHeader(AiIcon, "AI assistant"), grid,
            NoteText("The API key is stored encrypted with your password. The assistant only reads data (find, aggregate, count, distinct); changes it only proposes as a command you run yourself. Your questions and collection schemas (field names and types) are sent to the provider; documents and values only after you allow it in the chat."));
        return AiPage;
    }

    /// <summary>Stránka sdíleného úložiště spojení</summary>
    private Border BuildSharedPage(NameScope scope)
    {
        // The enable box is added to the card outside the fields panel, so it stays usable while
        // the fields below are disabled by their binding to it.
        SharedEnabledBox = Named(scope, new CheckBox
        {
            Content = "Store and load shared connections in MongoDB",
            Margin = new Thickness(0, 0, 0, 6),
        }, "SharedEnabledBox");
        // Wrapping plus a minimum height of 44 gives a long connection string room over several
        // lines.
        SharedConnectionStringBox = Named(scope, new TextBox
        {
            Classes = { "mono" },
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 44,
            Margin = new Thickness(0, 0, 0, 6),
        }, "SharedConnectionStringBox");
        // Database and collection are plain text boxes. They sit side by side in a grid whose
        // columns "*,12,*" give two equal halves with a 12-wide empty gap column between them.
        SharedDatabaseBox = Named(scope, new TextBox(), "SharedDatabaseBox");
        SharedCollectionBox = Named(scope, new TextBox(), "SharedCollectionBox");

        // Docked right and added before the password box in the same DockPanel, so the password
        // box fills the width left of it.
        ChangeTeamPasswordButton = Named(scope, new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "Change…",
            Margin = new Thickness(6, 0, 0, 0),
            [ToolTip.TipProperty] = "Re-encrypt the shared store with a new team password (requires a loaded shared store)",
        }, "ChangeTeamPasswordButton");
        ChangeTeamPasswordButton.Click += ChangeTeamPassword_Click;
        // The revealPasswordButton style class is the Avalonia theme's class that adds a
        // show-password button to a masked TextBox, unlike the key box, which uses its own toggle.
        SharedPasswordBox = Named(scope, new TextBox
        {
            PasswordChar = '•',
            Classes = { "revealPasswordButton" },
        }, "SharedPasswordBox");

        // This button has no field and no name-scope entry; only its AutomationId identifies it.
        var browseCaButton = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "Browse…",
            [AutomationProperties.AutomationIdProperty] = "BrowseCa",
            Margin = new Thickness(6, 0, 0, 0),
        };
        // BrowseCa_Click is the only link between this button and the CA file box below.
        browseCaButton.Click += BrowseCa_Click;
        // As the last child of its DockPanel, the CA path box takes the width left of the Browse
        // button.
        SharedCaFileBox = Named(scope, new TextBox(), "SharedCaFileBox");

        // This checkbox sits inside the fields panel, so it is disabled together with the other
        // fields while sharing is off.
        SharedInsecureBox = Named(scope, new CheckBox
        {
            Content = "TLS: do not validate the server certificate (tlsInsecure)",
            Margin = new Thickness(0, 0, 0, 6),
        }, "SharedInsecureBox");

        // Docked left, so TestResult next to it fills the rest of the row and wraps long messages.
        TestButton = Named(scope, new Button
        {
            [DockPanel.DockProperty] = Dock.Left,
            Content = IconLabel(TestIcon, "Test"),
        }, "TestButton");
        TestButton.Click += Test_Click;
        TestResult = Named(scope, new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, "TestResult");

        // Every child of this panel, including the Test button and the Change button, inherits the
        // disabled state from the IsEnabled binding below.
        var fields = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                FieldLabel("Connection string"),
                SharedConnectionStringBox,
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                    Margin = new Thickness(0, 0, 0, 6),
                    Children =
                    {
                        new StackPanel { Children = { FieldLabel("Database"), SharedDatabaseBox } },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 2,
                            Children = { FieldLabel("Collection"), SharedCollectionBox },
                        },
                    },
                },
                FieldLabel("Team password"),
                new DockPanel
                {
                    Margin = new Thickness(0, 0, 0, 6),
                    Children = { ChangeTeamPasswordButton, SharedPasswordBox },
                },
                FieldLabel("CA certificate (PEM, optional)"),
                new DockPanel
                {
                    Margin = new Thickness(0, 0, 0, 6),
                    Children = { browseCaButton, SharedCaFileBox },
                },
                SharedInsecureBox,
                new DockPanel { Children = { TestButton, TestResult } },
                NoteText("Shared connections are fully encrypted in MongoDB with the team password (AES-256-GCM). The team password is saved in your local settings, encrypted with your password. An empty store is initialized with the team password on first use.",
                    new Thickness(0, 8, 0, 0)),
            },
        };
        // pole jsou dostupná jen při zapnutém sdíleném úložišti
        fields.Bind(IsEnabledProperty, new Binding(nameof(CheckBox.IsChecked)) { Source = SharedEnabledBox });

        // The header gets its own bottom margin of 6 because this card uses a spacing of only 4
        // between its children.
        var header = PageHeader(SharedIcon, "Shared connection store (MongoDB)");
        header.Margin = new Thickness(0, 0, 0, 6);

        // Card order here is header, enable box, then the bound fields panel.
        SharedPage = Card(scope, "SharedPage", 4, header, SharedEnabledBox, fields);
        return SharedPage;
    }

    /// <summary>Stránka pluginů</summary>
    private Border BuildPluginsPage(NameScope scope)
    {
        // The folder text is created empty, in small muted style.
        PluginsFolderText = Named(scope, new TextBlock
        {
            Classes = { "muted", "small" },
            TextWrapping = TextWrapping.Wrap,
        }, "PluginsFolderText");
        // The plugins panel starts with no children.
        PluginsPanel = Named(scope, new StackPanel { Spacing = 10 }, "PluginsPanel");

        // The card stacks header, folder text and plugins panel with spacing 8.
        PluginsPage = Card(scope, "PluginsPage", 8, PageHeader(PluginsIcon, "Plugins"), PluginsFolderText, PluginsPanel);
        return PluginsPage;
    }

    /// <summary>Stránka zabezpečení – heslo a způsob ochrany</summary>
    private Border BuildSecurityPage(NameScope scope)
    {
        // Created without text.
        SecurityText = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
        }, "SecurityText");

        // Opens the password change through ChangePassword_Click.
        ChangePasswordButton = Named(scope, new Button { Content = "Change password…" }, "ChangePasswordButton");
        ChangePasswordButton.Click += ChangePassword_Click;
        // This button gets no Content here, so its caption is not fixed by this builder.
        SwitchProtectionButton = Named(scope, new Button(), "SwitchProtectionButton");
        SwitchProtectionButton.Click += SwitchProtection_Click;

        // The note's text block starts empty and wraps inside the framed Border.
        ProtectionNoteText = Named(scope, new TextBlock { TextWrapping = TextWrapping.Wrap }, "ProtectionNoteText");
        // The frame starts hidden (IsVisible false), so the note takes no space until it is made
        // visible.
        ProtectionNote = Named(scope, new Border
        {
            Classes = { "frame" },
            Padding = new Thickness(10, 8, 10, 8),
            IsVisible = false,
            Child = new DockPanel
            {
                Children =
                {
                    new MaterialIcon
                    {
                        // The icon is docked left and aligned to the top with a 1-unit top margin,
                        // so it stays beside the first line when the note wraps over several
                        // lines.
                        [DockPanel.DockProperty] = Dock.Left,
                        Kind = NoteIcon,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 1, 8, 0),
                    },
                    ProtectionNoteText,
                },
            },
        }, "ProtectionNote");

        // The two buttons share a horizontal row between the description and the hidden note.
        SecurityPage = Card(scope, "SecurityPage", 8, PageHeader(SecurityIcon, "Security"), SecurityText,
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { ChangePasswordButton, SwitchProtectionButton },
            },
            ProtectionNote);
        return SecurityPage;
    }

    /// <summary>Stránka zálohy a přenosu nastavení</summary>
    private Border BuildBackupPage(NameScope scope)
    {
        // Neither backup button goes through Named; each is identified only by its AutomationId
        // and its click handler.
        var exportButton = new Button
        {
            [AutomationProperties.AutomationIdProperty] = "ExportSettings",
            Content = IconLabel(ExportIcon, "Export settings…"),
        };
        exportButton.Click += ExportSettings_Click;
        var importButton = new Button
        {
            [AutomationProperties.AutomationIdProperty] = "ImportSettings",
            Content = IconLabel(ImportIcon, "Import settings…"),
        };
        importButton.Click += ImportSettings_Click;

        // The card holds the header, an explanatory paragraph, the button row and a closing note,
        // spaced 10 apart.
        BackupPage = Card(scope, "BackupPage", 10, PageHeader(BackupIcon, "Backup & transfer"),
            new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "Save the settings into one encrypted file, as a backup or a transfer to another computer. It holds the local connections and folders, the shared store settings (incl. the team password), a copy of the shared connections, the AI assistant (incl. the API key) and the preferences.",
            },
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { exportButton, importButton },
            },
            NoteText("The export contains the saved settings. Save your changes in this window first. An import is saved right away and shown here."));
        return BackupPage;
    }

    // ---------------------------------------------------------------- pomocné prvky

    /// <summary>Pojmenuje prvek, nastaví mu AutomationId a zaregistruje ho v oboru jmen</summary>
    private static T Named<T>(NameScope scope, T control, string name) where T : StyledElement
    {
        // The constraint on StyledElement is what gives access to Name. The same instance is
        // returned, so a call can build, register and assign a field in one expression.
        control.Name = name;
        // Each named control gets the same string as its AutomationId, so UI automation finds it
        // by the same name as the name scope does.
        AutomationProperties.SetAutomationId(control, name);
        // Registration must happen before InitializeComponent calls scope.Complete. Avalonia's
        // NameScope rejects registrations after completion and rejects a second control under an
        // already used name.
        scope.Register(name, control);
        return control;
    }

    /// <summary>Karta stránky nastavení</summary>
    private static Border Card(NameScope scope, string name, double spacing, params Control[] children)
    {
        // The children keep the order in which they are passed. The spacing argument differs per
        // page: 4, 8 or 10.
        var content = new StackPanel { Spacing = spacing };
        content.Children.AddRange(children);
        // Cards align to the top, so a short page stays at the top of the scroll area instead of
        // being stretched.
        return Named(scope, new Border
        {
            Classes = { "card" },
            VerticalAlignment = VerticalAlignment.Top,
            Child = content,
        }, name);
    }

    /// <summary>Položka bočního seznamu stránek</summary>
    private static ListBoxItem PageItem(SettingsPage page, MaterialIconKind icon, string text) =>
        new ListBoxItem
        {
            Tag = page,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { new MaterialIcon { Kind = icon }, new TextBlock { Text = text } },
            },
        };

    /// <summary>Nadpis karty s ikonou v barvě zvýraznění</summary>
    private static StackPanel PageHeader(MaterialIconKind icon, string title)
    {
        // SystemAccentColor is a Color while Foreground is a brush property. BindResource
        // therefore wraps each colour it receives in an ImmutableSolidColorBrush, so the header
        // icon follows accent changes.
        var headerIcon = new MaterialIcon { Kind = icon };
        BindResource(headerIcon, TemplatedControl.ForegroundProperty, "SystemAccentColor");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { headerIcon, new TextBlock { Text = title, Classes = { "title" } } },
        };
    }

    /// <summary>Ikona s textem (obsah tlačítek a přepínačů)</summary>
    private static StackPanel IconLabel(MaterialIconKind icon, string text) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { new MaterialIcon { Kind = icon }, new TextBlock { Text = text } },
        };

    /// <summary>Popisek řádku v levém sloupci mřížky</summary>
    private static TextBlock RowLabel(string text, int row) =>
        new TextBlock { [Grid.RowProperty] = row, Text = text, Classes = { "label" } };

    /// <summary>Vodorovná řada voleb v pravém sloupci mřížky</summary>
    private static StackPanel Choices(int row, params Control[] items)
    {
        // The row is set from the argument and the column is always 1. For example, Choices(2,
        // MenuRibbon, MenuClassic) puts the menu buttons in row 2 to the right of the "Menu"
        // label, 18 apart.
        var panel = new StackPanel
        {
            [Grid.RowProperty] = row,
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            Spacing = 18,
        };
        // The controls are added in argument order, so they appear left to right as passed.
        panel.Children.AddRange(items);
        return panel;
    }

    /// <summary>Popisek pole nad vstupem</summary>
    private static TextBlock FieldLabel(string text) =>
        new TextBlock { Text = text, Classes = { "field" } };

    /// <summary>Drobná vysvětlující poznámka</summary>
    private static TextBlock NoteText(string text, Thickness margin = default) =>
        new TextBlock
        {
            Classes = { "muted", "small" },
            TextWrapping = TextWrapping.Wrap,
            Margin = margin,
            Text = text,
        };

    /// <summary>Naváže vlastnost na dynamický prostředek (barvu převede na štětec)</summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // GetResourceObservable pushes a new value whenever the resource under the key changes,
        // and the binding updates the property each time. The converter turns a Color into a solid
        // brush only when the target property's type is IBrush. For example, SystemAccentColor on
        // Foreground becomes a brush, while the MonoFont value for FontFamily, or a resource that
        // is already a brush, passes through unchanged.
        control.Bind(property, control.GetResourceObservable(key, value =>
            value is Color color && property.PropertyType == typeof(IBrush)
                ? new ImmutableSolidColorBrush(color)
                : value));
    }
}
