using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Tests;

public class ExplorerTests
{
    static readonly ServerNode Server = new(new SavedConnection { Name = "s", ConnectionString = "mongodb://127.0.0.1:1" });

    [Fact]
    public void Droppable_keeps_the_droppable_kinds_once_and_skips_what_a_selected_database_takes_along()
    {
        var shop = new DatabaseNode(Server, "shop");
        var other = new DatabaseNode(Server, "other");
        var orders = new CollectionNode(shop, "orders", false);
        var users = new UsersGroupNode(shop);
        var alice = new UserNode(users, "alice");
        var logs = new CollectionNode(other, "logs", false);
        var view = new CollectionNode(other, "recent", true);
        var bucket = new BucketNode(other, "fs");
        var bob = new UserNode(new UsersGroupNode(other), "bob");

        var nodes = ExplorerActions.Droppable([Server, shop, orders, users, alice, logs, logs, view, bucket, bob]);

        Assert.Equal<ExplorerNode>([shop, logs, view, bucket, bob], nodes);
        Assert.Equal("1 database, 1 collection, 1 view, 1 bucket and 1 user", ExplorerActions.DescribeDrop(nodes));
        Assert.Equal("2 collections", ExplorerActions.DescribeDrop([orders, logs]));
        Assert.Equal("2 views and 1 user", ExplorerActions.DescribeDrop([view, view, bob]));
    }

    [Theory]
    [InlineData("ord", "orders", true)]
    [InlineData("ORD", "orders", true)]
    [InlineData("der", "orders", true)]
    [InlineData("o*s", "orders", true)]
    [InlineData("o*", "logs", false)]
    [InlineData("or*", "colors", false)]
    [InlineData("a.b", "axb", false)]
    public void The_filter_matches_anywhere_without_a_star_and_the_whole_name_with_one(string filter, string name, bool match)
    {
        var context = new ExplorerContext();
        context.SetFilter(filter);
        Assert.Equal(match, context.Matcher!(name));
        context.SetFilter("  ");
        Assert.Null(context.Matcher);
    }

    [Fact]
    public Task Filtering_the_explorer_shows_the_matches_with_the_path_to_them() => Ui.Run(async () =>
    {
        var dir = Ui.NewDataDirectory();
        var repository = new ConnectionRepository(Path.Combine(dir, "settings.json"));
        repository.Connections.Add(new SavedConnection { Name = "local", ConnectionString = "mongodb://127.0.0.1:1" });
        var window = new MainWindow(repository);
        window.Show();
        var server = (ServerNode)window.Explorer[0];
        var shop = new DatabaseNode(server, "shop");
        var hr = new DatabaseNode(server, "hr");
        var orders = new CollectionNode(shop, "orders", false);
        var logs = new CollectionNode(shop, "logs", false);
        server.Children.Add(shop);
        server.Children.Add(hr);
        shop.Children.Add(orders);
        shop.Children.Add(logs);
        // A matching node shows all that is below it.
        var archive = new CollectionNode(hr, "orders_archive", false);
        hr.Children.Add(archive);

        window.FilterBox.Text = "ORDERS";
        // The filter applies once the typing pauses (the filter timer); wait for that, not a fixed time.
        await Eventually(() => window.FilterResult.Text == "2 matches");
        Assert.Equal([true, true, true, false, true, true], new ExplorerNode[] { server, shop, orders, logs, hr, archive }.Select(n => n.IsVisible));
        Assert.Equal("2 matches", window.FilterResult.Text);

        window.FilterBox.Text = "hr";
        await Eventually(() => window.FilterResult.Text == "1 match");
        Assert.Equal([true, false, true, true], new ExplorerNode[] { server, shop, hr, archive }.Select(n => n.IsVisible));

        window.FilterBox.Text = "";
        await Eventually(() => !window.FilterResult.IsVisible);
        Assert.True(logs.IsVisible && shop.IsVisible);
        Assert.False(window.FilterResult.IsVisible);
        window.Close();
    });

    static async Task Eventually(Func<bool> done)
    {
        for (var i = 0; i < 1500 && !done(); i++) await Task.Delay(20);
    }
}

