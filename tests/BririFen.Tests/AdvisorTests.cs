/*
 * Tests the slow-query advisor from raw input to the screen. The first test runs an AdvisorView
 * against a server of its own: it seeds orders and runs three finds so they land in the log. It
 * then checks the suggested index, creates it through the dialog, runs an explain and opens the
 * data tab with the query carried over. The other tests call SlowQueryLog, QueryShapes,
 * IndexAdvisor, QueryStatsSource and CurrentOpSource directly on hand-made log lines, commands and
 * stats. The UI loads asynchronously, so every UI check waits through Until.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using BririFen.Views.Dashboards;
using BririFen.Views.Editors;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoStandIn;

namespace BririFen.Tests;

public class AdvisorTests
{
    [Fact]
    public Task Advisor_tab_suggests_an_index_for_slow_finds_creates_it_explains_and_opens_the_data() => Ui.Run(async () =>
    {
        // A server of the test's own that logs every operation as slow, so the log holds only these.
        using var server = StandInServer.Start(0, 0);
        var url = $"mongodb://127.0.0.1:{server.Port}";
        var orders = new MongoClient(url).GetDatabase("shop").GetCollection<BsonDocument>("orders");
        // Customers cycle through c0..c19 (i % 20), so each customer has 10 orders, and total and
        // createdAt both equal i.
        await orders.InsertManyAsync(Enumerable.Range(0, 200).Select(i =>
            new BsonDocument { { "customer", "c" + i % 20 }, { "total", i }, { "createdAt", i } }));
        // The three finds differ only in literals, so they collapse into one shape. Equality on
        // customer, range on total and a sort on createdAt is the case the equality-sort-range
        // rule turns into customer, createdAt, total.
        for (var i = 0; i < 3; i++)
            await orders.Find(new BsonDocument { { "customer", "c" + i }, { "total", new BsonDocument("$gt", i) } })
                .Sort(new BsonDocument("createdAt", -1)).ToListAsync();

        var dir = Ui.NewDataDirectory();
        var window = new MainWindow(new ConnectionRepository(Path.Combine(dir, "settings.json")));
        window.Show();
        // The node is built straight from a SavedConnection and refreshed before the view is built
        // on it, without going through the explorer.
        var node = new ServerNode(new SavedConnection { Name = "own", ConnectionString = url });
        await node.RefreshAsync();
        var view = new AdvisorView(node, window, "shop");
        window.OpenTab(view);
        // The grid is looked up again on each call because it only exists once the view has loaded
        // its visual tree.
        DataGrid Grid() => view.GetVisualDescendants().OfType<DataGrid>().First();
        await Until(() => view.IsLoaded && Grid().ItemsSource?.Cast<object>().Any() == true);
        var grid = Grid();
        // Selecting the only shape shows its advice. The expected key puts customer (equality)
        // first, then createdAt (sort), then total (range).
        grid.SelectedItem = grid.ItemsSource!.Cast<object>().First();
        await Until(() => Texts(view).Contains("db.orders.createIndex({customer: 1, createdAt: 1, total: 1})"));

        Click(view, "Create index…");
        CreateIndexWindow? dialog = null;
        // The assignment inside the lambda keeps the dialog as soon as it shows up among the
        // window's owned windows.
        await Until(() => (dialog = window.OwnedWindows.OfType<CreateIndexWindow>().FirstOrDefault()) is not null);
        // The dialog's OK button is found by its automation id, not by its label.
        dialog!.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetAutomationId(b) == "Ok")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The log still holds the scans from before, so the advice now names the index they missed.
        await Until(() => Texts(view).Any(t => t == "Index customer_1_createdAt_1_total_1 exists but was not used"));
        // The indexes are read back from the server, so the test does not rely on what the UI
        // shows.
        var keys = (await (await orders.Indexes.ListAsync()).ToListAsync()).Select(i => i["key"].AsBsonDocument).ToList();
        Assert.Contains(BsonDocument.Parse("{customer: 1, createdAt: 1, total: 1}"), keys);

        Click(view, "Explain");
        // The explain result appears in the last JsonEditor of the view, and "queryPlanner" is
        // part of every explain output.
        var explain = view.GetVisualDescendants().OfType<JsonEditor>().Last();
        await Until(() => explain.Json.Contains("queryPlanner"));

        Click(view, "Open data");
        await Until(() => window.ActiveTab is CollectionView);
        var data = (CollectionView)window.ActiveTab!;
        Assert.Equal("orders", data.CollectionName);
        // Only the field names are compared. The filter must keep customer and total in that
        // order, and the sort must keep createdAt descending.
        Assert.Equal(["customer", "total"], BsonDocument.Parse(data.FilterBox.Json).Names);
        Assert.Equal(-1, BsonDocument.Parse(data.SortBox.Json)["createdAt"].ToInt32());
        window.Close();
    });

    /// <summary>
    /// A TextBlock with no text counts as "", so a search for exact text never meets null.
    /// </summary>
    static IEnumerable<string> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    /// <summary>
    /// Takes the first visible button whose content holds a TextBlock with exactly this label.
    /// Raising Click skips pointer input, and First throws if no button matches.
    /// </summary>
    static void Click(Visual root, string label) =>
        root.GetVisualDescendants().OfType<Button>()
            .First(b => b.IsEffectivelyVisible && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 s), then asserts once more so a timeout fails
    /// as an assertion.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>
    /// One structured slow-query log entry. The tests build their variants with string Replace, so
    /// each replaced fragment must appear verbatim in it.
    /// </summary>
    const string Line = """{"t":{"$date":"2026-01-02T03:04:05.000+00:00"},"s":"I","c":"COMMAND","id":51803,"ctx":"conn1","msg":"Slow query","attr":{"type":"command","ns":"app.orders.v2","command":{"find":"orders.v2","filter":{"a":1},"$db":"app","lsid":{"id":{"$uuid":"0f8fad5b-d9cb-469f-a165-70867728950e"}}},"planSummary":"COLLSCAN","durationMillis":250,"docsExamined":9000,"nreturned":3,"opid":7}}""";

    [Fact]
    public void Log_line_becomes_a_sample_without_its_envelope()
    {
        // "app.orders.v2" splits at its first dot: the database is app and the collection is
        // orders.v2. A single line gives Count 1 and MaxMs equal to DurationMs, and the command
        // loses $db and lsid.
        var s = SlowQueryLog.Parse(Line, "m1")!;
        Assert.Equal(("app", "orders.v2", "find", "COLLSCAN"), (s.Database, s.Collection, s.Operation, s.PlanSummary));
        Assert.Equal((250.0, 250.0, 9000L, 3L, 1L), (s.DurationMs, s.MaxMs, s.DocsExamined, s.Returned, s.Count));
        Assert.Equal(BsonDocument.Parse("{find: 'orders.v2', filter: {a: 1}}"), s.Command);
    }

    /// <summary>
    /// Each row swaps one fragment of Line, and Parse must return null for the result.
    /// </summary>
    [Theory]
    // Not a slow-query line, a system database, a $cmd namespace, a getMore without its origin, a non-query command.
    [InlineData("\"msg\":\"Slow query\"", "\"msg\":\"Connection ended\"")]
    [InlineData("app.orders.v2", "admin.orders")]
    [InlineData("app.orders.v2", "app.$cmd")]
    [InlineData("{\"find\":\"orders.v2\"", "{\"getMore\":1")]
    [InlineData("{\"find\":\"orders.v2\"", "{\"insert\":\"orders.v2\"")]
    public void Log_lines_that_are_no_query_shape_are_skipped(string from, string to) =>
        Assert.Null(SlowQueryLog.Parse(Line.Replace(from, to), "m1"));

    [Fact]
    public void GetMore_counts_for_its_originating_find_and_remove_becomes_a_delete()
    {
        // A getMore carries no filter of its own, so the sample takes its command from
        // originatingCommand, here the find with {b: 2}.
        var getMore = Line.Replace("{\"find\":\"orders.v2\"", "{\"getMore\":5").Replace("\"planSummary\"",
            "\"originatingCommand\":{\"find\":\"orders.v2\",\"filter\":{\"b\":2}},\"planSummary\"");
        Assert.Equal(BsonDocument.Parse("{find: 'orders.v2', filter: {b: 2}}"), SlowQueryLog.Parse(getMore, "m1")!.Command);
        // A remove line carries one statement, which becomes the deletes of a delete command.
        var remove = SlowQueryLog.Parse(Line.Replace("\"type\":\"command\"", "\"type\":\"remove\"")
            .Replace("{\"find\":\"orders.v2\",\"filter\":{\"a\":1}", "{\"q\":{\"a\":1},\"limit\":1"), "m1")!;
        Assert.Equal(("delete", "orders.v2"), (remove.Operation, remove.Command["delete"].AsString));
        // The literal 1 in {a: 1} is erased to '?' when the shape is taken.
        Assert.Equal(BsonDocument.Parse("{a: '?'}"), QueryShapes.Of(remove).Filter);
    }

    /// <summary>
    /// Operation is the name of the command's first element, e.g. "find". A fresh Guid gives each
    /// sample its own Identity.
    /// </summary>
    static SlowQuerySample Sample(string command, string db = "app", double ms = 10) => new()
    {
        Member = "m", Database = db, Collection = "orders", Operation = BsonDocument.Parse(command).GetElement(0).Name,
        Command = BsonDocument.Parse(command), DurationMs = ms, Identity = Guid.NewGuid().ToString(),
    };

    /// <summary>
    /// Keys match when only values differ: scalars, $in lists, limits and pipeline literals. They
    /// differ when a regex replaces a string, an operator replaces equality, or a sort is added.
    /// </summary>
    [Theory]
    [InlineData("{find: 'orders', filter: {age: 30}}", "{find: 'orders', filter: {age: 41}}", true)]
    [InlineData("{find: 'orders', filter: {tag: {$in: [1, 2]}}}", "{find: 'orders', filter: {tag: {$in: [3]}}}", true)]
    [InlineData("{find: 'orders', filter: {age: 30}, limit: 5}", "{find: 'orders', filter: {age: 30}, limit: 9}", true)]
    [InlineData("{find: 'orders', filter: {name: 'x'}}", "{find: 'orders', filter: {name: /x/}}", false)]
    [InlineData("{find: 'orders', filter: {age: 30}}", "{find: 'orders', filter: {age: {$gt: 30}}}", false)]
    [InlineData("{find: 'orders', filter: {age: 30}}", "{find: 'orders', filter: {age: 30}, sort: {age: 1}}", false)]
    [InlineData("{aggregate: 'orders', pipeline: [{$match: {a: 1}}, {$limit: 3}]}", "{aggregate: 'orders', pipeline: [{$match: {a: 2}}, {$limit: 4}]}", true)]
    public void Shape_key_erases_literals_but_keeps_structure(string a, string b, bool same) =>
        Assert.Equal(same, QueryShapes.Of(Sample(a)).Key == QueryShapes.Of(Sample(b)).Key);

    [Fact]
    public void Shapes_group_per_database_most_expensive_first_with_their_text()
    {
        // The two app finds share a shape (count 2, 10 ms together). The same find in "other"
        // stays a separate group at 30 ms, and the aggregate has 1 ms. This gives the order other,
        // app find, app aggregate.
        var groups = QueryShapes.Group([
            Sample("{find: 'orders', filter: {level: 1}, sort: {createdAt: -1}}", ms: 5),
            Sample("{find: 'orders', filter: {level: 2}, sort: {createdAt: -1}}", ms: 5),
            Sample("{find: 'orders', filter: {level: 2}, sort: {createdAt: -1}}", db: "other", ms: 30),
            Sample("{aggregate: 'orders', pipeline: [{$match: {a: 'x'}}, {$sort: {b: 1}}]}", ms: 1),
        ]);
        Assert.Equal([("other", 1L), ("app", 2L), ("app", 1L)], groups.Select(g => (g.Shape.Database, g.Count)));
        Assert.Equal("find {level: ?} sort {createdAt: -1}", groups[1].Shape.Text);
        // For an aggregate, the $match stage becomes the shape's Filter and the $sort stage
        // becomes its Sort.
        Assert.Equal((BsonDocument.Parse("{a: '?'}"), BsonDocument.Parse("{b: 1}")), (groups[2].Shape.Filter, groups[2].Shape.Sort));
    }

    [Theory]
    // Equality, then the sort (the first sort key ascending, the rest relative to it), then the range.
    [InlineData("{age: {$gt: 1}, status: 'a'}", "{createdAt: -1}", "{status: 1, createdAt: 1, age: 1}")]
    [InlineData("{}", "{a: -1, b: 1}", "{a: 1, b: -1}")]
    [InlineData("{a: {$in: [1]}, b: /x/, c: {$eq: 2}}", "{}", "{a: 1, c: 1, b: 1}")]
    [InlineData("{$and: [{a: 1}, {b: {$lt: 2}}], c: 3}", "{a: 1, d: 1}", "{a: 1, c: 1, d: 1, b: 1}")]
    [InlineData("{a: {$gt: 1, $eq: 2}}", "{}", "{a: 1}")]
    public void Suggested_key_follows_equality_sort_range(string filter, string sort, string key) =>
        Assert.Equal(BsonDocument.Parse(key), IndexAdvisor.Suggest(IndexAdvisor.Extract(BsonDocument.Parse(filter)), BsonDocument.Parse(sort)));

    /// <summary>
    /// Adds count identical samples to one QueryShapeStats, each with its own Identity ("0", "1",
    /// …), so none are merged as duplicates.
    /// </summary>
    static QueryShapeStats Stats(string command, string? plan, long examined, long returned, int count = 1)
    {
        var stats = new QueryShapeStats(QueryShapes.Of(Sample(command)));
        for (var i = 0; i < count; i++)
            stats.Add(new SlowQuerySample
            {
                Member = "m", Database = "app", Collection = "orders", Operation = "find", Command = BsonDocument.Parse(command),
                PlanSummary = plan, DocsExamined = examined, Returned = returned, DurationMs = 10, Identity = i.ToString(),
            });
        return stats;
    }

    [Theory]
    [InlineData("{find: 'orders', filter: {a: 1}}", "COLLSCAN", 20000, 1, null, Severity.Critical, "Create index {a: 1}")]
    [InlineData("{find: 'orders', filter: {a: 1}}", "COLLSCAN", 50, 1, null, Severity.Warning, "Create index {a: 1}")]
    [InlineData("{find: 'orders', filter: {a: 1, b: {$gt: 1}}}", "COLLSCAN", 50, 1, "{a: 1}", Severity.Warning, "Extend index a_1 to {a: 1, b: 1}")]
    [InlineData("{find: 'orders', filter: {a: 1}, sort: {b: 1}}", "COLLSCAN", 50, 1, "{a: 1, b: 'hashed'}", Severity.Warning, "Extend index a_1 to {a: 1, b: 1}")]
    [InlineData("{find: 'orders', filter: {a: 1}}", "IXSCAN { a: 1 }", 5, 5, "{a: 1}", Severity.Ok, "Uses index a_1")]
    [InlineData("{find: 'orders', filter: {a: 1}}", "COLLSCAN", 50, 1, "{a: 'hashed'}", Severity.Warning, "Index a_1 exists but was not used")]
    [InlineData("{find: 'orders', filter: {_id: 1, a: 2}}", "COLLSCAN", 50, 1, null, Severity.Ok, "Uses the _id index")]
    [InlineData("{find: 'orders', filter: {$or: [{a: 1}, {b: 2}]}}", "COLLSCAN", 50, 1, null, Severity.Warning, "Collection scan: $or needs an index per branch")]
    [InlineData("{find: 'orders', filter: {}}", "COLLSCAN", 50, 50, null, Severity.Info, "Whole collection by design")]
    public void Advice_judges_the_plan_against_the_existing_indexes(string command, string plan, long examined, long returned,
        string? index, Severity severity, string summary)
    {
        // The single index is always named a_1, whatever its key, which is why every summary says
        // a_1.
        var indexes = index is null ? [] : new List<BsonDocument> { new() { { "name", "a_1" }, { "key", BsonDocument.Parse(index) } } };
        var advice = IndexAdvisor.Advise(Stats(command, plan, examined, returned), indexes);
        Assert.Equal((severity, summary), (advice.Severity, advice.Summary));
    }

    [Fact]
    public void QueryStats_entry_and_running_getMore_become_samples()
    {
        // totalExecMicros is in microseconds: a sum of 20934 gives 20.934 ms and a max of 307
        // gives 0.307 ms. execCount becomes Count, and the command is rebuilt from queryShape with
        // its placeholder literals.
        var entry = BsonDocument.Parse("""
            { key: { queryShape: { cmdNs: { db: 'app', coll: 'orders' }, command: 'find', filter: { email: { $eq: '?string' } } } },
              keyHash: 'k', metrics: { execCount: 120, totalExecMicros: { sum: 20934, max: 307 }, docsExamined: { sum: 900 } } }
            """);
        var s = QueryStatsSource.Parse(entry, "m")!;
        Assert.Equal((120L, 20.934, 0.307, 900L), (s.Count, s.DurationMs, s.MaxMs, s.DocsExamined));
        Assert.Equal(BsonDocument.Parse("{find: 'orders', filter: {email: {$eq: '?string'}}}"), s.Command);

        // secs_running 3 becomes 3000 ms. The identity joins the member and the opid into
        // "m|op|4", and the command is the originating find without its lsid.
        var op = BsonDocument.Parse("""
            { op: 'getmore', ns: 'app.orders', opid: 4, secs_running: 3, command: { getMore: 1, collection: 'orders' },
              originatingCommand: { find: 'orders', filter: { a: 1 }, lsid: 'x' } }
            """);
        var running = CurrentOpSource.Parse(op, "m")!;
        Assert.Equal(("find", 3000.0, "m|op|4"), (running.Operation, running.DurationMs, running.Identity));
        Assert.Equal(BsonDocument.Parse("{find: 'orders', filter: {a: 1}}"), running.Command);
    }
}
