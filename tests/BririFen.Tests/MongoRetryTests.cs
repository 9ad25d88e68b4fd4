/*
 * Tests MongoRetry.RunAsync and IsTransient with operations built by FailingThen, which fails with
 * each queued exception in turn and then returns 42. The tests check which errors count as
 * transient, the notice given before a retry, how progress resets the attempt count, and the cases
 * that rethrow at once. MaxWaitTests changes the static MaxWait, so it sits in a collection that
 * xUnit runs without parallelism and restores the value in finally.
 */
using System.Net.Sockets;
using BririFen.Services;

namespace BririFen.Tests;

public class MongoRetryTests
{
    /// <summary>
    /// Each call records itself in calls, when calls is given, and takes the next queued error; the
    /// queue is shared by all calls, so once it is empty every call succeeds.
    /// </summary>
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
        // Inner exceptions are checked too, so a transient cause wrapped in another exception
        // still counts.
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
        // One failure and then success give a single notice with the 1 s wait, the attempt number
        // and the error message.
        Assert.Equal(["Connection lost, trying again in 1 s (attempt 1): reset"], notices);
    }

    [Fact]
    public async Task Progress_between_failures_starts_the_attempts_over()
    {
        var notices = new List<string>();
        var calls = new List<int>();
        // progress returns the call count, which grows between the two failures, so the second
        // failure counts as attempt 1 again.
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
        // With the token already cancelled, the error itself is rethrown, not an
        // OperationCanceledException.
        await Assert.ThrowsAsync<IOException>(() => MongoRetry.RunAsync(FailingThen(new([new IOException()]), calls), null, cts.Token));
        // Each of the three runs made one call, so none was retried.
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
        // With MaxWait at 500 ms, below the first 1 s wait, one retry notice is given and the next
        // failure ends the retries with its TimeoutException.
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
            // Restored even when the test fails, since MaxWait is shared by all retries.
            MongoRetry.MaxWait = before;
        }
    }
}
