using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;
using BririFen.Views;
using MongoDB.Bson;
using MongoDB.Driver;
using static BririFen.Tests.Ui;

namespace BririFen.Tests;

public class CopyTests
{
    [Fact]
    public Task Copies_the_filtered_documents_from_the_collection_tab_then_updates_them_on_collision() => Ui.Run(async () =>
    {
        var db = StandIn.NewDatabaseName();
        var target = StandIn.NewDatabaseName();
        var items = StandIn.Client.GetDatabase(db).GetCollection<BsonDocument>("items");
        await items.InsertManyAsync(Enumerable.Range(1, 10).Select(i => new BsonDocument { ["_id"] = i, ["n"] = i }));
        await items.Indexes.CreateOneAsync(new CreateIndexModel<BsonDocument>(new BsonDocument("n", -1)));
        var repository = new ConnectionRepository(Path.Combine(Ui.NewDataDirectory(), "settings.json"));
        repository.Connections.Add(StandIn.Connection());
        var window = new MainWindow(repository);
        window.Show();
        var view = new CollectionView(new CollectionNode(new DatabaseNode((ServerNode)window.Explorer[0], db), "items", false), window);
        window.OpenTab(view);
        view.FilterBox.Json = "{ n: { $gt: 6 } }";

        var job = await CopyFromTabAsync(window, view, target);
        var copied = StandIn.Client.GetDatabase(target).GetCollection<BsonDocument>("items");
        Assert.Equal([7, 8, 9, 10], (await copied.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync()).Select(d => d["_id"].AsInt32).Order());
        Assert.Contains("n_-1", (await (await copied.Indexes.ListAsync()).ToListAsync()).Select(i => i["name"].AsString));
        Assert.Equal((JobEntryStatus.Done, 4L), (job.Log[0].Status, job.Log[0].Inserted));

        // The whole collection again: the target exists, so the collision window asks.
        await copied.UpdateOneAsync(new BsonDocument("_id", 7), new BsonDocument("$set", new BsonDocument("n", 0)));
        view.FilterBox.Json = "";
        var copying = CopyFromTabAsync(window, view, target);
        var collision = await Until(() => window.OwnedWindows.OfType<CollisionWindow>().FirstOrDefault());
        Assert.False(collision.FindControl<CheckBox>("ApplyToAllBox")!.IsVisible);
        collision.FindControl<RadioButton>("UpdateOption")!.IsChecked = true;
        Click(Button(collision, "Continue"));
        job = await copying;
        Assert.Equal((6L, 4L, JobEntryStatus.Done), (job.Log[0].Inserted, job.Log[0].Replaced, job.Log[0].Status));
        Assert.Equal(7, (await copied.Find(new BsonDocument("_id", 7)).FirstAsync())["n"].AsInt32);
    });

    /// <summary>Copy collection to… into another database of the same server; the job once it has finished.</summary>
    static async Task<JobViewModel> CopyFromTabAsync(MainWindow window, CollectionView view, string database)
    {
        window.SelectTab(t => t == view);
        Click(view.GetLogicalDescendants().OfType<Button>().First(b => AutomationProperties.GetAutomationId(b) == "CopyCollection"));
        var dialog = await Until(() => window.OwnedWindows.OfType<CopyCollectionWindow>().FirstOrDefault());
        dialog.GetLogicalDescendants().OfType<AutoCompleteBox>().First().Text = database;
        Click(Button(dialog, "Copy"));
        var tab = await Until(() => window.ActiveTab as JobView);
        await Until(() => tab.Job.Log[0].IsFinished && !tab.Job.IsRunning);
        return tab.Job;
    }