public class ExplorerCommandTests
{
    [Fact]
    public Task The_commands_are_enabled_from_the_explorer_selection() => Ui.Run(() =>
    {
        var dir = Ui.NewDataDirectory();
        var repository = new ConnectionRepository(Path.Combine(dir, "settings.json"));
        repository.Connections.Add(new SavedConnection { Name = "local", ConnectionString = "mongodb://127.0.0.1:1" });
        var window = new MainWindow(repository);
        window.Show();
        var server = (ServerNode)window.Explorer[0];
        var shop = new DatabaseNode(server, "shop");
        var orders = new CollectionNode(shop, "orders", false);
        var recent = new CollectionNode(shop, "recent", true);
        var users = new UsersGroupNode(shop);
        server.Children.Add(shop);
        shop.Children.Add(orders);
        shop.Children.Add(recent);
        shop.Children.Add(users);

        string[] Enabled(params ExplorerNode[] selection)
        {
            window.ExplorerList.SelectedItems!.Clear();
            foreach (var node in selection) window.ExplorerList.SelectedItems.Add(node);
            var group = window.RibbonPanel.Children.OfType<StackPanel>()
                .Single(g => g.Children.OfType<TextBlock>().Any(t => t.Text == "Explorer"));
            return group.GetLogicalDescendants().OfType<Button>().Where(b => b.IsEnabled)
                .Select(b => b.GetLogicalDescendants().OfType<TextBlock>().Single().Text!).ToArray();
        }

        Assert.Equal(["Refresh"], Enabled());
        Assert.Equal(["Refresh", "Create database"], Enabled(server));
        Assert.Equal(["Refresh", "Create collection", "Drop"], Enabled(shop));
        Assert.Equal(["Refresh", "Rename collection", "Drop", "Delete all documents"], Enabled(orders));
        Assert.Equal(["Refresh", "Drop"], Enabled(recent));
        Assert.Equal(["Refresh", "Drop"], Enabled(orders, recent));
        Assert.Equal(["Refresh", "Users"], Enabled(users));
        window.Close();
    });
}

/// <summary>The explorer's commands on the stand-in, through ExplorerActions with the main window as the shell.</summary>
public class ExplorerServerTests
{
    static MainWindow Open(out ServerNode server)
    {
        var dir = Ui.NewDataDirectory();
        var repository = new ConnectionRepository(Path.Combine(dir, "settings.json"));
        repository.Connections.Add(StandIn.Connection());
        var window = new MainWindow(repository);
        window.Show();
        server = (ServerNode)window.Explorer[0];
        return window;
    }

    /// <summary>Waits for the dialog the window opens, then acts on it.</summary>
    static async Task Answer(Window owner, Action<Window> act)
    {
        for (var i = 0; i < 500 && owner.OwnedWindows.Count == 0; i++) await Task.Delay(20);
        act(owner.OwnedWindows.Last());
        for (var i = 0; i < 500 && owner.OwnedWindows.Count > 0; i++) await Task.Delay(20);
    }

    static Action<Window> Enter(string text) => d =>
    {
        d.GetLogicalDescendants().OfType<TextBox>().First().Text = text;
        Click(d, b => b.IsDefault);
    };

    static void Click(Window d, Func<Button, bool> which) =>
        d.GetLogicalDescendants().OfType<Button>().First(which).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static readonly Action<Window> Confirm = d => Click(d, b => b.IsDefault);
    static readonly Action<Window> Cancel = d => Click(d, b => b.IsCancel);

    static async Task<List<string>> CollectionNames(IMongoDatabase db) =>
        (await (await db.ListCollectionNamesAsync()).ToListAsync()).Order().ToList();

    static async Task<BsonValue> Uuid(IMongoDatabase db, string name) =>
        (await MongoCopier.GetCollectionInfoAsync(db, name, default))!["info"]["uuid"];

