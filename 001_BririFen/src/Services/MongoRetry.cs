using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// Automatic retry of operations failing with a transient error — a
/// dropped connection, a restarting or stepping-down node, failover —
/// while authentication failures, which cannot disappear on their own,
/// are never retried.
/// </summary>
public static partial class MongoRetry
{
    public static TimeSpan MaxWait { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Connection-level failures — can also occur during the initial discovery.</summary>
    public static bool IsTransient(Exception ex)
    {
        // Retrying an authentication failure can only ever produce the SAME
        // rejection, so such failures surface immediately.
        if (MongoClients.IsAuthenticationFailure(ex)) return false;
        // Inner exceptions are walked outermost first, and the first case that matches decides, so
        // a driver wrapper around a socket error still counts as transient.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                // A cancellation met before any transient match ends the walk as not transient, so
                // a cancelled operation is never retried.
                case OperationCanceledException: return false; // cancelled
                // Pool failures and node outages.
                case MongoConnectionException:
                case MongoConnectionPoolPausedException:
                case MongoNodeIsRecoveringException: // step-down, maintenance, pending elections
                case MongoNotPrimaryException:
                case MongoCursorNotFoundException:
                case System.Net.Sockets.SocketException:
                case IOException:
                case TimeoutException:
                case SshTunnelException:
                    return true;
                case MongoException me when me.HasErrorLabel("RetryableWriteError") ||
                    me.HasErrorLabel("TransientTransactionError"):
                    return true;
                case MongoCommandException ce when TransientCodes.Contains(ce.Code):
                    return true;
                // A response without a code reads as 0, which is not in the set, so it is not
                // transient.
                case MongoWriteConcernException wce when
                    wce.WriteConcernResult?.Response?.GetValue("code", 0).ToInt32() is { } code &&
                    TransientCodes.Contains(code):
                    return true;
                // At least one error must be transient; duplicate keys may sit beside it, since
                // inserts that already landed report them on a rerun, but a batch of only
                // duplicate keys is not retried.
                case MongoBulkWriteException bwe when
                    bwe.WriteErrors.Any(w => TransientCodes.Contains(w.Code)) &&
                    bwe.WriteErrors.All(w => TransientCodes.Contains(w.Code) ||
                        w.Code == DuplicateKeyError):
                    return true;
                case MongoBulkWriteException bwe when
                    bwe.WriteConcernError is { } wceError &&
                    TransientCodes.Contains(wceError.Code):
                    return true;
            }
        }
        return false;
    }

    private const int DuplicateKeyError = 11000;
    private static readonly HashSet<int> TransientCodes = [
        6,     // HostUnreachable
        7,     // HostNotFound
        43,    // CursorNotFound
        89,    // NetworkTimeout
        91,    // ShutdownInProgress
        189,   // PrimarySteppedDown
        262,   // ExceededTimeLimit
        9001,  // SocketException
        10107, // NotWritablePrimary
        11600, // InterruptedAtShutdown
        11602, // InterruptedDueToReplStateChange
        13435, // NotPrimaryNoSecondaryOk
        13436, // NotPrimaryOrSecondary
    ];
    private static readonly TimeSpan[] Delays = [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30)];

    /// <summary>
    /// Forwards to the overload taking a result-returning function, with true as the result.
    /// </summary>
    public static Task RunAsync(Func<Task> action, Action<string>? retrying,
        CancellationToken ct, Func<bool>? canRetry = null,
        Func<long>? progress = null) =>
        RunAsync(async () => { await action(); return true; }, retrying, ct,
            canRetry, progress);

    public static async Task DelayAsync(Exception error, int attempt,
        Action<string>? retrying, CancellationToken ct)
    {
        // Attempts past the table reuse the last delay: attempt 0 waits 1 s, attempt 9 waits 30 s.
        var delay = Delays[Math.Min(attempt, Delays.Length - 1)];
        retrying?.Invoke($"Connection lost, trying again in {delay.TotalSeconds:0} s " +
            $"(attempt {attempt + 1}): {ShortReason(error)}");
        // Cancelling ct ends the wait early with an OperationCanceledException, so no further
        // attempt follows.
        await Task.Delay(delay, ct);
    }

    /// <summary>First line of the error message, shortened for the status bar.</summary>
    private static string ShortReason(Exception ex)
    {
        var reason = MongoClients.DescribeError(ex).Split('\n')[0].Trim();
        // At most 160 characters are kept, with an ellipsis added when the line is cut.
        return reason.Length <= 160 ? reason : reason[..160] + "…";
    }
}
