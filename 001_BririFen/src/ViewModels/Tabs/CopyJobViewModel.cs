/*
 * Copies a list of collections or views between saved connections as one job, with one log entry
 * per request, so request i and Log[i] always belong together. ExecuteAsync first checks which
 * targets already exist, unless targets are dropped, then runs CopyOneAsync for each request in
 * order and adds up the results. CopyOneAsync asks about an existing target through
 * DecideCollisionAsync, then either recreates a view or hands the collection to MongoCopier with
 * options built from the job settings and the answer. Cancellation ends the loop between requests,
 * and the finally block still records the result, warnings and summary, and raises completion.
 */
using System.Diagnostics;
using BririFen.Models;
using BririFen.Services;
using Material.Icons;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.ViewModels.Tabs;

/// <summary>One collection (or view) to copy: where from and where to.</summary>
public sealed record CopyRequest(SavedConnection Source, string SourceDatabase, string SourceCollection,
    SavedConnection Target, string TargetDatabase, string TargetCollection)
{
    /// <summary>
    /// These strings are also each log entry's Source and Target, and Summary shows the source
    /// while that entry copies.
    /// </summary>
    public string SourceDisplay => $"{Source.DisplayName} / {SourceDatabase}.{SourceCollection}";
    public string TargetDisplay => $"{Target.DisplayName} / {TargetDatabase}.{TargetCollection}";
}

/// <summary>
/// Copies collections, one log entry each, through MongoCopier. A target that exists is asked
/// about (ResolveCollision) unless the target is dropped first: AddNew inserts only documents
/// whose _id is new, Replace drops the target and copies, UpdateExisting overwrites documents
/// with the same _id and inserts the new ones, Skip leaves it alone. Views are copied as views.
/// </summary>
public sealed class CopyJobViewModel : JobViewModel
{
    readonly IReadOnlyList<CopyRequest> _requests;
    readonly BsonDocument _filter;
    readonly bool _copyIndexes;
    readonly bool _dropTarget;

    /// <param name="filter">Which source documents are copied; empty copies them all.</param>
    public CopyJobViewModel(IReadOnlyList<CopyRequest> requests, BsonDocument filter, bool copyIndexes, bool dropTarget,
        CollisionAction? defaultAction = null) : base(defaultAction)
    {
        _requests = requests;
        _filter = filter;
        _copyIndexes = copyIndexes;
        _dropTarget = dropTarget;
        // Entries are added in request order; ExecuteAsync and CreateRetryJob find a request's
        // entry by the same index.
        foreach (var request in requests)
            Log.Add(new JobLogEntry { Source = request.SourceDisplay, Target = request.TargetDisplay });
    }

    /// <summary>
    /// With one request on a single server, the title is "Copy orders to shop.orders". If the
    /// target is on another server, TargetDisplay adds that connection's name. Two or more requests
    /// go through Plural with the count.
    /// </summary>
    public override string Title => _requests switch
    {
        // The target server is named only when it is another one.
        [var r] when r.Source.Id != r.Target.Id => $"Copy {r.SourceCollection} to {r.TargetDisplay}",
        [var r] => $"Copy {r.SourceCollection} to {r.TargetDatabase}.{r.TargetCollection}",
        _ => $"Copy {Plural(_requests.Count, "collection")}",
    };
    public override string Kind => "Copy";
    public override MaterialIconKind Icon => MaterialIconKind.DatabaseExport;

    /// <summary>
    /// Distinct lists a same-server request's connection once.
    /// </summary>
    protected override IEnumerable<string> ConnectionIds =>
        _requests.SelectMany(r => new[] { r.Source.Id, r.Target.Id }).Distinct();

    protected override bool SupportsRetry => true;

    /// <summary>The failed and cancelled collections again, with the same settings and the same collision prompt.</summary>
    protected override JobViewModel CreateRetryJob() => new CopyJobViewModel(
        _requests.Where((_, i) => Log[i].Status is JobEntryStatus.Failed or JobEntryStatus.Cancelled).ToList(),
        _filter, _copyIndexes, _dropTarget) { ResolveCollision = ResolveCollision };

