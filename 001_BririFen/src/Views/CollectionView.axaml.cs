/*
 * Builds the collection tab's whole interface in code rather than from markup: query editors for
 * filter, sort and projection, a pager and toolbar, context menus, and three result views stacked
 * in one panel under a busy overlay, with an AI chat row below a splitter. Each control that other
 * code reaches is created through Named, which sets its name and automation id and registers it in
 * a NameScope. The scope is attached to the view and completed only after the whole tree exists.
 * Small static helpers attach click handlers, icons and automation ids while the tree is built.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Material.Icons;
using Material.Icons.Avalonia;
using BririFen.Services;
using BririFen.Services.Ai;
using BririFen.ViewModels;
using BririFen.Views.Controls;
using BririFen.Views.Editors;

namespace BririFen.Views;

public partial class CollectionView : UserControl, ITabContent, ICollectionAiHost, IDisposable
{
    /// <summary>
    /// Each of these is assigned once in InitializeComponent; until that runs they hold null
    /// despite the null-forgiving initializer.
    /// </summary>
    internal JsonEditor FilterBox = null!;
    internal JsonEditor SortBox = null!;
    internal JsonEditor ProjectionBox = null!;
    internal Button PrevButton = null!;
    internal TextBlock PageInfo = null!;
    internal Button NextButton = null!;
    internal ComboBox PageSizeBox = null!;
    internal RadioButton TableMode = null!;
    internal RadioButton TreeMode = null!;
    internal RadioButton JsonMode = null!;
    internal Button QuickFilterButton = null!;
    internal QuickFilterBar QuickFilters = null!;
    internal TextBlock StatusLine = null!;
    internal Grid ContentGrid = null!;
    internal DataGrid Table = null!;
    internal MenuItem AddExtraRowItem = null!;
    internal MenuItem RemoveExtraRowItem = null!;
    internal MenuItem PinFieldItem = null!;
    internal MenuItem FreezeFieldItem = null!;
    internal Separator ExtraRowSeparator = null!;
    internal MenuItem CopyValueItem = null!;
    internal MenuItem CopySelectedItem = null!;
    internal MenuItem CopyPageItem = null!;
    internal MenuItem EditCellItem = null!;
    internal MenuItem EditItem = null!;
    internal MenuItem DeleteItem = null!;
    internal DockPanel TreePanel = null!;
    internal ListBox DocTree = null!;
    internal JsonEditor JsonText = null!;
    internal Border BusyOverlay = null!;
    internal GridSplitter AiSplitter = null!;
    internal AiChatPanel AiPanel = null!;
    internal ToggleButton AiToggle = null!;

    /// <summary>
    /// The table, tree panel, JSON editor and busy overlay share the single cell of row 0; the
    /// first three start hidden, and the overlay, added last, draws over them when it is shown.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        FilterBox = Named(scope, new JsonEditor
        {
            IsSingleLine = true,
            Mode = QueryEditorMode.Filter,
            Watermark = "{ status: \"active\" }",
            MaxHeight = 140
        }, "FilterBox");
        SortBox = Named(scope, new JsonEditor
        {
            IsSingleLine = true,
            Mode = QueryEditorMode.Sort,
            Watermark = "{ _id: -1 }",
            MaxHeight = 140
        }, "SortBox");
        ProjectionBox = Named(scope, new JsonEditor
        {
            IsSingleLine = true,
            Mode = QueryEditorMode.Projection,
            Watermark = "{ name: 1 }",
            MaxHeight = 140
        }, "ProjectionBox");

        var queryGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,3*,Auto,*,Auto,*,Auto"),
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Filter" },
                new Border
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "editorframe" },
                    [ToolTip.TipProperty] = "e.g. { status: \"active\", created: { $gte: ISODate(\"2026-01-01\") } }. Enter or Ctrl+R runs the query, Ctrl+Space suggests fields and operators",
                    Child = FilterBox
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "label" },
                    Text = "Sort",
                    Margin = new Thickness(12, 0, 6, 0)
                },
                new Border
                {
                    [Grid.ColumnProperty] = 3,
                    Classes = { "editorframe" },
                    Child = SortBox
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 4,
                    Classes = { "label" },
                    Text = "Projection",
                    Margin = new Thickness(12, 0, 6, 0)
                },
                new Border
                {
                    [Grid.ColumnProperty] = 5,
                    Classes = { "editorframe" },
                    Child = ProjectionBox
                },
                Automation(Clicked(new Button
                {
                    [Grid.ColumnProperty] = 6,
                    Margin = new Thickness(10, 0, 0, 0),
                    Classes = { "accent" },
                    VerticalAlignment = VerticalAlignment.Top,
                    [ToolTip.TipProperty] = "Run query (Ctrl+R / F5 / Enter)",
                    Content = IconLabel(MaterialIconKind.Play, "Run")
                }, Run_Click), "Run")
            }
        };

        PrevButton = Named(scope, Clicked(new Button
        {
            Classes = { "icon" },
            [ToolTip.TipProperty] = "Previous page",
            Content = Icon(MaterialIconKind.ChevronLeft)
        }, Prev_Click), "PrevButton");
        PageInfo = Named(scope, new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
            MinWidth = 170,
            TextAlignment = TextAlignment.Center
        }, "PageInfo");
        NextButton = Named(scope, Clicked(new Button
        {
            Classes = { "icon" },
            [ToolTip.TipProperty] = "Next page",
            Content = Icon(MaterialIconKind.ChevronRight)
        }, Next_Click), "NextButton");

        PageSizeBox = Named(scope, new ComboBox
        {
            Margin = new Thickness(8, 0, 0, 0),
            Width = 90
        }, "PageSizeBox");
        PageSizeBox.SelectionChanged += PageSize_Changed;
        ToolTip.SetTip(PageSizeBox, "Documents per page");
        foreach (var size in new[] { "50", "100", "200", "500", "1000" })
            PageSizeBox.Items.Add(new ComboBoxItem { Content = size });
        // Selected once the sizes are there: an index set on the empty box is dropped.
        PageSizeBox.SelectedIndex = 0;

        var toggleTheme = Application.Current?.FindResource(typeof(ToggleButton)) as ControlTheme;
        TableMode = Named(scope, ModeButton(toggleTheme, MaterialIconKind.Table, "Table"), "TableMode");
        TreeMode = Named(scope, ModeButton(toggleTheme, MaterialIconKind.FileTree, "Tree"), "TreeMode");
        JsonMode = Named(scope, ModeButton(toggleTheme, MaterialIconKind.CodeJson, "JSON"), "JsonMode");

        QuickFilterButton = Named(scope, Clicked(new Button
        {
            [ToolTip.TipProperty] = "Pin a field as a quick filter: a search box above the table for this collection (Ctrl+F). Also right-click a column.",
            Content = IconLabel(MaterialIconKind.Pin, "Quick filter")
        }, QuickFilter_Click), "QuickFilterButton");

        AiToggle = Named(scope, new ToggleButton
        {
            Margin = new Thickness(6, 0, 0, 0),
            [ToolTip.TipProperty] = "Show the AI assistant's chat about this collection",
            Content = IconLabel(MaterialIconKind.Creation, "AI")
        }, "AiToggle");

        var csvButton = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Margin = new Thickness(6, 0, 0, 0),
            [ToolTip.TipProperty] = "Export the documents (the current filter and sort) to a CSV file, or import a CSV file into this collection",
            Flyout = new MenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                Items =
                {
                    Automation(Item("Export to CSV…", null, ExportCsv_Click, MaterialIconKind.FileExport), "ExportCsv"),
                    Automation(Item("Import from CSV…", null, ImportCsv_Click, MaterialIconKind.FileImport), "ImportCsv")
                }
            },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    Icon(MaterialIconKind.FileDelimited),
                    new TextBlock { Text = "CSV" },
                    new MaterialIcon { Kind = MaterialIconKind.ChevronDown, Classes = { "muted" } }
                }
            }
        };

        var pagerBar = new DockPanel
        {
            LastChildFill = false,
            Children =
            {
                PrevButton,
                PageInfo,
                NextButton,
                PageSizeBox,
                new Border { Classes = { "vseparator" } },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Children = { TableMode, TreeMode, JsonMode }
                },
                new Border { Classes = { "vseparator" } },
                QuickFilterButton,
                AiToggle,
                ToolbarButton("CopyCollection",
                    "Copy the collection (or documents matching the filter) to another collection / database / server",
                    MaterialIconKind.DatabaseExport, "Copy collection to…", CopyCollection_Click),
                csvButton,
                ToolbarButton("Paste", "Paste documents from the clipboard (Ctrl+V)",
                    MaterialIconKind.ContentPaste, "Paste", Paste_Click),
                ToolbarButton("CopySelected", "Copy selected documents as JSON (table: Ctrl+Shift+C, tree: Ctrl+C)",
                    MaterialIconKind.ContentCopy, "Copy", CopySelected_Click),
                ToolbarButton("Insert", "Insert a new document (Ctrl+N)",
                    MaterialIconKind.Plus, "Insert", Insert_Click)
            }
        };

        QuickFilters = Named(scope, new QuickFilterBar { Margin = new Thickness(0, 0, 0, -4) }, "QuickFilters");

        StatusLine = Named(scope, new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis }, "StatusLine");

        AddExtraRowItem = Named(scope, Item(null, null, AddExtraRow_Click, MaterialIconKind.TableRowPlusAfter), "AddExtraRowItem");
        RemoveExtraRowItem = Named(scope, Item(null, null, RemoveExtraRow_Click, MaterialIconKind.TableRowRemove), "RemoveExtraRowItem");
        PinFieldItem = Named(scope, Item(null, null, PinField_Click, MaterialIconKind.Pin), "PinFieldItem");
        FreezeFieldItem = Named(scope, Item(null, null, FreezeField_Click, MaterialIconKind.Snowflake), "FreezeFieldItem");
        ExtraRowSeparator = Named(scope, new Separator(), "ExtraRowSeparator");
        CopyValueItem = Named(scope, Item("Copy cell value", "Ctrl+C", CopyValue_Click, MaterialIconKind.ContentCopy), "CopyValueItem");
        CopySelectedItem = Named(scope, Item("Copy selected documents (JSON)", "Ctrl+Shift+C", CopySelected_Click), "CopySelectedItem");
        CopyPageItem = Named(scope, Item("Copy all documents on page", null, CopyPage_Click), "CopyPageItem");
        EditCellItem = Named(scope, Item("Edit cell", "F2", EditCell_Click, MaterialIconKind.FormTextbox), "EditCellItem");
        EditItem = Named(scope, Item("Edit document…", "Shift+F2", Edit_Click, MaterialIconKind.Pencil), "EditItem");
        DeleteItem = Named(scope, Item("Delete selected documents", "Delete", Delete_Click, MaterialIconKind.Delete), "DeleteItem");

        var tableMenu = new ContextMenu
        {
            Items =
            {
                AddExtraRowItem,
                RemoveExtraRowItem,
                PinFieldItem,
                FreezeFieldItem,
                ExtraRowSeparator,
                CopyValueItem,
                CopySelectedItem,
                CopyPageItem,
                Automation(Item("Paste documents from clipboard", "Ctrl+V", Paste_Click, MaterialIconKind.ContentPaste), "Paste"),
                new Separator(),
                EditCellItem,
                EditItem,
                Automation(Item("Insert document…", "Ctrl+N", Insert_Click, MaterialIconKind.Plus), "Insert"),
                DeleteItem
            }
        };
        tableMenu.Opening += TableMenu_Opening;

        Table = Named(scope, new DataGrid
        {
            IsVisible = false,
            AutoGenerateColumns = false,
            Classes = { "mono" },
            Background = Brushes.Transparent,
            SelectionMode = DataGridSelectionMode.Extended,
            ClipboardCopyMode = DataGridClipboardCopyMode.None,
            CanUserSortColumns = false,
            AreRowDetailsFrozen = true,
            RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed,
            ContextMenu = tableMenu
        }, "Table");
        Table.DoubleTapped += Table_DoubleTapped;

        var treeMenu = new ContextMenu
        {
            Items =
            {
                Automation(Item("Copy document (JSON)", "Ctrl+C", CopySelected_Click, MaterialIconKind.ContentCopy), "CopySelected"),
                Automation(Item("Copy value", "Ctrl+Shift+C", CopyValue_Click), "CopyValue"),
                Automation(Item("Copy field name", null, CopyKey_Click), "CopyKey"),
                Automation(Item("Copy all documents on page", null, CopyPage_Click), "CopyPage"),
                Automation(Item("Paste documents from clipboard", "Ctrl+V", Paste_Click, MaterialIconKind.ContentPaste), "Paste"),
                new Separator(),
                Automation(Item("Edit document…", "F2", Edit_Click, MaterialIconKind.Pencil), "Edit"),
                Automation(Item("Insert document…", "Ctrl+N", Insert_Click, MaterialIconKind.Plus), "Insert"),
                Automation(Item("Delete document", "Delete", Delete_Click, MaterialIconKind.Delete), "Delete"),
                new Separator(),
                Automation(Item("Expand document", null, ExpandAll_Click, MaterialIconKind.ArrowExpandAll), "ExpandAll"),
                Automation(Item("Collapse all", null, CollapseAll_Click, MaterialIconKind.ArrowCollapseAll), "CollapseAll")
            }
        };

        DocTree = Named(scope, new ListBox
        {
            Classes = { "tree", "lined" },
            SelectionMode = SelectionMode.Multiple,
            ContextMenu = treeMenu,
            ItemTemplate = new FuncDataTemplate<BsonTreeNode>((_, _) => BuildTreeNodeRow(), true),
            Styles =
            {
                new Style(x => x.OfType<Grid>().Class("root").Descendant().OfType<TextBlock>().Class("key"))
                {
                    Setters = { new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold) }
                }
            }
        }, "DocTree");
        DocTree.DoubleTapped += DocTree_DoubleTapped;

        TreePanel = Named(scope, new DockPanel
        {
            IsVisible = false,
            Children =
            {
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "columnheader" },
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("346,520,*"),
                        Children =
                        {
                            new TextBlock { Text = "Key", Margin = new Thickness(6, 0, 0, 0) },
                            new TextBlock { [Grid.ColumnProperty] = 1, Text = "Value" },
                            new TextBlock { [Grid.ColumnProperty] = 2, Text = "Type" }
                        }
                    }
                },
                DocTree
            }
        }, "TreePanel");

        JsonText = Named(scope, new JsonEditor
        {
            IsVisible = false,
            IsReadOnly = true,
            Mode = QueryEditorMode.Document,
            ShowLineNumbers = true,
            ShowFolding = true,
            Padding = new Thickness(6, 4, 6, 4)
        }, "JsonText");

        BusyOverlay = Named(scope, new Border
        {
            Classes = { "busy" },
            IsVisible = false,
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 8,
                Children =
                {
                    new ProgressBar { IsIndeterminate = true, Width = 220 },
                    new TextBlock
                    {
                        Text = "Loading…",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Classes = { "muted" }
                    }
                }
            }
        }, "BusyOverlay");

        AiSplitter = Named(scope, new GridSplitter
        {
            [Grid.RowProperty] = 1,
            ResizeDirection = GridResizeDirection.Rows,
            Height = 4,
            IsVisible = false
        }, "AiSplitter");

        AiPanel = Named(scope, new AiChatPanel { [Grid.RowProperty] = 2 }, "AiPanel");

        ContentGrid = Named(scope, new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto,Auto"),
            Children =
            {
                new Panel { Children = { Table, TreePanel, JsonText, BusyOverlay } },
                AiSplitter,
                AiPanel
            }
        }, "ContentGrid");

        Content = new DockPanel
        {
            Children =
            {
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Classes = { "toolbar" },
                    Child = new StackPanel
                    {
                        Spacing = 8,
                        Children = { queryGrid, pagerBar, QuickFilters }
                    }
                },
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Classes = { "statusbar" },
                    Child = StatusLine
                },
                ContentGrid
            }
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    private static T Named<T>(NameScope scope, T element, string name) where T : StyledElement
    {
        // The same string serves as element name, scope key and automation id, so a control is
        // found under one key both by name lookup and by UI automation.
        element.Name = name;
        scope.Register(name, element);
        AutomationProperties.SetAutomationId(element, name);
        return element;
    }

    private static T Automation<T>(T element, string automationId) where T : StyledElement
    {
        AutomationProperties.SetAutomationId(element, automationId);
        return element;
    }

    private static T Clicked<T>(T button, EventHandler<RoutedEventArgs> handler) where T : Button
    {
        button.Click += handler;
        return button;
    }

    private static MaterialIcon Icon(MaterialIconKind kind) => new() { Kind = kind };

    private static StackPanel IconLabel(MaterialIconKind kind, string text) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children = { Icon(kind), new TextBlock { Text = text } }
    };

    private static Button ToolbarButton(string automationId, string tip, MaterialIconKind kind, string text,
        EventHandler<RoutedEventArgs> handler)
    {
        return Automation(Clicked(new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Margin = new Thickness(6, 0, 0, 0),
            [ToolTip.TipProperty] = tip,
            Content = IconLabel(kind, text)
        }, handler), automationId);
    }

    private RadioButton ModeButton(ControlTheme? theme, MaterialIconKind kind, string text)
    {
        var button = new RadioButton
        {
            Theme = theme,
            [ToolTip.TipProperty] = text,
            Content = IconLabel(kind, text)
        };
        // The event fires when a button is checked and also when it is unchecked, so switching
        // modes can raise the handler once for each of the two buttons.
        button.IsCheckedChanged += Mode_Changed;
        return button;
    }

    private static MenuItem Item(string? header, string? gesture, EventHandler<RoutedEventArgs> handler,
        MaterialIconKind? icon = null)
    {
        var item = new MenuItem();
        // A null header or gesture leaves that property unset, as for the four table menu items
        // built here without text.
        if (header != null)
            item.Header = header;
        if (gesture != null)
            item.InputGesture = KeyGesture.Parse(gesture);
        item.Click += handler;
        if (icon is { } kind)
            item.Icon = Icon(kind);
        return item;
    }
}
