using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace BririFen.Services;

public static class MongoComparer
{
    static bool SameBytes(RawBsonDocument a, RawBsonDocument b)
    {
        // Raw documents may be backed by several buffer chunks; comparison walks both in step,
        // taking the shorter of the two chunks each time so offsets stay aligned.
        var x = a.Slice;
        var y = b.Slice;
        if (x.Length != y.Length) return false;
        for (var offset = 0; offset < x.Length;)
        {
            var left = x.AccessBackingBytes(offset);
            var right = y.AccessBackingBytes(offset);
            var count = Math.Min(left.Count, right.Count);
            // Clamped to the document length because a backing chunk can extend past the slice's
            // end.
            count = Math.Min(count, x.Length - offset);
            if (!left.AsSpan(0, count).SequenceEqual(right.AsSpan(0, count)))
            {
                return false;
            }
            offset += count;
        }
        return true;
    }

    static BsonValue Detach(BsonValue value)
    {
        // Raw values reference a buffer that will be disposed; round-tripping through a wrapper
        // document yields an owned copy. Other values are returned as they are.
        if (value is RawBsonDocument or RawBsonArray)
        {
            return BsonSerializer.Deserialize<BsonDocument>(
                new BsonDocument("_id", value).ToBson())["_id"];
        }
        return value;
    }

    static DocumentDifference Different(BsonValue id, List<FieldDifference> fields) => new(
        DifferenceKind.Different, id, [.. fields.Take(DocumentDifference.MaxListedFields).Select(f => f.Path)], fields.Count);

    /// <summary>
    /// An empty filter contributes nothing, so it is dropped rather than wrapped in $and.
    /// </summary>
    static BsonDocument And(BsonDocument a, BsonDocument b) => a.ElementCount == 0
        ? b
        : b.ElementCount == 0
            ? a
            : new BsonDocument("$and", new BsonArray { a, b });

