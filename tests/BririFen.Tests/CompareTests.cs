using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;
using BririFen.Views;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Tests;

public class CompareTests
{
    static BsonDocument Doc(string json) => BsonDocument.Parse(json);

    static async Task<List<BsonDocument>> All(IMongoDatabase db, string name) =>
        await db.GetCollection<BsonDocument>(name).Find(new BsonDocument()).Sort("{ _id: 1 }").ToListAsync();

    static void Click(Control root, string text) =>
        root.GetLogicalDescendants().OfType<Button>()
            .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 1000 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public Task Compares_two_collections_from_the_explorer_and_syncs_the_selected_documents() => Ui.Run(async () =>
    {
        string left = StandIn.NewDatabaseName(), right = StandIn.NewDatabaseName();
        await StandIn.Client.GetDatabase(left).GetCollection<BsonDocument>("items").InsertManyAsync(
            [Doc("{ _id: 1, n: 'a' }"), Doc("{ _id: 2, n: 'b' }"), Doc("{ _id: 3, n: 'c', x: 1 }"), Doc("{ _id: 4, n: 'd' }")]);
        await StandIn.Client.GetDatabase(right).GetCollection<BsonDocument>("items").InsertManyAsync(
            [Doc("{ _id: 1, n: 'a' }"), Doc("{ _id: 2, n: 'b' }"), Doc("{ _id: 3, n: 'c', x: 2 }"), Doc("{ _id: 5, n: 'e' }")]);

        var dir = Ui.NewDataDirectory();
        var repository = new ConnectionRepository(Path.Combine(dir, "settings.json"));
        repository.Connections.Add(StandIn.Connection());
        var window = new MainWindow(repository);
        window.Show();
        var server = (ServerNode)window.Explorer[0];
        var database = new DatabaseNode(server, left);
        var items = new CollectionNode(database, "items", false);
        server.Children.Add(database);
        database.Children.Add(items);
        window.ExplorerList.SelectedItems!.Add(items);
        Click(window.RibbonPanel, "Compare…");

        var form = Assert.IsType<CompareView>(window.ActiveTab);
        var databaseBox = form.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.Name == "DatabaseBox");
        // The form lists the connection's databases first and then puts the typed name back.
        await Until(() => databaseBox.ItemsSource is not null);
        databaseBox.Text = right;
        Click(form, "Compare");

        var results = await FindResults(window);
        var grids = results.GetLogicalDescendants().OfType<DataGrid>().ToList();
        var compared = (ObservableCollection<CompareItem>)grids[0].ItemsSource!;
        await Until(() => compared.Count == 1 && compared[0].Entry.IsFinished && compared[0].ListedCount == 3);
        var item = compared[0];
        Assert.Equal((CompareOutcome.Different, 1L, 1L, 1L, 2L), (item.Outcome, item.OnlyLeft, item.OnlyRight, item.Different, item.Same));
        Assert.Equal(["Different 3 x", "Only left 4 ", "Only right 5 "],
            item.SnapshotDifferences().Select(d => $"{d.KindText} {d.IdText} {d.FieldsText}").Order());

        grids[0].SelectedItem = item;
        await Until(() => (grids[1].ItemsSource as IEnumerable<DocumentDifference>)?.Count() == 3);
        grids[1].SelectAll();
        var syncing = window.OwnedWindows.Count;
        Click(results, "Sync selected documents");
        await Until(() => window.OwnedWindows.Count > syncing);
        window.OwnedWindows.Last().GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The right side now holds what the left one does, and the comparison's row says so.
        await Until(() => item.Outcome == CompareOutcome.Same);
        Assert.Equal(await All(StandIn.Client.GetDatabase(left), "items"), await All(StandIn.Client.GetDatabase(right), "items"));
        Assert.Equal((0L, 0L, 0L, 3L, 0), (item.OnlyLeft, item.OnlyRight, item.Different, item.Same, item.ListedCount));
        window.Close();
    });

    static async Task<CompareResultsView> FindResults(MainWindow window)
    {
        CompareResultsView? results = null;
        await Until(() => (results = (window.ActiveTab as Control)?.GetLogicalDescendants()
            .OfType<CompareResultsView>().FirstOrDefault()) is not null);
        return results!;
    }

    [Fact]
    public Task Compares_two_databases_and_syncs_copies_drops_and_differences_both_ways() => Ui.Run(async () =>
    {
        var connection = StandIn.Connection();
        string leftName = StandIn.NewDatabaseName(), rightName = StandIn.NewDatabaseName();
        IMongoDatabase left = StandIn.Client.GetDatabase(leftName), right = StandIn.Client.GetDatabase(rightName);
        async Task Fill(IMongoDatabase db, string name, params string[] docs) =>
            await db.GetCollection<BsonDocument>(name).InsertManyAsync(docs.Select(Doc));
        await Fill(left, "same", "{ _id: 1 }", "{ _id: 2 }");
        await Fill(right, "same", "{ _id: 1 }", "{ _id: 2 }");
        await Fill(left, "leftOnly", "{ _id: 'l' }");
        await Fill(right, "rightOnly", "{ _id: 'r' }");
        await Fill(right, "dropped", "{ _id: 'd' }");
        await Fill(left, "changed", "{ _id: 1, v: 1 }", "{ _id: 2, v: 2 }");
        await Fill(right, "changed", "{ _id: 1, v: 9 }", "{ _id: 3, v: 3 }");

        var request = new CompareRequest(new CompareSide(connection, leftName, null), new CompareSide(connection, rightName, null));
        var job = new CompareJobViewModel(request);
        await job.RunAsync();
        Assert.False(job.HasErrors, job.Summary);
        Assert.Equal(["changed Different", "dropped OnlyRight", "leftOnly OnlyLeft", "rightOnly OnlyRight", "same Same"],
            job.Items.Select(i => $"{i.Name} {i.Outcome}"));
        Assert.Equal(3, job.Items.Single(i => i.Name == "changed").Differences);

        var sync = new SyncJobViewModel(
        [
            new SyncRequest(request, "leftOnly", SyncDirection.LeftToRight, SyncMode.CopyCollection),
            new SyncRequest(request, "rightOnly", SyncDirection.RightToLeft, SyncMode.CopyCollection),
            new SyncRequest(request, "dropped", SyncDirection.LeftToRight, SyncMode.DropCollection),
            new SyncRequest(request, "changed", SyncDirection.RightToLeft, SyncMode.AllDifferences),
        ]);
        await sync.RunAsync();
        Assert.All(sync.Log, e => Assert.Equal(JobEntryStatus.Done, e.Status));
        Assert.Equal([Doc("{ _id: 1, v: 9 }"), Doc("{ _id: 3, v: 3 }")], await All(left, "changed"));

        await job.RunAsync();
        Assert.Equal(["changed Same", "leftOnly Same", "rightOnly Same", "same Same"], job.Items.Select(i => $"{i.Name} {i.Outcome}"));
    });

    [Fact]
    public Task Copying_several_collections_is_confirmed_for_all_of_them() => Ui.Run(async () =>
    {
        var connection = StandIn.Connection();
        string leftName = StandIn.NewDatabaseName(), rightName = StandIn.NewDatabaseName();
        foreach (var name in new[] { "a", "b" }) await StandIn.Client.GetDatabase(leftName).CreateCollectionAsync(name);
        var job = new CompareJobViewModel(new CompareRequest(new CompareSide(connection, leftName, null), new CompareSide(connection, rightName, null)));
        var window = new MainWindow(new ConnectionRepository(Path.Combine(Ui.NewDataDirectory(), "settings.json")));
        window.Show();
        var results = new CompareResultsView(job, window);
        JobView.Start(window, job).Extra = results;
        await Until(() => job.Items.Count == 2 && !job.IsRunning);

        results.GetLogicalDescendants().OfType<DataGrid>().First().SelectAll();
        Click(results, "Copy collection");
        await Until(() => window.OwnedWindows.Count > 0);
        var text = string.Join("\n", window.OwnedWindows[0].GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.Contains($"Copy 2 collections to the right side (standin / {rightName})?", text);
        window.Close();
    });

    [Theory]
    // Field order does not count; a value of another type does; ignored fields and what is below them don't.
    [InlineData("{ _id: 1, a: 1, b: 2 }", "{ _id: 1.0, b: 2, a: 1 }", "", "")]
    [InlineData("{ _id: 1, a: 1 }", "{ _id: 1, a: 1.0 }", "", "a")]
    [InlineData("{ _id: 1, a: 1, t: 5 }", "{ _id: 1, a: 1, t: 6 }", "t", "")]
    [InlineData("{ _id: 1, m: { x: 1, y: 2 } }", "{ _id: 1, m: { x: 1, z: 2 } }", "", "m.y,m.z")]
    [InlineData("{ _id: 1, m: { x: 1, y: 2 } }", "{ _id: 1, m: { x: 1, z: 2 } }", "m.y, m.z", "")]
    [InlineData("{ _id: 1, l: [1, 2, 3] }", "{ _id: 1, l: [1, 5, 3, 4, 6] }", "", "l.1,l.3,l.4")]
    [InlineData("{ _id: 1, l: [{ k: 1 }] }", "{ _id: 1, l: [{ k: 2 }] }", "l.0", "")]
    public void A_document_differs_in_the_fields_whose_values_differ(string left, string right, string ignored, string paths)
    {
        var differences = MongoComparer.Diff(Doc(left), Doc(right), MongoComparer.ParseIgnoredFields(ignored));
        Assert.Equal(paths, string.Join(",", differences.Select(d => d.Path)));
    }

    [Fact]
    public async Task A_failing_batch_ends_the_compare_while_the_left_side_still_has_batches()
    {
        var db = StandIn.Client.GetDatabase(StandIn.NewDatabaseName());
        await db.GetCollection<BsonDocument>("left").InsertManyAsync(Enumerable.Range(1, 20).Select(i => new BsonDocument("_id", i)));
        var compare = MongoComparer.CompareAsync(db.GetCollection<BsonDocument>("left"), db.GetCollection<BsonDocument>("right"),
            new CompareOptions { BatchSize = 1, ReadParallelism = 1 },
            (_, _) => throw new InvalidOperationException("apply failed"), null, default);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => compare.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("apply failed", error.Message);
    }

    [Theory]
    [InlineData("1", "NumberLong(1)", true)]
    [InlineData("1", "1.0", true)]
    [InlineData("2", "NumberDecimal('2.0')", true)]
    [InlineData("1", "1.5", false)]
    [InlineData("1", "'1'", false)]
    [InlineData("ObjectId('5f0000000000000000000001')", "ObjectId('5f0000000000000000000001')", true)]
    public void Ids_of_one_value_match_across_number_types(string left, string right, bool same)
    {
        BsonValue Id(string text) => Doc("{ v: " + text + " }")["v"];
        Assert.Equal(same, MongoComparer.IdKeyComparer.Instance.Equals(Id(left), Id(right)));
        if (same)
        {
            Assert.Equal(MongoComparer.IdKeyComparer.Instance.GetHashCode(Id(left)), MongoComparer.IdKeyComparer.Instance.GetHashCode(Id(right)));
            Assert.Equal(MongoComparer.IdKey(Id(left)), MongoComparer.IdKey(Id(right)));
        }
    }

    [Fact]
    public async Task IdOrder_bounds_follow_the_servers_order_across_types()
    {
        // In the server's order: null, numbers, strings, objects, ObjectIds, booleans, dates.
        BsonValue[] ids = [BsonNull.Value, 1, 2.5, 3L, "a", "b", new BsonDocument("k", 1), new ObjectId("5f0000000000000000000001"), true, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)];
        var collection = StandIn.Client.GetDatabase(StandIn.NewDatabaseName()).GetCollection<BsonDocument>("ids");
        await collection.InsertManyAsync(ids.Select(id => new BsonDocument("_id", id)));
        async Task<string> Matching(BsonDocument filter) => string.Join(",",
            (await collection.Find(filter).ToListAsync()).Select(d => Array.FindIndex(ids, id => id.Equals(d["_id"]))).Order());

        Assert.Equal("4,5,6,7,8,9", await Matching(IdOrder.After(3L)));
        Assert.Equal("0,1,2,3,4", await Matching(IdOrder.UpTo("a")));
        Assert.Equal("2,3,4,5,6", await Matching(IdOrder.Between(2.5, true, ids[7], false)));
        Assert.Equal("5", await Matching(IdOrder.Between("a", false, "b", true)));

        // Ranges cut at the bounds cover every document exactly once.
        var ranges = IdOrder.Ranges([2.5, "b", true]);
        var covered = new List<string>();
        foreach (var (low, high) in ranges) covered.Add(await Matching(IdOrder.Between(low, true, high, false)));
        Assert.Equal(["0,1", "2,3,4", "5,6,7", "8,9"], covered);
    }

    [Fact]
    public async Task The_reader_resumes_after_the_last_batch_passed_and_a_one_pass_read_does_not_rerun()
    {
        var collection = StandIn.Client.GetDatabase(StandIn.NewDatabaseName()).GetCollection<BsonDocument>("docs");
        await collection.InsertManyAsync(Enumerable.Range(1, 10).Select(i => new BsonDocument("_id", i)));
        var passed = new List<int>();
        var failures = 0;
        var retries = new List<string>();
        var reader = new ResumableReader<BsonDocument>(collection, new BsonDocument(), 3, ReadOrder.ById);
        await reader.ReadAsync((batch, _) =>
        {
            // The second batch fails once, the way a dropped connection does.
            if (passed.Count == 3 && failures++ == 0) throw new TimeoutException("lost");
            passed.AddRange(batch.Select(d => d["_id"].AsInt32));
            return Task.CompletedTask;
        }, d => d, int.MaxValue, retries.Add, default);
        Assert.Equal(Enumerable.Range(1, 10), passed);
        Assert.Single(retries);

        var once = new ResumableReader<BsonDocument>(collection, new BsonDocument(), 3, ReadOrder.Once);
        var batches = 0;
        await Assert.ThrowsAsync<TimeoutException>(() => once.ReadAsync((_, _) =>
            ++batches == 2 ? throw new TimeoutException("lost") : Task.CompletedTask, d => d, int.MaxValue, null, default));
        Assert.Equal(2, batches);
    }
}
