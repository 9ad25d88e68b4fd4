using System.Diagnostics;

namespace BririFen.Services;

public static partial class MongoRetry
{
    /// <summary>
    /// Runs the action and, while it fails with a transient error, waits (DelayAsync) and runs it
    /// again. It gives up - rethrowing the last error - on an error that is not transient, when
    /// canRetry says a rerun is not possible, or when the failures have lasted MaxWait.
    /// progress reports the work done so far: when it has grown since the last failure, the
    /// connection worked in between, so the attempts and the MaxWait clock start over.
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<Task<T>> action, Action<string>? retrying,
        CancellationToken ct, Func<bool>? canRetry = null, Func<long>? progress = null)
    {
        var attempt = 0;
        var failing = new Stopwatch();
        var doneAtLastFailure = progress?.Invoke();
        while (true)
        {
            try
            {
                return await action();
            }
            catch (Exception ex) when (IsTransient(ex) && !ct.IsCancellationRequested && (canRetry?.Invoke() ?? true))
            {
                var done = progress?.Invoke();
                if (done != doneAtLastFailure)
                {
                    doneAtLastFailure = done;
                    attempt = 0;
                    failing.Reset();
                }
                failing.Start();
                if (failing.Elapsed >= MaxWait) throw;
                await DelayAsync(ex, attempt++, retrying, ct);
            }
        }
    }
}