    public static async Task<CompareResult> CompareAsync(
        IMongoCollection<BsonDocument> left,
        IMongoCollection<BsonDocument> right,
        CompareOptions options,
        Func<IReadOnlyList<DocumentDifference>, CancellationToken, Task> found,
        IProgress<CompareProgress>? progress,
        CancellationToken ct)
    {
        var retrying = options.Retrying;
        var filter = options.Filter;
        var ignored = options.IgnoredFields;
        var leftStats = await MongoCopier.CollectionStatsAsync(left, retrying, ct);

        var leftTotal = await CountAsync(left, filter, retrying, ct);
        var rightTotal = await CountAsync(right, filter, retrying, ct);
        // Total is unknown if either count failed.
        long? total = leftTotal is { } lt && rightTotal is { } rt ? lt + rt : null;
        long read = 0, onlyLeft = 0, onlyRight = 0, different = 0, same = 0;
        var sync = new object();
        progress?.Report(new CompareProgress(0, total, 0, 0, 0, 0));

        // Raw views of the same collections, sharing their settings and the driver's connection pool.
        var rawLeft = left.Database.GetCollection<RawBsonDocument>(
            left.CollectionNamespace.CollectionName, left.Settings);
        var rawRight = right.Database.GetCollection<RawBsonDocument>(
            right.CollectionNamespace.CollectionName, right.Settings);
        var batchSize = options.BatchSize;
        // Without collection stats no pivots are sampled, and the ranges then come from an empty
        // pivot list.
        var pivots = leftStats is { } stats
            ? await MongoCopier.SampleIdBoundsAsync(left, options.ReadParallelism, stats.Count, retrying, ct)
            : [];
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tasks = IdOrder.Ranges(pivots)
            .Select(range => ReadRangeAsync(range.Low, range.High, cts.Token)).ToArray();
        try
        {
            await Task.WhenAll(tasks);
        }
        catch
        {
            // Prefers a real failure over the cancellations it caused in sibling tasks; if every
            // fault was a cancellation, the original exception is rethrown.
            ThrowFirstError(tasks);
            throw;
        }

        var result = new CompareResult(onlyLeft, onlyRight, different, same);
        // The final report uses read as the total, so progress ends at 100% even when the
        // estimated total was off.
        progress?.Report(new CompareProgress(read, read, onlyLeft, onlyRight, different, same));
        return result;

        async Task ReadRangeAsync(BsonValue? low, BsonValue? high, CancellationToken token)
        {
            // Two tasks per range — one streams LEFT, the other the overlapping RIGHT — pipelined by
            // a bounded channel. Reading both sides is what catches differences, and overlapping the
            // two reads keeps throughput at the slower collection's rate instead of paying for them in
            // sequence.
            var channel = Channel.CreateBounded<List<Doc>>(
                new BoundedChannelOptions(2) { SingleWriter = true, SingleReader = true });
            // Ranges are half-open, low inclusive and high exclusive, so neighbouring ranges never
            // share a document.
            var rangeFilter = And(filter, IdOrder.Between(low, true, high, false));
            var work = new[] { ProduceLeft(), ConsumeRight() };
            try
            {
                // The first failure is awaited at once: a producer blocked on the full channel
                // waits for a consumer that has stopped, so only the cancel below frees it.
                await await Task.WhenAny(work);
                await Task.WhenAll(work);
            }
            catch
            {
                // A failed pipeline must stop its readers rather than let them stream a whole range
                // nobody is comparing.
                await cts.CancelAsync();
                ThrowFirstError(work);
                throw;
            }

            async Task ProduceLeft()
            {
                try
                {
                    var reader = new ResumableReader<RawBsonDocument>(
                        rawLeft, rangeFilter, batchSize, ReadOrder.ById, null, null);
                    await reader.ReadAsync(
                        (batch, t) => channel.Writer.WriteAsync(batch.Select(d => new Doc(d["_id"], d)).ToList(), t).AsTask(),
                        doc => doc, options.MaxBatchBytes, retrying, token);
                    channel.Writer.Complete();
                }
                catch (Exception error)
                {
                    // Completing with the error lets the consumer's ReadAllAsync fail instead of
                    // waiting forever.
                    channel.Writer.TryComplete(error);
                    throw;
                }
            }

            async Task ConsumeRight()
            {
                // Each LEFT batch spans (previous, last], and the batches partition the range without
                // gaps — so one continuous stream of RIGHT, ordered by _id and advancing a cursor,
                // yields exactly that slice per batch without ever re-reading a document. The two sides
                // can hold _id values BsonValue equality calls different (1 vs 1.0), hence the
                // lookups with IdKeyComparer.
                BsonValue? previous = null;
                await foreach (var batch in channel.Reader.ReadAllAsync(token))
                {
                    try
                    {
                        // The id is detached because the raw batch is disposed in the finally
                        // below; an _id read from it would dangle once the next batch arrives.
                        var last = Detach(batch[^1].Id);
                        await CompareBatchAsync(
                            batch, previous ?? low, previous is null, last, true, token);
                        previous = last;
                    }
                    finally
                    {
                        foreach (var doc in batch) doc.Raw.Dispose();
                    }
                }
                // The last batch ends at the range's top; sweep what is left of RIGHT up to exclusive.
                await CompareBatchAsync([], previous ?? low, previous is null, high, false, token);
            }
        }

        async Task CompareBatchAsync(
            List<Doc> docs, BsonValue? low, bool lowInclusive, BsonValue? high, bool highInclusive,
            CancellationToken token)
        {
            var leftKeys = new HashSet<BsonValue>(docs.Count, IdKeyComparer.Instance);
            foreach (var d in docs) leftKeys.Add(d.Id);
            var matched = new Dictionary<BsonValue, Doc>(docs.Count, IdKeyComparer.Instance);
            var extra = new List<DocumentDifference>();
            long rightRead = 0;
            try
            {
                await ReadRightSliceAsync(low, lowInclusive, high, highInclusive, async other =>
                {
                    ++rightRead;
                    if (leftKeys.Contains(other.Id))
                    {
                        // Matched RIGHT documents stay alive until the finally below disposes
                        // them, since their bytes are compared after the slice is read.
                        matched[other.Id] = other;
                        return;
                    }
                    extra.Add(new DocumentDifference(DifferenceKind.OnlyRight, Detach(other.Id), [], 0));
                    other.Raw.Dispose();
                    // Only-right entries are flushed every 5,000 so a long run of RIGHT-only
                    // documents doesn't accumulate in memory; their counts go into the shared
                    // totals here, and the final tally below adds only what remains.
                    if (extra.Count < 5_000) return;
                    var flush = extra;
                    extra = [];
                    lock (sync) { read += rightRead; onlyRight += flush.Count; }
                    rightRead = 0;
                    progress?.Report(new CompareProgress(read, total, onlyLeft, onlyRight, different, same));
                    await found(flush, token);
                }, token);

                var items = extra;
                // batchOnlyRight starts at the unflushed only-right entries; earlier flushes were already
                // counted inside the callback.
                long batchOnlyLeft = 0, batchOnlyRight = extra.Count, batchDifferent = 0, batchSame = 0;
                foreach (var doc in docs)
                {
                    if (!matched.TryGetValue(doc.Id, out var other))
                    {
                        ++batchOnlyLeft;
                        items.Add(new DocumentDifference(DifferenceKind.OnlyLeft, Detach(doc.Id), [], 0));
                        continue;
                    }
                    // Identical bytes mean identical documents, so the costly materialize-and-walk
                    // runs only when the encodings differ; the walk can still find no difference,
                    // for example when only ignored fields or field order differ.
                    if (SameBytes(doc.Raw, other.Raw))
                    {
                        ++batchSame;
                        continue;
                    }
                    var differences = Diff(Materialize(doc.Raw), Materialize(other.Raw), ignored);
                    if (differences.Count == 0)
                    {
                        ++batchSame;
                        continue;
                    }
                    ++batchDifferent;
                    items.Add(Different(Detach(doc.Id), differences));
                }
                // Shared counters are updated under one lock because every range runs this
                // concurrently.
                lock (sync) { read += docs.Count + rightRead; onlyLeft += batchOnlyLeft; onlyRight += batchOnlyRight; different += batchDifferent; same += batchSame; }
                progress?.Report(new CompareProgress(read, total, onlyLeft, onlyRight, different, same));
                if (items.Count > 0) await found(items, token);
            }
            finally
            {
                // Only matched documents are disposed here; only-right ones were disposed as they
                // were seen, and LEFT documents are disposed by the caller.
                foreach (var m in matched.Values) m.Raw.Dispose();
            }
        }

        // One pass over RIGHT within [low, high], ordered by _id. The cursor is re-established after a
        // failure by resuming just above the last _id seen, so an interruption costs one reconnect
        // rather than a restart.
        async Task ReadRightSliceAsync(
            BsonValue? low, bool lowInclusive, BsonValue? high, bool highInclusive,
            Func<Doc, Task> onDoc, CancellationToken token)
        {
            BsonValue? lastSeen = null;
            long seen = 0;
            await MongoRetry.RunAsync(async () =>
            {
                // After a failure the retry resumes strictly above the last _id handed to onDoc,
                // so no document is delivered twice within one slice.
                var range = And(filter, lastSeen is null
                    ? IdOrder.Between(low, lowInclusive, high, highInclusive)
                    : IdOrder.Between(lastSeen, false, high, highInclusive));
                using var cursor = await rawRight.FindAsync(range, new FindOptions<RawBsonDocument>
                {
                    Sort = new BsonDocument("_id", 1),
                    BatchSize = batchSize
                }, token);
                while (await cursor.MoveNextAsync(token))
                {
                    foreach (var current in cursor.Current)
                    {
                        // The _id is read from the raw batch; lastSeen detaches it so the resume
                        // bound survives the batch being replaced.
                        var id = current["_id"]; // valid only while this batch is current
                        lastSeen = Detach(id);
                        await onDoc(new Doc(id, current));
                        ++seen;
                    }
                }
            }, retrying, token, null, () => seen);
        }
    }

