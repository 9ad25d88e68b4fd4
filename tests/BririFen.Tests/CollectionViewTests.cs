/*
 * UI tests of CollectionView against the shared server. Each test seeds its own database, opens
 * the collection tab and drives it through its public controls and dialogs. Covered are paging and
 * querying, the table, tree and JSON modes, insert, edit, cell edit and delete, quick filters,
 * frozen and extra-row fields, CSV export and typed import, and restoring tabs at the next start.
 * The helpers below seed a window (ShowAsync), open a tab directly (OpenAsync) or by double-click
 * in the explorer (OpenFromExplorerAsync), and read or select rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BririFen.Services;
using BririFen.Services.Csv;
using BririFen.ViewModels;
using BririFen.Views;
using BririFen.Views.Controls;
using BririFen.Views.Editors;
using MongoDB.Bson;
using MongoDB.Driver;
using static BririFen.Tests.Ui;

namespace BririFen.Tests;

public class CollectionViewTests
{
    [Fact]
    public Task Opens_from_the_explorer_queries_pages_and_switches_modes() => Ui.Run(async () =>
    {
        // 60 documents with the default page size (index 0) give a first page of 50.
        var (window, db, _) = await ShowAsync(Enumerable.Range(1, 60).Select(i => new BsonDocument
            { ["_id"] = i, ["n"] = i, ["group"] = i % 2 == 0 ? "even" : "odd", ["inner"] = new BsonDocument("k", i) }));
        var view = await OpenFromExplorerAsync(window, db, "items");
        // Opening the same collection again brings back the existing tab instead of adding one.
        await OpenFromExplorerAsync(window, db, "items");
        Assert.Single(window.Tabs.Items);
        await Until(() => view.PageInfo.Text == "1-50 of 60");
        Assert.Equal(0, view.PageSizeBox.SelectedIndex);
        // Columns follow the field order of the documents.
        Assert.Equal(["_id", "n", "group", "inner"], view.Table.Columns.Select(c => c.Header));

        Click(view.NextButton);
        await Until(() => view.PageInfo.Text == "51-60 of 60");
        Assert.False(view.NextButton.IsEnabled);

        // The order of arguments is filter, sort, projection. Half of the 60 documents are even,
        // sorted by n descending, and the projection keeps _id and n, so the first row has n = 60.
        view.SetQuery("{ group: 'even' }", "{ n: -1 }", "{ n: 1 }");
        await Until(() => view.PageInfo.Text == "1-30 of 30");
        Assert.Equal(["_id", "n"], view.Table.Columns.Select(c => c.Header));
        Assert.Equal(60, Items(view)[0]["n"]);

        view.TreeMode.IsChecked = true;
        var rows = (IList<BsonTreeNode>)view.DocTree.ItemsSource!;
        Assert.Equal((30, false, true), (rows.Count, view.Table.IsVisible, view.TreePanel.IsVisible));
        // Expand puts the document's field rows right after it in the same list, so the second
        // document, "(2) 58", moves to fourth place.
        rows[0].Expand(rows);
        Assert.Equal(["(1) 60", "_id", "n", "(2) 58"], rows.Take(4).Select(r => r.Key));

        view.JsonMode.IsChecked = true;
        Assert.False(view.TreePanel.IsVisible);
        Assert.StartsWith("[{", view.JsonText.Json);

        // The filter is cut short, so reloading reports a query error in the status line.
        view.FilterBox.Json = "{ group: ";
        await view.ReloadAsync();
        Assert.StartsWith("Query error:", view.StatusLine.Text);
        window.Close();
    });

    [Fact]
    public Task Inserts_edits_a_document_and_a_cell_and_deletes_the_selected() => Ui.Run(async () =>
    {
        var (window, db, _) = await ShowAsync([new BsonDocument { ["_id"] = 1, ["name"] = "a" }, new BsonDocument { ["_id"] = 2, ["name"] = "b" }]);
        var view = await OpenAsync(window, db, "items");
        var items = StandIn.Client.GetDatabase(db).GetCollection<BsonDocument>("items");

        // InsertAsync finishes only when its dialog closes, so it is awaited after the dialog has
        // been filled in.
        var insert = view.InsertAsync();
        var dialog = await Until(() => window.OwnedWindows.OfType<DocumentWindow>().FirstOrDefault());
        // Text that does not parse keeps the dialog open and shows a visible error instead of
        // inserting.
        Editor(dialog).Json = "{ _id: 3, name: ";
        Click(Button(dialog, "Insert"));
        await Until(() => dialog.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Classes.Contains("error") && t.IsVisible));
        Editor(dialog).Json = "{ _id: 3, name: 'c', tags: ['x'] }";
        Click(Button(dialog, "Insert"));
        await insert;
        Assert.Equal(3, Items(view).Count);

        // The inserted document is the third row. The edit dialog opens with its current JSON,
        // tags included.
        view.Table.SelectedItem = Items(view)[2];
        var edit = view.EditAsync();
        dialog = await Until(() => window.OwnedWindows.OfType<DocumentWindow>().FirstOrDefault());
        Assert.Contains("\"tags\"", Editor(dialog).Json);
        Editor(dialog).Json = "{ _id: 3, name: 'edited' }";
        Click(Button(dialog, "Save"));
        await edit;
        Assert.Equal(new BsonDocument { ["_id"] = 3, ["name"] = "edited" }, await items.Find(new BsonDocument("_id", 3)).SingleAsync());

        // The cell prompt shows the value as JSON. Typing a document replaces the string with an
        // embedded document, and NumberLong keeps 5 as Int64.
        SetCell(view, "name");
        var cell = view.EditCellAsync();
        var prompt = await Until(() => window.OwnedWindows.OfType<InputWindow>().FirstOrDefault());
        Assert.Equal("\"a\"", prompt.GetLogicalDescendants().OfType<TextBox>().First().Text);
        prompt.GetLogicalDescendants().OfType<TextBox>().First().Text = "{ first: NumberLong(5) }";
        Click(Button(prompt, "OK"));
        await cell;
        Assert.Equal(new BsonDocument("first", 5L), (await items.Find(new BsonDocument("_id", 1)).SingleAsync())["name"]);

        // Both selected rows (_id 1 and 2) are deleted after the confirmation, leaving only 3.
        view.Table.SelectedItems.Add(Items(view)[0]);
        view.Table.SelectedItems.Add(Items(view)[1]);
        var delete = view.DeleteAsync();
        Click(Button(await Until(() => window.OwnedWindows.OfType<MessageDialog>().FirstOrDefault()), "Delete"));
        await delete;
        Assert.Equal([3], (await items.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync()).Select(d => d["_id"].AsInt32));
        window.Close();
    });

    [Fact]
    public Task Pins_a_quick_filter_freezes_a_field_and_shows_one_as_an_extra_row() => Ui.Run(async () =>
    {
        string[] cities = ["Lyon", "Oslo", "lyon-sud", "Kyoto"];
        var (window, db, _) = await ShowAsync(cities.Select((c, i) => new BsonDocument { ["_id"] = i, ["name"] = "p" + i, ["city"] = c }));
        var view = await OpenAsync(window, db, "items");

        SetCell(view, "city");
        view.PinFieldItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Plain text in a pinned field matches "Lyon" and "lyon-sud" regardless of case. Text
        // starting with an operator is used as a condition, and it is combined with the main
        // filter, so $in and _id > 1 leave only 3.
        view.QuickFilters.SetText("city", "LYON");
        await view.ReloadAsync();
        Assert.Equal([0, 2], Items(view).Select(d => d["_id"].AsInt32));
        view.QuickFilters.SetText("city", "{ $in: ['Oslo', 'Kyoto'] }");
        view.FilterBox.Json = "{ _id: { $gt: 1 } }";
        await view.ReloadAsync();
        Assert.Equal([3], Items(view).Select(d => d["_id"].AsInt32));
        // The chip's × unpins the field and runs the query without its condition.
        Click(view.QuickFilters.GetLogicalDescendants().OfType<Button>().Single());
        // With the chip gone, only _id > 1 applies, which leaves _id 2 and 3.
        await Until(() => Items(view).Count == 2);
        Assert.Equal([2, 3], Items(view).Select(d => d["_id"].AsInt32));

        SetCell(view, "city");
        view.FreezeFieldItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Freezing moves city to the first column and freezes that one column.
        Assert.Equal((1, "city"), (view.Table.FrozenColumnCount, view.Table.Columns[0].Header));
        SetCell(view, "name");
        view.AddExtraRowItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The extra-row field leaves the columns and appears in the row details, which turns row
        // details on.
        Assert.Equal(["city", "_id"], view.Table.Columns.Select(c => c.Header));
        Assert.Equal(DataGridRowDetailsVisibilityMode.Visible, view.Table.RowDetailsVisibilityMode);
        window.Close();
    });

    [Fact]
    public Task Exports_every_page_to_csv_and_imports_it_with_chosen_types() => Ui.Run(async () =>
    {
        // Each field has its own type, text holds quotes, a comma and a newline, and later is null
        // only in document 60.
        var when = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var (window, db, _) = await ShowAsync(Enumerable.Range(1, 60).Select(i => new BsonDocument
        {
            ["_id"] = i, ["price"] = i + 0.5, ["when"] = when.AddDays(i), ["ok"] = i % 2 == 0,
            ["text"] = $"say \"{i}\",\nthen", ["inner"] = new BsonDocument("k", i), ["later"] = i == 60 ? BsonNull.Value : i,
        }));
        var view = await OpenAsync(window, db, "items");
        // 55 documents match _id > 5. The export must write all of them, not just the 50 on the
        // first page.
        view.SetQuery("{ _id: { $gt: 5 } }", "{ _id: -1 }", "{ _id: 1 }");
        var path = Path.Combine(Ui.NewDataDirectory(), "items.csv");
        await view.ExportCsvAsync(path);

        var target = new CollectionView(new CollectionNode(new DatabaseNode(view.Server!, db), "copy", false), window);
        window.OpenTab(target);
        var import = target.ImportCsvAsync(path);
        var dialog = await Until(() => window.OwnedWindows.OfType<CsvImportWindow>().FirstOrDefault());
        var columns = (IReadOnlyList<CsvImportColumn>)dialog.GetLogicalDescendants().OfType<DataGrid>().First().ItemsSource!;
        // Column types are guessed in order _id, price, when, ok, text, inner, later. The embedded
        // document is guessed as String, and later is Int32 despite its null.
        Assert.Equal([CsvFieldType.Int32, CsvFieldType.Double, CsvFieldType.Date, CsvFieldType.Boolean, CsvFieldType.String, CsvFieldType.String, CsvFieldType.Int32],
            columns.Select(c => c.Type));
        // later is forced to Int64 and inner is left out. Document 60 ends up with neither field,
        // since its later was null, and text keeps its quotes and newline.
        columns[6].Type = CsvFieldType.Int64;
        columns[5].IsSelected = false;
        Click(Button(dialog, "Import"));
        await import;

        var copied = await StandIn.Client.GetDatabase(db).GetCollection<BsonDocument>("copy").Find(new BsonDocument("_id", 60)).SingleAsync();
        Assert.Equal(new BsonDocument
        {
            ["_id"] = 60, ["price"] = 60.5, ["when"] = when.AddDays(60), ["ok"] = true, ["text"] = "say \"60\",\nthen",
        }, copied);
        Assert.Equal(59L, (await StandIn.Client.GetDatabase(db).GetCollection<BsonDocument>("copy").Find(new BsonDocument("_id", 59)).SingleAsync())["later"]);
        // All 55 rows were imported, and the first page shows 50 of them.
        Assert.Equal("1-50 of 55", target.PageInfo.Text);

        var failing = target.ImportCsvAsync(path);
        dialog = await Until(() => window.OwnedWindows.OfType<CsvImportWindow>().FirstOrDefault());
        ((IReadOnlyList<CsvImportColumn>)dialog.GetLogicalDescendants().OfType<DataGrid>().First().ItemsSource!)[4].Type = CsvFieldType.Int32;
        Click(Button(dialog, "Import"));
        await failing;
        Assert.StartsWith("Nothing imported: row 2, column \"text\"", target.StatusLine.Text);
        Assert.Equal("1-50 of 55", target.PageInfo.Text);
        window.Close();
    });

    [Fact]
    public Task Open_collection_tabs_come_back_at_the_next_start() => Ui.Run(async () =>
    {
        // Closing the window saves the open tab as a collection entry with its connection id,
        // database and collection.
        var (window, db, path) = await ShowAsync([new BsonDocument("_id", 1)]);
        await OpenAsync(window, db, "items");
        window.Close();
        var repository = new ConnectionRepository(path);
        var saved = Assert.Single(repository.Settings.OpenTabs);
        Assert.Equal(("collection", repository.Connections[0].Id, db, "items"), (saved.Kind, saved.ConnectionId, saved.Database, saved.Collection));

        // An entry for an unknown connection is placed first. On restore it is skipped and only
        // the valid tab opens.
        repository.Settings.OpenTabs.Insert(0, saved with { ConnectionId = "gone" });
        repository.Save();
        var again = new MainWindow(new ConnectionRepository(path));
        again.Show();
        var view = Assert.IsType<CollectionView>(again.ActiveTab);
        Assert.Equal((db, "items"), (view.DatabaseName, view.CollectionName));
        Assert.Single(again.Tabs.Items);
        again.Close();

        repository = new ConnectionRepository(path);
        // With SkipSessionRestore set, the saved tabs are ignored and no tab opens.
        repository.Settings.Preferences.SkipSessionRestore = true;
        repository.Save();
        var skipped = new MainWindow(new ConnectionRepository(path));
        skipped.Show();
        Assert.Null(skipped.ActiveTab);
        skipped.Close();
    });

    /// <summary>A main window on a fresh data folder whose one connection is the stand-in, and a database holding the documents as "items".</summary>
    static async Task<(MainWindow Window, string Database, string Settings)> ShowAsync(IEnumerable<BsonDocument> documents)
    {
        // Each test gets its own database name, so tests sharing the server do not see each
        // other's documents.
        var db = StandIn.NewDatabaseName();
        await StandIn.Client.GetDatabase(db).GetCollection<BsonDocument>("items").InsertManyAsync(documents);
        var repository = new ConnectionRepository(Path.Combine(Ui.NewDataDirectory(), "settings.json"));
        repository.Connections.Add(StandIn.Connection());
        var window = new MainWindow(repository);
        window.Show();
        // The settings path is returned so a test can reopen the same repository later.
        return (window, db, repository.FilePath);
    }

    static async Task<CollectionView> OpenAsync(MainWindow window, string db, string name)
    {
        var server = (ServerNode)window.Explorer[0];
        var view = new CollectionView(new CollectionNode(new DatabaseNode(server, db), name, false), window);
        window.OpenTab(view);
        // Waits until the first page's summary text appears.
        await Until(() => view.PageInfo.Text);
        return view;
    }

    /// <summary>Expands the server and the database in the explorer and double-clicks the collection.</summary>
    static async Task<CollectionView> OpenFromExplorerAsync(MainWindow window, string db, string name)
    {
        var server = (ServerNode)window.Explorer[0];
        // Expanding the server and then the database loads their children, which the waits below
        // pick up.
        server.IsExpanded = true;
        var database = await Until(() => server.Children.FirstOrDefault(n => n.Name == db));
        database.IsExpanded = true;
        var collection = await Until(() => database.Children.FirstOrDefault(n => n.Name == name));
        // Waits until the collection's row is created and arranged, or TranslatePoint would have
        // no valid layout to use.
        var item = await Until(() => window.ExplorerList.GetVisualDescendants().OfType<TreeViewItem>().FirstOrDefault(i => i.DataContext == collection && i.IsArrangeValid));
        // Other tests' databases on the shared stand-in can push the row below the visible part.
        item.BringIntoView();
        // Runs the scroll from BringIntoView before the row's position is measured.
        Dispatcher.UIThread.RunJobs();
        var point = item.TranslatePoint(new Point(30, 8), window)!.Value;
        // Two press-and-release pairs at one point make a double-click, which opens the
        // collection.
        for (var i = 0; i < 2; i++)
        {
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
        }
        return await Until(() => window.ActiveTab as CollectionView);
    }

    static List<BsonDocument> Items(CollectionView view) => ((IEnumerable<BsonDocument>)view.Table.ItemsSource!).ToList();

    /// <summary>
    /// Takes the first row and the named column as the current cell, which the context-menu items
    /// and EditCellAsync act on. RunJobs lets the selection settle, and the assertion makes a
    /// missed selection fail here.
    /// </summary>
    static void SetCell(CollectionView view, string field)
    {
        view.Table.SelectedItem = Items(view)[0];
        view.Table.CurrentColumn = view.Table.Columns.First(c => (string)c.Header! == field);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(field, (string?)view.Table.CurrentColumn?.Header);
    }

    static JsonEditor Editor(Window dialog) => dialog.GetLogicalDescendants().OfType<JsonEditor>().First();
}
