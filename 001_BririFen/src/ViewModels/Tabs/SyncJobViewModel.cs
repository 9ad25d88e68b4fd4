/*
 * Runs a list of sync requests between two MongoDB sides, one request at a time, each reported
 * through its own log entry. SyncRequest works out from its direction which side is the source and
 * which is the target, and names the difference kinds from the source's side. ExecuteAsync first
 * creates every log entry and then calls SyncOneAsync for each request until cancellation.
 * SyncOneAsync does one of four things: applies chosen differences, compares and applies
 * everything, copies the collection, or drops the target. It writes counters, status and message
 * into the entry. Progress and the live summary are recomputed through a throttled UpdateProgress,
 * and the finally block builds the final summary.
 */
using System.Diagnostics;
using Material.Icons;
using MongoDB.Bson;
using MongoDB.Driver;
using BririFen.Services;
using BririFen.ViewModels;

namespace BririFen.ViewModels.Tabs;

public sealed record SyncRequest(
    CompareRequest Compare,
    string Collection,
    SyncDirection Direction,
    SyncMode Mode,
    // The exact documents to apply when Mode is SelectedDocuments.
    IReadOnlyList<DocumentDifference>? Documents = null)
{
    // The datasets the changes are written from and to.
    public CompareSide Source => (Direction == SyncDirection.LeftToRight ? Compare.Left : Compare.Right).For(Collection);
    /// <summary>
    /// Source and Target swap Compare.Left and Compare.Right by Direction, so LeftToRight writes
    /// from Left into Right. Both sides are narrowed to the request's collection with
    /// For(Collection).
    /// </summary>
    public CompareSide Target => (Direction == SyncDirection.LeftToRight ? Compare.Right : Compare.Left).For(Collection);

    // The difference kinds from the source's point of view.
    public DifferenceKind OnlySource => Direction == SyncDirection.LeftToRight
        ? DifferenceKind.OnlyLeft : DifferenceKind.OnlyRight;
    /// <summary>
    /// The mirror of OnlySource: with RightToLeft, documents that exist only in the target are
    /// OnlyLeft.
    /// </summary>
    public DifferenceKind OnlyTarget => Direction == SyncDirection.LeftToRight
        ? DifferenceKind.OnlyRight : DifferenceKind.OnlyLeft;

    /// <summary>
    /// Every mode not named above, DropCollection included, falls through to "Drop collection".
    /// </summary>
    public string ActionText => Mode switch
    {
        SyncMode.SelectedDocuments => "Selected documents",
        SyncMode.AllDifferences => "All differences",
        SyncMode.CopyCollection => "Copy collection",
        _ => "Drop collection"
    };
}

public sealed class SyncJobViewModel : JobViewModel
{
    public IReadOnlyList<SyncRequest> Requests { get; }
    public override string Kind => "Sync";
    public override MaterialIconKind Icon => MaterialIconKind.Sync;
    public override bool ShowDeleted => true;

    /// <summary>The requests run one after the other, each with its own log entry.</summary>
    public SyncJobViewModel(IReadOnlyList<SyncRequest> requests) => Requests = requests;

    /// <summary>
    /// Each request contributes both of its connection ids, so requests that share a connection
    /// yield the same id more than once.
    /// </summary>
    protected override IEnumerable<string> ConnectionIds =>
        Requests.SelectMany(r => new[] { r.Source.Connection.Id, r.Target.Connection.Id });

    public override string Title
    {
        get
        {
            // Clearing Collection means writes to different collections of one database count as a
            // single target for Distinct. For example, three requests into two collections of one
            // database give "Sync" plus Plural(3, "collection"), then "→" and that database's
            // Display.
            var targets = Requests.Select(r => r.Target with { Collection = null }).Distinct().ToList();
            var what = Requests.Count == 1 ? Requests[0].Collection : Plural(Requests.Count, "collection");
            return "Sync " + what + " → " + (targets.Count == 1 ? targets[0].Display : $"{targets.Count} targets");
        }
    }

    // The per-collection log entries, in request order, for the UI to link from its rows.
    public IReadOnlyList<(SyncRequest Request, JobLogEntry Entry)>? Results { get; private set; }