    static void ThrowFirstError(Task[] tasks)
    {
        // Cancellations are skipped so the error that triggered cancellation is the one surfaced.
        var real = tasks.Where(t => t.IsFaulted)
            .SelectMany(t => t.Exception!.InnerExceptions)
            .FirstOrDefault(e => e is not OperationCanceledException);
        if (real is not null) ExceptionDispatchInfo.Throw(real);
    }

    public static List<FieldDifference> Diff(
        BsonDocument left, BsonDocument right, IReadOnlySet<string>? ignored = null)
    {
        var differences = new List<FieldDifference>();
        Walk("", left, right);
        return differences;

        // Fields whose values differ, are missing on one side, or are extra on the other. _id equality
        // already decided this document matched, so _id never contributes a difference. The walk asks
        // the driver's own type-aware equality and descends into nested documents and arrays.
        void Walk(string prefix, BsonDocument l, BsonDocument r)
        {
            foreach (var element in l)
            {
                var path = Join(prefix, element.Name);
                // The _id is skipped only at the top level; a nested field named _id is still
                // compared.
                if (prefix.Length == 0 && element.Name == "_id") continue;
                if (ignored?.Contains(path) == true) continue;
                if (!r.TryGetValue(element.Name, out var value)) { differences.Add(new FieldDifference(path, element.Value, null)); continue; }
                Compare(path, element.Value, value);
            }
            foreach (var element in r)
            {
                // Fields present on both sides were already compared in the first loop.
                if (l.Contains(element.Name)) continue;
                var path = Join(prefix, element.Name);
                if (prefix.Length == 0 && element.Name == "_id") continue;
                if (ignored?.Contains(path) == true) continue;
                differences.Add(new FieldDifference(path, null, element.Value));
            }
        }

        void Compare(string path, BsonValue l, BsonValue r)
        {
            if (l is BsonDocument ld && r is BsonDocument rd) { Walk(path, ld, rd); return; }
            if (l is BsonArray la && r is BsonArray ra)
            {
                // Elements are paired by index up to the shorter length; the remaining elements on
                // the longer side are reported one per index unless that index is ignored, for
                // example lengths 3 and 5 add paths .3 and .4 as extra on the right.
                var length = Math.Min(la.Count, ra.Count);
                for (var i = 0; i < length; ++i)
                {
                    var itemPath = $"{path}.{i}";
                    // An ignored array element is skipped entirely, both its own value and
                    // anything nested inside it.
                    if (ignored?.Contains(itemPath) != true) Compare(itemPath, la[i], ra[i]);
                }
                for (var i = length; i < la.Count; ++i)
                    if (ignored?.Contains($"{path}.{i}") != true) differences.Add(new FieldDifference($"{path}.{i}", la[i], null));
                for (var i = length; i < ra.Count; ++i)
                    if (ignored?.Contains($"{path}.{i}") != true) differences.Add(new FieldDifference($"{path}.{i}", null, ra[i]));
                return;
            }
            // Equals is type-strict here, so 1 and 1.0 in a non-_id field are reported as a
            // difference.
            if (!l.Equals(r)) differences.Add(new FieldDifference(path, l, r));
        }
    }

