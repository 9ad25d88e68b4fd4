using System.Net.Sockets;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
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
        await Task.Delay(600);
        Assert.Equal([true, true, true, false, true, true], new ExplorerNode[] { server, shop, orders, logs, hr, archive }.Select(n => n.IsVisible));
        Assert.Equal("2 matches", window.FilterResult.Text);

        window.FilterBox.Text = "hr";
        await Task.Delay(600);
        Assert.Equal([true, false, true, true], new ExplorerNode[] { server, shop, hr, archive }.Select(n => n.IsVisible));

        window.FilterBox.Text = "";
        await Task.Delay(600);
        Assert.True(logs.IsVisible && shop.IsVisible);
        Assert.False(window.FilterResult.IsVisible);
        window.Close();
    });
}

public class MongoRetryTests
{
    static Func<Task<int>> FailingThen(Queue<Exception> errors, List<int>? calls = null) => () =>
    {
        calls?.Add(1);
        return errors.TryDequeue(out var error) ? Task.FromException<int>(error) : Task.FromResult(42);
    };

    [Theory]
    [InlineData(typeof(IOException), true)]
    [InlineData(typeof(TimeoutException), true)]
    [InlineData(typeof(SocketException), true)]
    [InlineData(typeof(InvalidOperationException), false)]
    public void Transient_errors_are_found_also_inside_a_wrapper(Type type, bool transient)
    {
        var error = (Exception)Activator.CreateInstance(type)!;
        Assert.Equal(transient, MongoRetry.IsTransient(error));
        Assert.Equal(transient, MongoRetry.IsTransient(new InvalidOperationException("wrapped", error)));
        // A cancellation met first ends the walk.
        Assert.False(MongoRetry.IsTransient(new OperationCanceledException("cancelled", error)));
    }

    [Fact]
    public async Task A_transient_failure_is_retried_after_a_notice_and_the_result_returned()
    {
        var notices = new List<string>();
        var result = await MongoRetry.RunAsync(FailingThen(new([new IOException("reset")])), notices.Add, CancellationToken.None);
        Assert.Equal(42, result);
        Assert.Equal(["Connection lost, trying again in 1 s (attempt 1): reset"], notices);
    }

    [Fact]
    public async Task Progress_between_failures_starts_the_attempts_over()
    {
        var notices = new List<string>();
        var calls = new List<int>();
        await MongoRetry.RunAsync(FailingThen(new([new IOException("a"), new IOException("b")]), calls), notices.Add,
            CancellationToken.None, progress: () => calls.Count);
        Assert.All(notices, n => Assert.Contains("(attempt 1)", n));
        Assert.Equal(2, notices.Count);
    }

    [Fact]
    public async Task It_gives_up_at_once_on_a_lasting_error_when_no_rerun_is_possible_and_on_cancel()
    {
        var calls = new List<int>();
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            MongoRetry.RunAsync(FailingThen(new([new InvalidOperationException()]), calls), null, CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() =>
            MongoRetry.RunAsync(FailingThen(new([new IOException()]), calls), null, CancellationToken.None, canRetry: () => false));
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        await Assert.ThrowsAsync<IOException>(() => MongoRetry.RunAsync(FailingThen(new([new IOException()]), calls), null, cts.Token));
        Assert.Equal(3, calls.Count);
        // The Task overload forwards to the same rules.
        await Assert.ThrowsAsync<IOException>(() =>
            MongoRetry.RunAsync(() => Task.FromException(new IOException()), null, CancellationToken.None, canRetry: () => false));
    }
}

/// <summary>Changes MongoRetry.MaxWait, which all retries share: runs alone.</summary>
[CollectionDefinition(nameof(MaxWaitTests), DisableParallelization = true)]
public class MaxWaitCollection;

[Collection(nameof(MaxWaitTests))]
public class MaxWaitTests
{
    [Fact]
    public async Task Failures_lasting_MaxWait_end_the_retries()
    {
        var before = MongoRetry.MaxWait;
        MongoRetry.MaxWait = TimeSpan.FromMilliseconds(500);
        try
        {
            var notices = new List<string>();
            await Assert.ThrowsAsync<TimeoutException>(() =>
                MongoRetry.RunAsync(() => Task.FromException<int>(new TimeoutException()), notices.Add, CancellationToken.None));
            Assert.Single(notices);
        }
        finally
        {
            MongoRetry.MaxWait = before;
        }
    }
}