    [Theory]
    [InlineData(CollisionAction.AddNew, 5, false, 3, 0, 1)]
    [InlineData(CollisionAction.Replace, 4, true, 4, 0, 0)]
    [InlineData(CollisionAction.UpdateExisting, 5, true, 3, 1, 0)]
    [InlineData(CollisionAction.Skip, 2, false, 0, 0, 0)]
    public async Task Each_collision_action_writes_its_own_way(CollisionAction action, long count, bool sourceWins,
        long inserted, long replaced, long skipped)
    {
        var (connection, source, target) = await SourceAndTargetAsync();
        var job = new CopyJobViewModel([Request(connection, source, target)], [], false, false)
        {
            ResolveCollision = _ => Task.FromResult<CollisionDecision?>(new CollisionDecision(action, false)),
        };
        await job.RunAsync();

        var copied = StandIn.Client.GetDatabase(target).GetCollection<BsonDocument>("c");
        Assert.Equal(count, await copied.CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty));
        Assert.Equal(sourceWins ? "source" : "target", (await copied.Find(new BsonDocument("_id", 3)).FirstAsync())["v"].AsString);
        Assert.Equal((inserted, replaced, skipped), (job.Result.Inserted, job.Result.Replaced, job.Result.Skipped));
        Assert.Equal(action == CollisionAction.Skip ? JobEntryStatus.Skipped : JobEntryStatus.Done, job.Log[0].Status);
    }

    [Fact]
    public async Task Apply_to_all_answers_later_collisions_and_no_answer_cancels_the_job()
    {
        var (connection, source, target) = await SourceAndTargetAsync();
        await StandIn.Client.GetDatabase(target).GetCollection<BsonDocument>("d").InsertOneAsync(new BsonDocument("_id", 1));
        var asked = new List<CopyCollision>();
        var job = new CopyJobViewModel([Request(connection, source, target), Request(connection, source, target, "c", "d")], [], false, false)
        {
            ResolveCollision = c => { asked.Add(c); return Task.FromResult<CollisionDecision?>(new CollisionDecision(CollisionAction.Skip, true)); },
        };
        await job.RunAsync();
        Assert.Equal((1, 2L), (asked.Single().RemainingCollisions, asked[0].ExistingDocuments));
        Assert.All(job.Log, e => Assert.Equal(JobEntryStatus.Skipped, e.Status));

        job = new CopyJobViewModel([Request(connection, source, target)], [], false, false)
        {
            ResolveCollision = _ => Task.FromResult<CollisionDecision?>(null),
        };
        await job.RunAsync();
        Assert.Equal(JobEntryStatus.Cancelled, job.Log[0].Status);
        Assert.StartsWith("Cancelled.", job.Summary);
        Assert.Equal(2, await StandIn.Client.GetDatabase(target).GetCollection<BsonDocument>("c").CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty));
    }

    [Fact]
    public async Task A_missing_source_fails_its_entry_alone_and_retry_copies_only_that_one()
    {
        var (connection, source, target) = await SourceAndTargetAsync();
        var job = new CopyJobViewModel([Request(connection, source, target, "gone"), Request(connection, source, target, "c", "new")], [], true, false);
        await job.RunAsync();
        Assert.Equal([JobEntryStatus.Failed, JobEntryStatus.Done], job.Log.Select(e => e.Status));
        Assert.Contains("does not exist any more", job.Log[0].Message);
        Assert.True(job.HasErrors);

        JobViewModel? retry = null;
        job.StartJob = j => retry = j;
        job.RetryFailed();
        Assert.Equal(["gone"], retry!.Log.Select(e => e.Source.Split('.')[^1]));
    }

    [Fact]
    public void Results_add_up_field_by_field_with_warnings_in_order()
    {
        var a = new CopyResult(10, 2, 0) { CopiedByServer = true };
        a.Warnings.Add("first");
        var b = new CopyResult(5, 0, 3);
        b.Warnings.Add("second");
        var sum = a + b;
        Assert.Equal((15L, 2L, 3L, true), (sum.Inserted, sum.Replaced, sum.Skipped, sum.CopiedByServer));
        Assert.Equal(["first", "second"], sum.Warnings);
        Assert.Single(a.Warnings);
        Assert.Equal("Inserted: 15, replaced: 2, skipped (already exist): 3", sum.Summary);
        Assert.Equal("Inserted: 0", new CopyResult(0, 0, 0).Summary);
    }

    [Theory]
    [InlineData(3, 1 << 20, 4)]
    [InlineData(100, 2500, 5)]
    [InlineData(100, 100, 10)]
    [InlineData(100, 1 << 20, 1)]
    public async Task Batches_end_at_the_batch_size_or_the_byte_limit(int batchSize, int maxBytes, int batches)
    {
        var db = StandIn.Client.GetDatabase(StandIn.NewDatabaseName());
        await db.GetCollection<BsonDocument>("s").InsertManyAsync(Enumerable.Range(1, 10)
            .Select(i => new BsonDocument { ["_id"] = i, ["pad"] = new string('x', 1000) }));
        var reports = new Reports();
        var result = await MongoCopier.CopyCollectionAsync(db.GetCollection<BsonDocument>("s"), db, "t",
            new CopyOptions { BatchSize = batchSize, MaxBatchBytes = maxBytes, WriteParallelism = 1, CopyIndexes = false }, reports, default);
        // The first report comes before any batch.
        Assert.Equal(batches, reports.Items.Count - 1);
        Assert.Equal([10L, 10L], new[] { result.Inserted, reports.Items[^1].Processed });
        Assert.Equal(10, await db.GetCollection<BsonDocument>("t").CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty));
    }

    [Theory]
    [InlineData(true, "{}", true, 4)]
    [InlineData(true, "{ _id: { $gt: 2 } }", false, 2)]
    [InlineData(false, "{}", false, 4)]
    public async Task Only_a_whole_collection_on_the_same_server_is_left_to_the_server(bool sameServer, string filter, bool byServer, long inserted)
    {
        var (_, source, target) = await SourceAndTargetAsync();
        var result = await MongoCopier.CopyCollectionAsync(StandIn.Client.GetDatabase(source).GetCollection<BsonDocument>("c"),
            StandIn.Client.GetDatabase(target), "fresh",
            new CopyOptions { SameServer = sameServer, TargetIsNew = true, Filter = BsonDocument.Parse(filter) }, null, default);
        Assert.Equal((byServer, inserted), (result.CopiedByServer, result.Inserted));
    }

    /// <summary>A source c with _id 1-4 ("source") and a target c with _id 3 and 99 ("target").</summary>
    static async Task<(SavedConnection, string, string)> SourceAndTargetAsync()
    {
        var (source, target) = (StandIn.NewDatabaseName(), StandIn.NewDatabaseName());
        await StandIn.Client.GetDatabase(source).GetCollection<BsonDocument>("c").InsertManyAsync(
            Enumerable.Range(1, 4).Select(i => new BsonDocument { ["_id"] = i, ["v"] = "source" }));
        await StandIn.Client.GetDatabase(target).GetCollection<BsonDocument>("c").InsertManyAsync(
            [new BsonDocument { ["_id"] = 3, ["v"] = "target" }, new BsonDocument { ["_id"] = 99, ["v"] = "target" }]);
        return (StandIn.Connection(), source, target);
    }

    static CopyRequest Request(SavedConnection connection, string source, string target, string name = "c", string? targetName = null) =>
        new(connection, source, name, connection, target, targetName ?? name);

    /// <summary>Keeps every report as it comes, on the copying thread.</summary>
    sealed class Reports : IProgress<CopyProgress>
    {
        public List<CopyProgress> Items { get; } = [];
        public void Report(CopyProgress value) { lock (Items) Items.Add(value); }
    }
}