    /// <summary>
    /// Paths are matched exactly and case-sensitively; an empty or null string ignores nothing.
    /// </summary>
    public static IReadOnlySet<string> ParseIgnoredFields(string? text) =>
        (text ?? "").Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToHashSet(StringComparer.Ordinal);

    readonly record struct Doc(BsonValue Id, RawBsonDocument Raw);

    static string Join(string prefix, string name) => prefix.Length == 0 ? name : $"{prefix}.{name}";

    static BsonDocument Materialize(RawBsonDocument raw) => BsonSerializer.Deserialize<BsonDocument>(raw.ToBson());

    /// <summary>BsonValue equality is type-strict (1 != 1.0 != NumberLong(1)). This key normalizes
    /// numeric _id values: an Int32, a Double holding an integral value below 9.2e18 in magnitude and
    /// a Decimal128 carrying such an integral value all key as that Int64. Everything else keys as
    /// itself.</summary>
    public static BsonValue IdKey(BsonValue id) => id switch
    {
        BsonInt32 i => new BsonInt64(i.Value),
        BsonDouble d when d.Value == Math.Floor(d.Value) && Math.Abs(d.Value) < 9.2e18
            => new BsonInt64((long)d.Value),
        BsonDecimal128 dd when decimal.Truncate(Decimal128.ToDecimal(dd.Value)) ==
            Decimal128.ToDecimal(dd.Value) &&
            Math.Abs(Decimal128.ToDecimal(dd.Value)) < 9.2e18m
            => new BsonInt64((long)Decimal128.ToDecimal(dd.Value)),
        _ => id,
    };

    public sealed class IdKeyComparer : IEqualityComparer<BsonValue>
    {
        public static readonly IdKeyComparer Instance = new();
        public bool Equals(BsonValue? x, BsonValue? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            // Non-numeric values fall back to ordinary BsonValue equality.
            if (!x.IsNumeric || !y.IsNumeric) return x.Equals(y);
            // Decimal128 on either side is compared as decimal so it equals the matching integer
            // or double.
            if (x is BsonDecimal128 || y is BsonDecimal128) return x.ToDecimal() == y.ToDecimal();
            // Doubles compare by ToDouble, everything else by ToInt64 — the mixed cases BsonValue.Equals
            // refuses would otherwise strand both sides as one-sided.
            return x is BsonDouble || y is BsonDouble
                ? x.ToDouble() == y.ToDouble()
                : x.ToInt64() == y.ToInt64();
        }
        public int GetHashCode(BsonValue value)
        {
            if (!value.IsNumeric) return value.GetHashCode();
            var number = value.ToDouble();
            // Equal-by-type-encoding integral values still hash together; this only has to guarantee
            // that Equals(x, y) implies the same hash for the cases above.
            return number == Math.Floor(number) && Math.Abs(number) < 9.2e18
                ? ((long)number).GetHashCode()
                : number.GetHashCode();
        }
    }

    /// <summary>Fetches the whole documents for the given ids by the _id index, instead of a scan of
    /// the collection. Selectors that match nothing are simply absent from the result. The filter
    /// scopes the fetch too.</summary>
    public static async Task<List<BsonDocument>> FindByIdsAsync(
        IMongoCollection<BsonDocument> collection, IReadOnlyList<BsonValue> ids, BsonDocument filter,
        BsonDocument? projection, CancellationToken ct)
    {
        var byId = new BsonDocument("_id", new BsonDocument("$in", new BsonArray(ids)));
        return await FindAsync(collection, And(byId, filter), projection, ct);
    }

