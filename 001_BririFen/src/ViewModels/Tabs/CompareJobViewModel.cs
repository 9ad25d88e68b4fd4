/*
 * Compares the collections of two MongoDB sides and reports document differences for each
 * collection name found on either side. ExecuteAsync reads collection info from both sides and
 * builds one CompareItem and log entry per name. A bounded number of workers then drain a shared
 * queue, calling CompareOneAsync for each item. CompareOneAsync records a one-sided result,
 * compares view definitions, or runs a document comparison through MongoComparer alongside an
 * index comparison. Progress callbacks and UpdateProgress refresh counts and the running summary
 * while _comparing is set, and the finally block settles leftover outcomes and writes the final
 * summary.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Material.Icons;
using MongoDB.Bson;
using MongoDB.Driver;
using BririFen.Services;

namespace BririFen.ViewModels.Tabs;

public sealed class CompareJobViewModel : JobViewModel
{
  public const int DefaultParallelism = 4;

  /// <summary>
  /// A comparison can produce one item per differing document; cap the retained <c>_id</c> list per collection.
  /// </summary>
  public static int MaxListedDifferences { get; set; } = 20000;

  private readonly int _parallelism;
  /// <summary>
  /// Set only between item setup and the finally block, so UpdateProgress stops rewriting Summary
  /// once the final summary is being built.
  /// </summary>
  private bool _comparing;

  public CompareRequest Request { get; }
  public ObservableCollection<CompareItem> Items { get; } = [];

  public override string Kind => "Compare";
  public override MaterialIconKind Icon => MaterialIconKind.Compare;
  public override bool ShowWriteCounts => false;

  public override string Title => $"Compare {Request.Left.Display} ↔ {Request.Right.Display}";

  protected override IEnumerable<string?> ConnectionIds => [Request.Left.Connection.Id, Request.Right.Connection.Id];

  /// <summary>
  /// Recomputed on every read from Items, so it is raised by hand in UpdateProgress and the finally
  /// block.
  /// </summary>
  public long TotalDifferences => Items.Sum(i => i.Differences);

  /// <summary>At most <paramref name="parallelism"/> collections are compared at once.</summary>
  public CompareJobViewModel(CompareRequest request, int parallelism = DefaultParallelism)
  {
    Request = request;
    _parallelism = parallelism;
  }

  protected override async Task ExecuteAsync()
  {
    // State from any earlier run is cleared first so the same job can run again; this token source
    // is disposed and nulled in the finally block.
    Cts = new CancellationTokenSource();
    var ct = Cts.Token;
    IsRunning = true;
    Log.Clear();
    Items.Clear();
    Warnings.Clear();
    OnPropertyChanged(nameof(HasWarnings));
    HasErrors = false;
    SelectedEntry = null;
    Stopwatch.Restart();
    var started = DateTime.Now;

    string? fatal = null;
    try
    {
      Summary = "Reading the collections of both sides…";
      // Listing runs on the thread pool; either side failing to list lands in the general catch
      // and becomes the fatal error.
      var (leftInfos, rightInfos) = await Task.Run(() => ListBothSidesAsync(ct), ct);

      // One entry per collection present on either side.
      var names = leftInfos.Keys.Concat(rightInfos.Keys).Distinct(StringComparer.Ordinal)
        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
      // Names are made distinct ordinally, so "Users" and "users" give two rows, while the
      // case-insensitive ordering places them next to each other.
      foreach (var name in names)
      {
        var left = leftInfos.GetValueOrDefault(name);
        var right = rightInfos.GetValueOrDefault(name);
        var entry = new JobLogEntry
        {
          Source = Request.Left.For(name).Display,
          Target = Request.Right.For(name).Display,
          Action = "Compare documents"
        };
        // Each name came from at least one dictionary, so left ?? right always has a value; the
        // view flag comes from the left side when both exist.
        var item = new CompareItem
        {
          Name = name,
          Entry = entry,
          LeftExists = left is not null,
          RightExists = right is not null,
          IsView = IsView(left ?? right!)
        };
        Items.Add(item);
        Log.Add(entry);
      }

      // Set before the first UpdateProgress call so the running "Comparing…" summary appears
      // straight away.
      _comparing = true;
      UpdateProgress();
      // Queued in Items order, so collections start in the same case-insensitive name order as the
      // rows.
      var queue = new Queue<(CompareItem Item, BsonDocument? Left, BsonDocument? Right)>(
        Items.Select(i => (i, leftInfos.GetValueOrDefault(i.Name), rightInfos.GetValueOrDefault(i.Name))));

      async Task RunCollectionWorkerAsync()
      {
        // Once cancellation is requested, workers take no further items, and undequeued items keep
        // Outcome Pending.
        while (!ct.IsCancellationRequested && queue.TryDequeue(out var next))
        {
          await CompareOneAsync(next.Item, next.Left, next.Right, ct);
          UpdateProgress();
        }
      }

      // The worker count is the parallelism clamped to between 1 and the queue length: parallelism
      // 4 with 2 collections gives 2 workers, and with 0 collections it gives 1 worker that finds
      // the queue empty.
      await Task.WhenAll(Enumerable.Range(0, Math.Min(Math.Max(_parallelism, 1), Math.Max(queue.Count, 1)))
        .Select(_ => RunCollectionWorkerAsync()));
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested)
    {
    }
    catch (Exception ex)
    {
      // OperationCanceledException only reaches here when this job's token was not cancelled; it
      // is then reported as a failure.
      fatal = DescribeError(ex);
    }
    finally
    {
      _comparing = false;
      Stopwatch.Stop();
      FinishLog();
      // Collections stay pending only when cancelled; there is nothing more to do for them.
      foreach (var item in Items.Where(i => i.Outcome == CompareOutcome.Pending))
        item.Outcome = item.Entry.Status == JobEntryStatus.Failed ? CompareOutcome.Failed : CompareOutcome.Pending;

      // ORed so a true value already set is kept.
      HasErrors |= fatal is not null;
      IsRunning = false;
      // Progress is forced to full even when cancelled or failed.
      Progress = 1;
      Summary = BuildSummary(started, ct.IsCancellationRequested, fatal);
      OnPropertyChanged(nameof(TotalDifferences));
      Cts?.Dispose();
      Cts = null;
      RaiseCompleted();
    }
  }

  private async Task<(Dictionary<string, BsonDocument> Left, Dictionary<string, BsonDocument> Right)>
    ListBothSidesAsync(CancellationToken ct)
  {
    var left = await ReadSideInfosAsync(Request.Left, ct);
    var right = await ReadSideInfosAsync(Request.Right, ct);

    // Comparing one specific collection of each side may legitimately map onto differently named collections; key
    // the right side by the left name so the two are treated as the same collection.
    var leftName = Request.Left.Collection;
    var rightName = Request.Right.Collection;
    // When two differently named collections are compared, e.g. left "orders" and right
    // "orders_old", the right dictionary becomes { "orders": info }. A missing right collection
    // leaves it empty, which gives OnlyLeft.
    if (leftName is not null && rightName is not null && leftName != rightName)
      right = right.ToDictionary(_ => leftName, r => r.Value, StringComparer.Ordinal);

    return (left, right);
  }

  /// <summary>
  /// Lists the collections of one side, as name → collection-info document. An empty dictionary when the requested
  /// collection does not exist.
  /// </summary>
  internal static async Task<Dictionary<string, BsonDocument>> ReadSideInfosAsync(CompareSide side, CancellationToken ct)
  {
    var database = side.GetDatabase();
    // Only the named collection's info is fetched; when it is missing, the empty dictionary makes
    // the name appear on the other side only.
    if (side.Collection is { } name)
    {
      var info = await MongoCopier.GetCollectionInfoAsync(database, name, ct);
      return info is null ? [] : new Dictionary<string, BsonDocument>(StringComparer.Ordinal) { [name] = info };
    }

    var infos = await MongoCopier.ListCollectionInfosAsync(database, ct);
    // Keyed by each info's "name"; ToDictionary throws on a duplicate key.
    return infos.ToDictionary(i => i["name"].AsString, StringComparer.Ordinal);
  }

  private async Task CompareOneAsync(CompareItem item, BsonDocument? left, BsonDocument? right, CancellationToken ct)
  {
    var entry = item.Entry;
    entry.Status = JobEntryStatus.Running;
    var stopwatch = Stopwatch.StartNew();
    var retrying = ShowRetrying(entry);

    try
    {
      if (left is null || right is null)
      {
        // A missing left side means the collection exists only on the right, and vice versa.
        item.Outcome = left is null ? CompareOutcome.OnlyRight : CompareOutcome.OnlyLeft;
        entry.Action = "Only on one side";
        entry.Message = (item.IsView ? "The view" : "The collection") + " exists only on the "
                        + (left is null ? "right" : "left") + " side.";
        entry.Status = JobEntryStatus.Done;
      }
      else if (item.IsView)
      {
        entry.Action = "Compare view";
        // BsonDocument equality compares element names, values and order, so pipelines with the
        // same stages in a different order differ.
        var same = ViewDefinition(left).Equals(ViewDefinition(right));
        item.Outcome = same ? CompareOutcome.Same : CompareOutcome.Different;
        entry.Message = same
                          ? "The view definitions are the same."
                          : "The view definitions differ (the source collection or the pipeline).";
        entry.Status = JobEntryStatus.Done;
      }
      else
      {
        var leftCollection = Request.Left.GetCollection(item.Name);
        var rightCollection = Request.Right.GetCollection(item.Name);
        var progress = new Progress<CompareProgress>(p =>
        {
          // Progress<T> delivers reports asynchronously, so a report arriving after the entry
          // finished is dropped rather than overwriting the final counts.
          if (entry.Status != JobEntryStatus.Running) return;
          entry.Processed = p.Read;
          entry.Total = p.Total;
          item.OnlyLeft = p.OnlyLeft;
          item.OnlyRight = p.OnlyRight;
          item.Different = p.Different;
          item.Same = p.Same;
          item.RefreshCounts();
          entry.Duration = FormatDuration(stopwatch.Elapsed);
          UpdateProgress();
        });

        var options = Request.Options(retrying);
        // Index comparison starts alongside the document comparison and is awaited only after it,
        // so the two overlap.
        var indexes = Task.Run(() => CompareIndexesAsync(leftCollection, rightCollection, retrying, ct), ct);
        var result = await Task.Run(
          () => MongoComparer.CompareAsync(leftCollection, rightCollection, options,
            (found, _) =>
            {
              // Each batch of differing ids is added to the item, which is given
              // MaxListedDifferences as the cap.
              item.AddDifferences(found, MaxListedDifferences);
              return Task.CompletedTask;
            },
            progress, ct),
          ct);

        // The result's counts replace whatever the last progress report left.
        item.OnlyLeft = result.OnlyLeft;
        item.OnlyRight = result.OnlyRight;
        item.Different = result.Different;
        item.Same = result.Same;
        // Processed is raised to Total when Total is known, so the entry reads complete even if
        // the last report lagged; a null Total leaves Processed unchanged.
        entry.Processed = Math.Max(entry.Processed, entry.Total ?? 0);
        item.Outcome = result.Differences == 0 ? CompareOutcome.Same : CompareOutcome.Different;

        var message = result.Summary;
        // Awaiting this does not throw for Mongo, timeout or cancellation errors, because
        // CompareIndexesAsync returns null for those.
        var indexNote = await indexes;
        if (indexNote is not null)
        {
          item.Note = indexNote;
          message += " " + indexNote;
        }

        entry.Message = message;
        entry.Status = JobEntryStatus.Done;
      }
    }
    catch (OperationCanceledException)
    {
      // A cancelled collection keeps Outcome Pending, which the finally block in ExecuteAsync
      // leaves as it is.
      entry.Status = JobEntryStatus.Cancelled;
      // The counts already reported stay on the item.
      entry.Message = "Cancelled. The counts cover the part compared so far.";
    }
    catch (Exception ex)
    {
      entry.Status = JobEntryStatus.Failed;
      entry.Message = DescribeError(ex);
      item.Outcome = CompareOutcome.Failed;
    }

    // Runs after success, cancellation and failure alike, so every item ends with refreshed counts
    // and a duration.
    item.RefreshCounts();
    entry.Duration = FormatDuration(stopwatch.Elapsed);
  }

  /// <summary>
  /// Compares the indexes of two collections, case-sensitively. <c>null</c> when they match or either side cannot
  /// be read.
  /// </summary>
  private static async Task<string?> CompareIndexesAsync(
    IMongoCollection<BsonDocument> left, IMongoCollection<BsonDocument> right,
    Action<string>? retrying, CancellationToken ct)
  {
    try
    {
      // The sides are read one after the other, each wrapped in MongoRetry with the same retry
      // callback.
      var leftSpecs = await MongoRetry.RunAsync(() => ReadIndexesAsync(left), retrying, ct);
      var rightSpecs = await MongoRetry.RunAsync(() => ReadIndexesAsync(right), retrying, ct);
      var onlyLeft = leftSpecs.Keys.Except(rightSpecs.Keys).Order(StringComparer.Ordinal).ToList();
      var onlyRight = rightSpecs.Keys.Except(leftSpecs.Keys).Order(StringComparer.Ordinal).ToList();
      // An index with the same name on both sides but a different spec counts as changed:
      // "email_1" unique on the left and non-unique on the right gives "different: email_1".
      var changed = leftSpecs.Keys.Intersect(rightSpecs.Keys)
        .Where(n => !leftSpecs[n].Equals(rightSpecs[n])).Order(StringComparer.Ordinal).ToList();
      if (onlyLeft.Count + onlyRight.Count + changed.Count == 0)
        return null;

      var parts = new List<string>();
      if (onlyLeft.Count > 0)
        parts.Add("only left: " + string.Join(", ", onlyLeft));
      if (onlyRight.Count > 0)
        parts.Add("only right: " + string.Join(", ", onlyRight));
      if (changed.Count > 0)
        parts.Add("different: " + string.Join(", ", changed));
      return "Indexes differ (" + string.Join("; ", parts) + ").";
    }
    catch (Exception ex) when (ex is MongoException or TimeoutException or OperationCanceledException)
    {
      // An unreadable side yields no note, so only the document comparison message is shown.
      return null;
    }
  }

  /// <summary>
  /// Reads the index specifications of a collection by name, without the version and namespace fields.
  /// </summary>
  internal static async Task<Dictionary<string, BsonDocument>> ReadIndexesAsync(IMongoCollection<BsonDocument> collection)
  {
    return (await (await collection.Indexes.ListAsync()).ToListAsync())
      .ToDictionary(s => s["name"].AsString, s =>
      {
        // The spec is cloned so removing fields leaves the listed document intact. "v" and "ns"
        // are dropped so index version and namespace, which differs between databases, do not
        // count as differences.
        var spec = s.DeepClone().AsBsonDocument;
        spec.Remove("v");
        spec.Remove("ns");
        return spec;
      }, StringComparer.Ordinal);
  }

  /// <summary>
  /// The parts of a view's collection info that determine its behavior, so two views built on the same source
  /// collection with the same pipeline compare equal.
  /// </summary>
  private static BsonDocument ViewDefinition(BsonDocument info)
  {
    // Missing fields get defaults, so a view without a pipeline equals one with an empty pipeline.
    var options = info.GetValue("options", new BsonDocument()).AsBsonDocument;
    return new BsonDocument
    {
      ["viewOn"] = options.GetValue("viewOn", ""),
      ["pipeline"] = options.GetValue("pipeline", new BsonArray()),
      ["collation"] = options.GetValue("collation", BsonNull.Value)
    };
  }

  /// <summary>
  /// Info without a "type" field is treated as a collection.
  /// </summary>
  internal static bool IsView(BsonDocument info) => info.GetValue("type", "collection").AsString == "view";

  private void UpdateProgress()
  {
    Throttle(() =>
    {
      // Progress is updated on every call, while the summary text is rewritten only during
      // comparison.
      Progress = DocumentsFraction();
      if (_comparing)
      {
        var finished = Log.Count(e => e.IsFinished);
        var differences = Items.Sum(i => i.Differences);
        // With 3 of 10 collections finished, 1,200 documents read and 5 differences, this reads
        // "Comparing… 3 of 10 collections done; documents read: 1,200; differences so far: 5".
        Summary = $"Comparing… {finished:N0} of {Log.Count:N0} collections done; documents read: {Log.Sum(e => e.Processed):N0}" +
                  (differences > 0 ? $"; differences so far: {differences:N0}" : "");
        OnPropertyChanged(nameof(TotalDifferences));
      }
    });
  }

  private string BuildSummary(DateTime started, bool cancelled, string? fatal)
  {
    if (fatal is not null) return "Failed: " + fatal;

    // Collections compared are those with counts, so one-sided items and views are included only
    // if their HasCounts is set.
    var compared = Items.Count(i => i.HasCounts);
    var differences = Items.Count(i => i.Outcome == CompareOutcome.Different);
    var summary = $"{(cancelled ? "Cancelled" : "Finished")} {started:T} in {FormatDuration(Stopwatch.Elapsed)}. " +
                  $"Collections compared: {compared}, with differences: {differences}, " +
                  $"only left: {Items.Count(i => i.Outcome == CompareOutcome.OnlyLeft)}, " +
                  $"only right: {Items.Count(i => i.Outcome == CompareOutcome.OnlyRight)}";
    // The failed count is appended only when at least one collection failed.
    var failed = Items.Count(i => i.Outcome == CompareOutcome.Failed);
    if (failed > 0)
      summary += $", failed: {failed}";
    return summary +
           $"; documents only left: {Items.Sum(i => i.OnlyLeft):N0}, only right: {Items.Sum(i => i.OnlyRight):N0}, " +
           $"different: {Items.Sum(i => i.Different):N0}, same: {Items.Sum(i => i.Same):N0}";
  }
}