    [Fact]
    public Task Creates_a_database_with_its_collection_another_collection_and_renames_one() => Ui.Run(async () =>
    {
        var window = Open(out var server);
        var name = StandIn.NewDatabaseName();
        var cancelled = ExplorerActions.CreateDatabaseAsync(window, server);
        await Answer(window, Enter(name));
        await Answer(window, Cancel);
        await cancelled;
        Assert.DoesNotContain(name, await MongoMetadata.ListDatabaseNamesAsync(StandIn.Client, null));

        var creating = ExplorerActions.CreateDatabaseAsync(window, server);
        await Answer(window, Enter(name));
        await Answer(window, Enter("orders"));
        await creating;
        var database = (DatabaseNode)server.Children.Single(n => n.Name == name);

        var adding = ExplorerActions.CreateCollectionAsync(window, database);
        await Answer(window, Enter("logs"));
        await adding;
        var orders = (CollectionNode)database.Children.Single(n => n.Name == "orders");
        var renaming = ExplorerActions.RenameCollectionAsync(window, orders);
        await Answer(window, Enter("sales"));
        await renaming;

        var db = StandIn.Client.GetDatabase(name);
        Assert.Equal(["logs", "sales"], await CollectionNames(db));
        Assert.Equal(["logs", "sales", "Users"], database.Children.Select(n => n.Name));
        window.Close();
    });

    [Fact]
    public Task Drops_a_selection_at_once_closing_its_tabs_and_reports_what_failed() => Ui.Run(async () =>
    {
        var window = Open(out var server);
        string a = StandIn.NewDatabaseName(), b = StandIn.NewDatabaseName();
        var dbA = StandIn.Client.GetDatabase(a);
        foreach (var c in new[] { "one", "two", "keep", "fs.files", "fs.chunks" }) await dbA.CreateCollectionAsync(c);
        await MongoUsers.CreateUserAsync(dbA, "ghost", "pw", []);
        await StandIn.Client.GetDatabase(b).CreateCollectionAsync("x");
        await server.RefreshAsync();
        var nodeA = (DatabaseNode)server.Children.Single(n => n.Name == a);
        var nodeB = (DatabaseNode)server.Children.Single(n => n.Name == b);
        await nodeA.RefreshAsync();
        await nodeB.RefreshAsync();
        var users = nodeA.Children.OfType<UsersGroupNode>().Single();
        await users.RefreshAsync();
        var ghost = users.Children.Single();
        ExplorerActions.OpenUsers(window, nodeB.Children.OfType<UsersGroupNode>().Single());
        // The user is gone before the drop, which then fails for it alone.
        await MongoUsers.DropUserAsync(dbA, "ghost");
        ExplorerNode[] selection = [nodeA.Children.Single(n => n.Name == "one"), nodeA.Children.Single(n => n.Name == "two"),
            nodeA.Children.OfType<BucketNode>().Single(), ghost, nodeB, nodeB.Children.Single(n => n.Name == "x")];

        foreach (var node in selection) window.ExplorerList.SelectedItems!.Add(node);
        Ui.Click(Ui.Button(window.RibbonPanel, "Drop"));
        await Answer(window, d =>
        {
            var text = string.Join("\n", d.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
            Assert.Contains("Really drop 1 database, 2 collections, 1 bucket and 1 user on server \"standin\"?", text);
            Assert.Contains($"  • user ghost @ {a}", text);
            Enter("1")(d);
        });
        await Answer(window, d =>
        {
            var text = d.GetLogicalDescendants().OfType<SelectableTextBlock>().Single().Text!;
            Assert.StartsWith($"Dropped 4 of 5. Not dropped:\n\nuser ghost @ {a}: ", text);
            Confirm(d);
        });
        // Nothing dropped stays selected.
        await Ui.Until(() => window.ExplorerList.SelectedItems!.Count == 0);
        Assert.Equal("Ready", window.StatusText.Text);

        Assert.Equal(["keep"], await CollectionNames(dbA));
        Assert.DoesNotContain(b, await MongoMetadata.ListDatabaseNamesAsync(StandIn.Client, null));
        Assert.Null(window.ActiveTab);
        // A dropped database refreshes its server, not the databases below.
        Assert.Equal(1, server.Children.Count(n => n.Name == a));
        Assert.DoesNotContain(server.Children, n => n.Name == b);
        window.Close();
    });

    [Theory]
    [InlineData(CollectionEmptier.SwapFrom, true)]
    [InlineData(20, false)]
    public Task Deleting_all_documents_swaps_the_collection_from_SwapFrom_on_and_keeps_its_indexes(long count, bool swapped) => Ui.Run(async () =>
    {
        var window = Open(out var server);
        var name = StandIn.NewDatabaseName();
        var db = StandIn.Client.GetDatabase(name);
        var items = db.GetCollection<BsonDocument>("items");
        await items.Indexes.CreateOneAsync(new CreateIndexModel<BsonDocument>(new BsonDocument("k", 1)));
        for (var i = 0L; i < count; i += 20_000)
            await items.InsertManyAsync(Enumerable.Range(0, (int)Math.Min(20_000, count - i)).Select(_ => new BsonDocument()));
        var before = await Uuid(db, "items");
        var node = new CollectionNode(new DatabaseNode(server, name), "items", false);

        var deleting = ExplorerActions.DeleteAllDocumentsAsync(window, node);
        // Past 10,000 records the name must be typed.
        await Answer(window, swapped ? Enter("items") : Confirm);
        await Answer(window, d =>
        {
            Assert.Equal($"Deleted {count:N0} records from {name}.items.", d.GetLogicalDescendants().OfType<SelectableTextBlock>().Single().Text);
            Confirm(d);
        });
        await deleting;

        Assert.Equal(0, await items.CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty));
        Assert.Equal(swapped, !before.Equals(await Uuid(db, "items")));
        Assert.Equal(["_id_", "k_1"], (await (await items.Indexes.ListAsync()).ToListAsync()).Select(i => i["name"].AsString));
        Assert.Equal(["items"], await CollectionNames(db));
        window.Close();
    });