    /// <summary>What all entries copied, once the job has finished.</summary>
    public CopyResult Result { get; private set; } = new(0, 0, 0);

    protected override async Task ExecuteAsync()
    {
        // Each run gets a new token source, and ct is taken from it once for the whole run.
        Cts = new CancellationTokenSource();
        var ct = Cts.Token;
        IsRunning = true;
        Stopwatch.Start();
        var total = new CopyResult(0, 0, 0);
        try
        {
            // Which targets exist decides up front how many collisions are still to come.
            Summary = "Checking the targets…";
            // When targets are dropped, every flag stays false, so no prompt is ever shown.
            var exists = new bool[_requests.Count];
            if (!_dropTarget)
                for (var i = 0; i < _requests.Count; i++)
                {
                    var r = _requests[i];
                    // A null collection info means the target does not exist. Retries are shown on
                    // that request's own log entry.
                    exists[i] = await Task.Run(() => MongoRetry.RunAsync(() => MongoCopier.GetCollectionInfoAsync(
                        TargetDatabase(r), r.TargetCollection, ct), ShowRetrying(Log[i]), ct), ct) is not null;
                }
            // Cancellation is checked between requests; a request cancelled midway returns null
            // from CopyOneAsync.
            for (var i = 0; i < _requests.Count && !ct.IsCancellationRequested; i++)
            {
                // With exists = [true, false, true, true], request 0 sees 2 collisions still to
                // come, at indexes 2 and 3.
                var remaining = exists.Skip(i + 1).Count(e => e);
                // Skipped, failed and cancelled requests give null and add nothing to the total.
                if (await CopyOneAsync(_requests[i], Log[i], exists[i], remaining, ct) is { } result)
                    total += result;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            Stopwatch.Stop();
            Result = total;
            foreach (var warning in total.Warnings) AddWarning(warning);
            FinishLog();
            IsRunning = false;
            // A cancelled job keeps the fraction of documents copied instead of jumping to full.
            Progress = ct.IsCancellationRequested ? DocumentsFraction() : 1;
            var failed = Log.Count(e => e.Status == JobEntryStatus.Failed);
            // Only Failed entries count here; entries with warnings still end in "Done. " or
            // "Cancelled. ", followed by the copied totals and the duration.
            Summary = (ct.IsCancellationRequested ? "Cancelled. " : failed > 0 ? Plural(failed, "collection") + " failed. " : "Done. ")
                      + total.Summary + $" ({FormatDuration(Stopwatch.Elapsed)})";
            RaiseCompleted();
        }
    }

    /// <summary>Copies one collection or view; its result, or null when it was skipped or failed.</summary>
    async Task<CopyResult?> CopyOneAsync(CopyRequest request, JobLogEntry entry, bool targetExists, int remaining, CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        var retrying = ShowRetrying(entry);
        entry.Status = JobEntryStatus.Running;
        try
        {
            var sourceDb = MongoClients.Get(request.Source).GetDatabase(request.SourceDatabase);
            var targetDb = TargetDatabase(request);
            // If the source disappeared after the job was made, the exception below logs the entry
            // as failed.
            var sourceInfo = await Task.Run(() => MongoRetry.RunAsync(() => MongoCopier.GetCollectionInfoAsync(
                sourceDb, request.SourceCollection, ct), retrying, ct), ct)
                ?? throw new InvalidOperationException(request.SourceDisplay + " does not exist any more.");
            // Collection info without a "type" field counts as a collection.
            var isView = sourceInfo.GetValue("type", "collection").AsString == "view";

            CollisionAction? action = null;
            if (targetExists)
            {
                // A null answer ends the entry with no result.
                action = await DecideCollisionAsync(entry, isView, targetDb.GetCollection<BsonDocument>(request.TargetCollection), remaining, ct);
                if (action is null) return null;
                // A view has no documents to add or update, so only Replace copies it.
                if (action == CollisionAction.Skip || (isView && action != CollisionAction.Replace))
                {
                    entry.Action = "Skip";
                    entry.Status = JobEntryStatus.Skipped;
                    entry.Message = "The target exists; it was left as it is.";
                    entry.Duration = FormatDuration(stopwatch.Elapsed);
                    return null;
                }
            }
            // The action stays null when the target did not exist, which gives "Copy", or "Drop
            // and copy" when the job drops targets.
            entry.Action = action switch
            {
                CollisionAction.Replace => "Replace",
                CollisionAction.AddNew => "Add new",
                CollisionAction.UpdateExisting => "Update existing",
                _ => _dropTarget ? "Drop and copy" : "Copy",
            };
            Summary = "Copying " + entry.Source;

            if (isView)
            {
                // The existing view is replaced only when the job drops targets or the answer was
                // Replace. Processed = 1 counts the one view, and the zero result leaves the
                // document totals unchanged.
                await Task.Run(() => MongoCopier.CopyViewAsync(sourceInfo, targetDb, request.TargetCollection,
                    _dropTarget || action == CollisionAction.Replace, ct, retrying), ct);
                entry.Processed = 1;
                entry.Message = "View created.";
                entry.Status = JobEntryStatus.Done;
                return new CopyResult(0, 0, 0);
            }

            // Only UpdateExisting overwrites documents whose _id already exists. AddNew, and a
            // target that is new or dropped, use Skip. Replace also sets DropTarget, so nothing is
            // left to collide.
            var options = new CopyOptions
            {
                Filter = _filter,
                CopyIndexes = _copyIndexes,
                DropTarget = _dropTarget || action == CollisionAction.Replace,
                TargetIsNew = !targetExists,
                ExistingDocuments = action == CollisionAction.UpdateExisting ? ExistingDocuments.Replace : ExistingDocuments.Skip,
                SourceInfo = sourceInfo,
                SameServer = request.Source.Id == request.Target.Id,
                Retrying = retrying,
            };
            // Progress reports fill the entry only while it is Running, and each report also
            // refreshes the job's fraction.
            var progress = EntryProgress(entry, UpdateProgress);
            var result = await Task.Run(() => MongoCopier.CopyCollectionAsync(
                sourceDb.GetCollection<BsonDocument>(request.SourceCollection), targetDb, request.TargetCollection,
                options, progress, ct), ct);
            entry.Inserted = result.Inserted;
            entry.Replaced = result.Replaced;
            entry.Skipped = result.Skipped;
            entry.Processed = result.Inserted + result.Replaced + result.Skipped;
            // Total keeps the last reported value; it falls back to the processed count only if no
            // report came.
            entry.Total ??= entry.Processed;
            // For example "Copied by the server. <summary>. <warning> <warning>", with the first
            // part only when the server did the copy.
            entry.Message = string.Join(" ", (result.CopiedByServer ? ["Copied by the server."] : Array.Empty<string>())
                .Append(result.Summary + ".").Concat(result.Warnings));
            // A copy with warnings ends as Warning. The summary does not count it as failed.
            entry.Status = result.Warnings.Count > 0 ? JobEntryStatus.Warning : JobEntryStatus.Done;
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            entry.Status = JobEntryStatus.Cancelled;
            return null;
        }
        catch (Exception ex)
        {
            entry.Message = DescribeError(ex);
            entry.Status = JobEntryStatus.Failed;
            return null;
        }
        finally
        {
            // The duration and job progress are updated on every way out, including a skip, so the
            // fraction also counts entries that ended without copying.
            entry.Duration = FormatDuration(stopwatch.Elapsed);
            UpdateProgress();
        }
    }

    /// <summary>
    /// Each call looks up the target's client through MongoClients and takes the database from it.
    /// </summary>
    static IMongoDatabase TargetDatabase(CopyRequest request) =>
        MongoClients.Get(request.Target).GetDatabase(request.TargetDatabase);

    /// <summary>
    /// Progress is set through Throttle.
    /// </summary>
    void UpdateProgress() => Throttle(() => Progress = DocumentsFraction());
}