    static async Task<List<BsonDocument>> FindAsync(
        IMongoCollection<BsonDocument> collection, BsonDocument query, BsonDocument? projection, CancellationToken ct)
    {
        using var cursor = await collection.FindAsync(query,
            new FindOptions<BsonDocument, BsonDocument> { Projection = projection, BatchSize = 5_000 }, ct);
        return await cursor.ToListAsync(ct);
    }

    public static async Task<BsonDocument?> FindByIdAsync(
        IMongoCollection<BsonDocument> collection, BsonValue id, CancellationToken ct) =>
        (await FindByIdsAsync(collection, [id], new BsonDocument(), null, ct)).FirstOrDefault();

    /// <summary>Brings DESTINATION into agreement with SOURCE for the given differences: documents that
    /// exist only in SOURCE or differ are copied over (inserted or replaced by _id), documents that
    /// exist only in DESTINATION are deleted. Every step addresses its documents by _id and retries;
    /// the running result is reported after each step.</summary>
    public static async Task<SyncResult> ApplyAsync(
        IMongoCollection<BsonDocument> left,
        IMongoCollection<BsonDocument> right,
        SyncDirection direction,
        IReadOnlyList<DocumentDifference> differences,
        Action<string>? retrying,
        Action<SyncResult>? applied,
        CancellationToken ct)
    {
        var (source, target) = direction == SyncDirection.LeftToRight
            ? (left, right)
            : (right, left);
        var onlySource = direction == SyncDirection.LeftToRight
            ? DifferenceKind.OnlyLeft
            : DifferenceKind.OnlyRight;
        var onlyTarget = direction == SyncDirection.LeftToRight
            ? DifferenceKind.OnlyRight
            : DifferenceKind.OnlyLeft;
        var result = new SyncResult(0, 0, 0, 0);
        var toCopy = differences.Where(d => d.Kind == onlySource || d.Kind == DifferenceKind.Different)
            .Select(d => d.Id).ToList();
        // Copies run in batches of 500 ids and deletes in batches of 1,000, and every copy
        // precedes every delete; each batch is retried on its own, so a failure does not repeat
        // work already done.
        for (var i = 0; i < toCopy.Count; i += 500)
        {
            var ids = toCopy.Skip(i).Take(500).ToList();
            // Re-fetched inside the retry so a retried pass reads the documents as they are now.
            var steps = await MongoRetry.RunAsync(async () =>
            {
                var docs = await FindByIdsAsync(source, ids, new BsonDocument(), null, ct);
                var copy = await MongoCopier.InsertDocumentsAsync(target, docs, true, ct);
                // The last field counts ids that matched no source document, for example documents
                // removed from the source since the compare.
                return new SyncResult(copy.Inserted, copy.Replaced, 0, ids.Count - docs.Count);
            }, retrying, ct);
            result += steps;
            applied?.Invoke(result);
        }

        var toDelete = differences.Where(d => d.Kind == onlyTarget).Select(d => d.Id).ToList();
        for (var i = 0; i < toDelete.Count; i += 1_000)
        {
            var ids = toDelete.Skip(i).Take(1_000).ToList();
            var deleted = await MongoRetry.RunAsync(
                () => target.DeleteManyAsync(
                    new BsonDocument("_id", new BsonDocument("$in", new BsonArray(ids))), ct),
                retrying, ct);
            // Counts what the server actually deleted, which may be fewer than requested if
            // documents were already gone.
            result += new SyncResult(0, 0, deleted.DeletedCount, 0);
            applied?.Invoke(result);
        }
        return result;
    }

    /// <summary>Counts the documents (an estimate when there is no filter), or null when the count
    /// failed outright — the total is then shown as unknown.</summary>
    static async Task<long?> CountAsync(IMongoCollection<BsonDocument> collection, BsonDocument filter, Action<string>? warning, CancellationToken ct)
    {
        try
        {
            // With no filter, the fast metadata estimate is used; with a filter, an exact count is
            // taken.
            return filter.ElementCount == 0
                ? await MongoRetry.RunAsync(() => collection.EstimatedDocumentCountAsync(null, ct), warning, ct)
                : await MongoRetry.RunAsync(() => collection.CountDocumentsAsync(filter, null, ct), warning, ct);
        }
        catch (MongoException)
        {
            // Only driver errors give an unknown count; a cancellation still propagates.
            return null;
        }
    }
}