    [Fact]
    public async Task Swapping_is_refused_for_views_system_and_missing_collections()
    {
        var db = StandIn.Client.GetDatabase(StandIn.NewDatabaseName());
        await db.CreateCollectionAsync("items");
        await db.CreateViewAsync<BsonDocument, BsonDocument>("recent", "items", new EmptyPipelineDefinition<BsonDocument>());
        Assert.Null(await CollectionEmptier.CannotSwapAsync(db, "items"));
        Assert.Equal("a view", await CollectionEmptier.CannotSwapAsync(db, "recent"));
        Assert.Equal("a system collection", await CollectionEmptier.CannotSwapAsync(db, "system.profile"));
        Assert.Equal("the collection does not exist", await CollectionEmptier.CannotSwapAsync(db, "gone"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => CollectionEmptier.EmptyBySwapAsync(db, "gone"));
    }

    [Fact]
    public Task The_users_tab_lists_creates_with_roles_and_follows_a_drop_in_the_explorer() => Ui.Run(async () =>
    {
        var window = Open(out var server);
        var name = StandIn.NewDatabaseName();
        await StandIn.Client.GetDatabase(name).CreateCollectionAsync("c");
        var group = new UsersGroupNode(new DatabaseNode(server, name));
        ExplorerActions.OpenUsers(window, group, newUser: true);
        var view = Assert.IsType<UsersView>(window.ActiveTab);
        var boxes = view.GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes.Single(t => t.PlaceholderText == "User name").Text = "alice";
        boxes.Single(t => t.PlaceholderText == "Password").Text = "secret";
        var roles = (ObservableCollection<RoleRow>)view.GetLogicalDescendants().OfType<ItemsControl>().Single(c => c.ItemsSource is ObservableCollection<RoleRow>).ItemsSource!;
        // A role the server defines only on admin is granted there.
        roles.Add(new RoleRow { Db = name, Role = "clusterMonitor" });
        await view.CreateAsync();

        var alice = Assert.Single(view.Users);
        Assert.Same(alice, view.SelectedUser);
        Assert.Equal([("readWrite", name), ("clusterMonitor", "admin")], alice.Roles);
        Assert.Equal(["alice"], group.Children.Select(n => n.Name));

        ExplorerActions.OpenUsers(window, group, "alice");
        Assert.Same(view, window.ActiveTab);
        var dropping = ExplorerActions.DropUserAsync(window, (UserNode)group.Children[0]);
        await Answer(window, Confirm);
        await dropping;
        for (var i = 0; i < 100 && view.Users.Count > 0; i++) await Task.Delay(20);
        Assert.Empty(view.Users);
        Assert.Empty((await MongoUsers.ListAsync(StandIn.Client.GetDatabase(name))));
        window.Close();
    });
}