    protected override async Task ExecuteAsync()
    {
        // Each run gets a fresh token source; the finally block disposes it and nulls it.
        Cts = new CancellationTokenSource();
        var ct = Cts.Token;
        IsRunning = true;
        Stopwatch.Start();
        var started = DateTime.Now;
        string? fatal = null;

        try
        {
            // Pair each request with its log entry up front, so the rows appear right away.
            var results = new List<(SyncRequest Request, JobLogEntry Entry)>();
            foreach (var request in Requests)
            {
                // Total is null when there is no document list. AllDifferences fills it in later
                // from compare progress.
                var entry = new JobLogEntry
                {
                    Source = request.Source.Display,
                    Target = request.Target.Display,
                    Action = request.ActionText,
                    Total = request.Documents?.Count
                };
                Log.Add(entry);
                results.Add((request, entry));
            }
            Results = results;
            UpdateProgress();

            foreach (var (request, entry) in results)
            {
                // Cancellation is checked only between requests, and the remaining requests are
                // never started. Cancellation inside a request is caught by SyncOneAsync, so the
                // loop reaches this check.
                if (ct.IsCancellationRequested) break;
                await SyncOneAsync(request, entry, ct);
                UpdateProgress();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { fatal = DescribeError(ex); }
        finally
        {
            Stopwatch.Stop();
            FinishLog();
            // The flag is OR'd so that errors flagged earlier stay set. A fatal error here is one
            // thrown outside SyncOneAsync's own catch, such as while building the entries.
            HasErrors |= fatal is not null;
            IsRunning = false;
            // Progress is forced to 1 even after a cancel or a fatal error, so the bar ends full.
            Progress = 1;
            // The token is read before Cts is disposed two lines below.
            Summary = BuildSummary(started, ct.IsCancellationRequested, fatal);
            Cts?.Dispose();
            Cts = null;
            // Raised last, once status, summary and the log are final.
            RaiseCompleted();
        }
    }

    private async Task SyncOneAsync(SyncRequest request, JobLogEntry entry, CancellationToken ct)
    {
        entry.Status = JobEntryStatus.Running;
        var stopwatch = Stopwatch.StartNew();
        // The value ShowRetrying returns is passed as the retrying argument to every Mongo call
        // this request makes.
        var retrying = ShowRetrying(entry);
        try
        {
            // Left and right are always the compare sides whatever the direction; ApplyAsync
            // receives Direction separately.
            var left = request.Compare.Left.GetCollection(request.Collection);
            var right = request.Compare.Right.GetCollection(request.Collection);
            // Reports that arrive after the entry has left Running are dropped, so a late report
            // cannot overwrite the final counters or duration.
            IProgress<SyncResult> applied = new Progress<SyncResult>(r =>
            {
                if (entry.Status != JobEntryStatus.Running) return;
                ApplySyncResult(entry, r);
                entry.Duration = FormatDuration(stopwatch.Elapsed);
                UpdateProgress();
            });

            switch (request.Mode)
            {
                case SyncMode.SelectedDocuments:
                {
                    // A null Documents list applies an empty array, so nothing is written and
                    // Processed ends at 0.
                    var result = await Task.Run(() => MongoComparer.ApplyAsync(left, right,
                        request.Direction, request.Documents ?? Array.Empty<DocumentDifference>(), retrying, applied.Report, ct), ct);
                    ApplySyncResult(entry, result);
                    // Processed comes from the size of the requested list, not from the result
                    // counters.
                    entry.Processed = request.Documents?.Count ?? 0;
                    entry.Message = BuildResultMessage(result);
                    break;
                }
                case SyncMode.AllDifferences:
                {
                    // The source is looked up again because it may have gone since the compare. A
                    // null result throws, and the catch below turns it into a Failed entry with
                    // this message.
                    var sourceInfo = await Task.Run(() => MongoCopier.GetCollectionInfoAsync(
                        request.Source.GetDatabase(), request.Source.Collection, ct), ct)
                        ?? throw new InvalidOperationException(request.Source.Display + " does not exist any more.");
                    // A view has no documents to diff, so it is recreated on the target instead.
                    // This call passes true where CopyCollection passes false.
                    if (CompareJobViewModel.IsView(sourceInfo))
                    {
                        await Task.Run(() => MongoCopier.CopyViewAsync(sourceInfo, request.Target.GetDatabase(),
                            request.Target.Collection, true, ct, retrying), ct);
                        entry.Processed = 1;
                        entry.Message = "The view was created again from the source definition.";
                        break;
                    }
                    // If the compare never invokes the callback, the entry ends with all counters
                    // at zero.
                    var total = new SyncResult(0, 0, 0, 0);
                    var totalSync = new object();
                    var options = request.Compare.Options(retrying);
                    var progress = new Progress<CompareProgress>(p =>
                    {
                        if (entry.Status != JobEntryStatus.Running) return;
                        entry.Processed = p.Read;
                        entry.Total = p.Total;
                        UpdateProgress();
                    });
                    // The inner ApplyAsync gets no progress callback; the summed total is reported
                    // instead.
                    await Task.Run(() => MongoComparer.CompareAsync(left, right, options, async (found, token) =>
                    {
                        var r = await MongoComparer.ApplyAsync(left, right, request.Direction, found, retrying, null, token);
                        // Compare invokes this callback per batch, possibly concurrently, so the
                        // running total is summed and reported under a lock, in the order summed;
                        // SyncResult supports +, so total is replaced, not mutated, and the
                        // reported value is a snapshot.
                        lock (totalSync)
                        {
                            total += r;
                            applied.Report(total);
                        }
                    }, progress, ct), ct);
                    ApplySyncResult(entry, total);
                    // This raises Processed to at least Total so the row reads complete. For
                    // example, with Read 980 and Total 1000, Processed becomes 1000; a null Total
                    // counts as 0.
                    entry.Processed = Math.Max(entry.Processed, entry.Total ?? 0);
                    entry.Message = BuildResultMessage(total);
                    break;
                }
                case SyncMode.CopyCollection:
                {
                    var sourceDb = request.Source.GetDatabase();
                    var targetDb = request.Target.GetDatabase();
                    var sourceInfo = await Task.Run(() => MongoCopier.GetCollectionInfoAsync(
                        sourceDb, request.Source.Collection, ct), ct)
                        ?? throw new InvalidOperationException(request.Source.Display + " does not exist any more.");
                    if (CompareJobViewModel.IsView(sourceInfo))
                    {
                        await Task.Run(() => MongoCopier.CopyViewAsync(sourceInfo, targetDb,
                            request.Target.Collection, false, ct, retrying), ct);
                        entry.Processed = 1;
                        entry.Message = "View created.";
                        break;
                    }
                    var options = new CopyOptions
                    {
                        TargetIsNew = true,
                        CopyIndexes = true,
                        SourceInfo = sourceInfo,
                        SameServer = request.Source.Connection.Id == request.Target.Connection.Id,
                        Retrying = retrying
                    };
                    var copyProgress = EntryProgress(entry, UpdateProgress);
                    var result = await Task.Run(() => MongoCopier.CopyCollectionAsync(
                        sourceDb.GetCollection<BsonDocument>(request.Source.Collection), targetDb,
                        request.Target.Collection, options, copyProgress, ct), ct);
                    entry.Inserted = result.Inserted;
                    entry.Replaced = result.Replaced;
                    entry.Skipped = result.Skipped;
                    // Processed is the sum of the three copy counters, since the copy reports no
                    // separate read count.
                    entry.Processed = result.Inserted + result.Replaced + result.Skipped;
                    // The message is empty when the copy was not done by the server and gave no
                    // warnings.
                    entry.Message = string.Join(" ", result.CopiedByServer
                        ? result.Warnings.Prepend("Copied by the server.") : result.Warnings);
                    foreach (var warning in result.Warnings) AddWarning(warning);
                    // Warnings give the row Warning instead of Done. The return skips both the
                    // Done assignment and the duration at the end, so the duration is set here.
                    if (result.Warnings.Count > 0)
                    {
                        entry.Status = JobEntryStatus.Warning;
                        entry.Duration = FormatDuration(stopwatch.Elapsed);
                        return;
                    }
                    break;
                }
                case SyncMode.DropCollection:
                {
                    var targetDb = request.Target.GetDatabase();
                    // The drop runs through MongoRetry.RunAsync with this request's retrying
                    // value.
                    await Task.Run(() => MongoRetry.RunAsync(
                        () => targetDb.DropCollectionAsync(request.Target.Collection, ct), retrying, ct), ct);
                    entry.Processed = 1;
                    entry.Message = "Dropped.";
                    break;
                }
            }
            // Reached only through the break statements; CopyCollection with warnings returns
            // before this line.
            entry.Status = JobEntryStatus.Done;
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException lands here, whatever token raised it, and the loop in
            // ExecuteAsync then stops at its check.
            entry.Status = JobEntryStatus.Cancelled;
            entry.Message = "Cancelled. The documents synced so far stay in the target.";
        }
        catch (Exception ex)
        {
            // The exception does not propagate, so the next request still runs.
            entry.Status = JobEntryStatus.Failed;
            entry.Message = DescribeError(ex);
        }
        entry.Duration = FormatDuration(stopwatch.Elapsed);
    }

    // Called as documents get applied, possibly more often than the screen is worth redrawing.
    private void UpdateProgress() => Throttle(() =>
    {
        Progress = DocumentsFraction();
        // If the throttled action runs after IsRunning is cleared, it leaves Summary alone, so the
        // final text from BuildSummary stays.
        if (!IsRunning) return;
        var done = Log.Count(e => e.IsFinished);
        Summary = $"Syncing… {done:N0} of {Log.Count:N0} collections done; "
                  + $"inserted: {Log.Sum(e => e.Inserted):N0}, replaced: {Log.Sum(e => e.Replaced):N0}, "
                  + $"deleted: {Log.Sum(e => e.Deleted):N0}";
    });

    private string BuildSummary(DateTime started, bool cancelled, string? fatal)
    {
        // A fatal error replaces the whole summary, counters included.
        if (fatal is not null) return "Failed: " + fatal;
        // Rows with Warning status count as synced together with Done.
        var what = $"{(cancelled ? "Cancelled" : "Finished")} {started:T} in {FormatDuration(Stopwatch.Elapsed)}. "
                   + $"Synced: {Count(JobEntryStatus.Done, JobEntryStatus.Warning)}, "
                   + $"failed: {Count(JobEntryStatus.Failed)}";
        var cancelledCount = Count(JobEntryStatus.Cancelled);
        // The cancelled count appears only when it is above zero.
        if (cancelledCount > 0) what += $", cancelled: {cancelledCount}";
        return what + $"; documents inserted: {Log.Sum(e => e.Inserted):N0}, "
                   + $"replaced: {Log.Sum(e => e.Replaced):N0}, deleted: {Log.Sum(e => e.Deleted):N0}";
    }

    // The counters on a per-collection row during and after the sync.
    internal static void ApplySyncResult(JobLogEntry entry, SyncResult result)
    {
        entry.Inserted = result.Inserted;
        entry.Replaced = result.Replaced;
        entry.Deleted = result.Deleted;
        // NotFound documents are shown as skipped on the row.
        entry.Skipped = result.NotFound;
    }

    /// <summary>
    /// For example, Inserted 1200 and the rest 0 give "Inserted: 1,200, replaced: 0, deleted: 0."
    /// in an English culture. A positive NotFound appends the skipped clause before the period.
    /// </summary>
    internal static string BuildResultMessage(SyncResult result)
        => $"Inserted: {result.Inserted:N0}, replaced: {result.Replaced:N0}, deleted: {result.Deleted:N0}"
           + (result.NotFound > 0 ? $"; not in the source any more (skipped): {result.NotFound:N0}" : "") + ".";

    /// <summary>
    /// This counts log entries whose status matches any of the given statuses.
    /// </summary>
    private int Count(params JobEntryStatus[] statuses) => Log.Count(e => statuses.Contains(e.Status));
}
