using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>What a copy does with a source document whose _id already exists in the target.</summary>
public enum ExistingDocuments
{
    /// <summary>The target version is kept and the source document counts as skipped.</summary>
    Skip,
    /// <summary>The target document is overwritten by the source document and counts as replaced.</summary>
    Replace,
}

/// <summary>A collection's document count and data size, from its statistics.</summary>
public sealed record CollectionStats(long Count, long Size);

/// <summary>How far a copy is: documents read and written so far, out of Total when known.</summary>
public sealed class CopyProgress
{
    public long Processed { get; init; }
    public long? Total { get; init; }
    public long Inserted { get; init; }
    public long Replaced { get; init; }
}

/// <summary>Copies collections, views and documents between databases, on one server or two.</summary>
public static partial class MongoCopier
{
    const int DuplicateKeyError = 11000;

    /// <summary>Count and size of the collection; null when the server cannot say.</summary>
    public static async Task<CollectionStats?> CollectionStatsAsync(IMongoCollection<BsonDocument> collection,
        Action<string>? retrying, CancellationToken ct)
    {
        try
        {
            var stats = await MongoRetry.RunAsync(() => MongoStats.CollectionStatsAsync(collection.Database,
                collection.CollectionNamespace.CollectionName, ct), retrying, ct);
            return new CollectionStats(MongoStats.Long(stats, "count"), MongoStats.Long(stats, "size"));
        }
        catch (MongoException)
        {
            return null;
        }
    }

    /// <summary>
    /// _id values that split the collection, in _id order, into parallelism ranges of about equal
    /// size (parallelism - 1 bounds). Empty when one range is all there is to read.
    /// </summary>
    public static async Task<List<BsonValue>> SampleIdBoundsAsync(IMongoCollection<BsonDocument> collection,
        int parallelism, long count, Action<string>? retrying, CancellationToken ct)
    {
        var bounds = new List<BsonValue>();
        if (parallelism <= 1 || count < parallelism) return bounds;
        var idOnly = new BsonDocument("_id", 1);
        for (var i = 1; i < parallelism; i++)
        {
            // The _id index walks in order, so skipping to each share's start is cheap enough.
            var skip = (int)Math.Min(count * i / parallelism, int.MaxValue);
            var doc = await MongoRetry.RunAsync(() => collection.Find(FilterDefinition<BsonDocument>.Empty)
                .Sort(idOnly).Project(idOnly).Skip(skip).Limit(1).FirstOrDefaultAsync(ct), retrying, ct);
            // A collection that shrank since the count has fewer ranges.
            if (doc is null) break;
            if (bounds.Count == 0 || bounds[^1] != doc["_id"]) bounds.Add(doc["_id"]);
        }
        return bounds;
    }

    /// <summary>
    /// Writes the documents into the target. replace: a document whose _id exists overwrites it
    /// (Replaced); otherwise it is left as it is (Skipped). Other write errors are thrown.
    /// </summary>
    public static async Task<CopyResult> InsertDocumentsAsync(IMongoCollection<BsonDocument> target,
        List<BsonDocument> docs, bool replace, CancellationToken ct)
    {
        if (docs.Count == 0) return new CopyResult(0, 0, 0);
        if (replace)
        {
            var models = docs.Select(d => new ReplaceOneModel<BsonDocument>(
                new BsonDocument("_id", d["_id"]), d) { IsUpsert = true });
            var result = await target.BulkWriteAsync(models, new BulkWriteOptions { IsOrdered = false }, ct);
            return new CopyResult(result.Upserts.Count, result.MatchedCount, 0);
        }
        try
        {
            await target.InsertManyAsync(docs, new InsertManyOptions { IsOrdered = false }, ct);
            return new CopyResult(docs.Count, 0, 0);
        }
        catch (MongoBulkWriteException ex) when (ex.WriteConcernError is null
            && ex.WriteErrors.All(e => e.Code == DuplicateKeyError))
        {
            // Unordered, so every other document of the batch went in.
            return new CopyResult(docs.Count - ex.WriteErrors.Count, 0, ex.WriteErrors.Count);
        }
    }

    /// <summary>The listCollections entries of the database, without its system collections.</summary>
    public static async Task<List<BsonDocument>> ListCollectionInfosAsync(IMongoDatabase db, CancellationToken ct)
    {
        using var cursor = await db.ListCollectionsAsync(cancellationToken: ct);
        var infos = await cursor.ToListAsync(ct);
        return infos.Where(i => !i["name"].AsString.StartsWith("system.", StringComparison.Ordinal)).ToList();
    }

    /// <summary>
    /// Creates the view (its listCollections entry) in the target database under name, on the
    /// same collection name and pipeline there. replace drops an existing one first.
    /// </summary>
    public static async Task CopyViewAsync(BsonDocument info, IMongoDatabase target, string name, bool replace,
        CancellationToken ct, Action<string>? retrying)
    {
        var options = info.GetValue("options", new BsonDocument()).AsBsonDocument;
        var create = new BsonDocument { ["create"] = name, ["viewOn"] = options["viewOn"], ["pipeline"] = options.GetValue("pipeline", new BsonArray()) };
        if (options.TryGetValue("collation", out var collation)) create["collation"] = collation;
        if (replace) await MongoRetry.RunAsync(() => target.DropCollectionAsync(name, ct), retrying, ct);
        await MongoRetry.RunAsync(() => target.RunCommandAsync<BsonDocument>(create, cancellationToken: ct), retrying, ct);
    }

    /// <summary>
    /// Copies the source's documents (options.Filter) into targetDb.name, then its indexes. A
    /// whole collection into a new target on the same server is left to the server ($out); else
    /// the documents go through here in batches of at most BatchSize documents and MaxBatchBytes,
    /// up to WriteParallelism batches being written at once, each retried on its own.
    /// </summary>
    public static async Task<CopyResult> CopyCollectionAsync(IMongoCollection<BsonDocument> source, IMongoDatabase targetDb,
        string name, CopyOptions options, IProgress<CopyProgress>? progress, CancellationToken ct)
    {
        var retrying = options.Retrying;
        var target = targetDb.GetCollection<BsonDocument>(name);
        var warnings = new List<string>();
        if (options.DropTarget)
            await MongoRetry.RunAsync(() => targetDb.DropCollectionAsync(name, ct), retrying, ct);
        var targetIsNew = options.TargetIsNew || options.DropTarget;
        var info = options.SourceInfo ?? await MongoRetry.RunAsync(() => GetCollectionInfoAsync(source.Database,
            source.CollectionNamespace.CollectionName, ct), retrying, ct);
        // A new target gets the source's collection options (capped, collation, validator...).
        if (info?.GetValue("options", new BsonDocument()) is BsonDocument { ElementCount: > 0 } collectionOptions
            && await MongoRetry.RunAsync(() => GetCollectionInfoAsync(targetDb, name, ct), retrying, ct) is null)
        {
            try
            {
                var create = new BsonDocument("create", name).AddRange(collectionOptions);
                await targetDb.RunCommandAsync<BsonDocument>(create, cancellationToken: ct);
            }
            catch (MongoCommandException ex)
            {
                warnings.Add($"{name}: the collection options were not copied: {MongoClients.DescribeError(ex)}");
            }
        }

        CopyResult result;
        if (options.SameServer && targetIsNew && options.Filter.ElementCount == 0
            && await CopyByServerAsync(source, targetDb, name, retrying, ct) is { } copied)
        {
            result = new CopyResult(copied, 0, 0) { CopiedByServer = true };
            progress?.Report(new CopyProgress { Processed = copied, Total = copied, Inserted = copied });
        }
        else
        {
            result = await CopyDocumentsAsync(source, target, options, progress, ct);
        }
        result.Warnings.AddRange(warnings);

        if (options.CopyIndexes)
        {
            var indexes = options.Indexes ?? await MongoRetry.RunAsync(async () =>
                await (await source.Indexes.ListAsync(ct)).ToListAsync(ct), retrying, ct);
            if (await CreateIndexesAsync(targetDb, name, indexes, ct) is { } error)
                result.Warnings.Add($"{name}: the indexes were not copied: {error}");
        }
        return result;
    }

    /// <summary>
    /// The server copies the whole collection with $out; the documents it wrote, or null when it
    /// refuses (an older server, another database not allowed), for the copy to go through here.
    /// </summary>
    static async Task<long?> CopyByServerAsync(IMongoCollection<BsonDocument> source, IMongoDatabase targetDb, string name,
        Action<string>? retrying, CancellationToken ct)
    {
        var stage = new BsonDocument("$out", new BsonDocument { ["db"] = targetDb.DatabaseNamespace.DatabaseName, ["coll"] = name });
        try
        {
            await MongoRetry.RunAsync(async () =>
            {
                using var cursor = await source.AggregateAsync<BsonDocument>(new[] { stage }, cancellationToken: ct);
                await cursor.ToListAsync(ct);
            }, retrying, ct);
        }
        catch (MongoCommandException)
        {
            return null;
        }
        return await MongoRetry.RunAsync(() => targetDb.GetCollection<BsonDocument>(name)
            .CountDocumentsAsync(FilterDefinition<BsonDocument>.Empty, cancellationToken: ct), retrying, ct);
    }

    static async Task<CopyResult> CopyDocumentsAsync(IMongoCollection<BsonDocument> source, IMongoCollection<BsonDocument> target,
        CopyOptions options, IProgress<CopyProgress>? progress, CancellationToken ct)
    {
        var retrying = options.Retrying;
        var total = options.Total ?? await CountAsync(source, options.Filter, retrying, ct);
        // Raw documents know their size without being serialized again.
        var raw = source.Database.GetCollection<RawBsonDocument>(source.CollectionNamespace.CollectionName,
            source.Settings);
        var replace = !options.TargetIsNew && !options.DropTarget && options.ExistingDocuments == ExistingDocuments.Replace;
        var result = new CopyResult(0, 0, 0);
        long processed = 0;
        var sync = new object();
        var writers = new List<Task>();
        using var slots = new SemaphoreSlim(Math.Max(options.WriteParallelism, 1));
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        async Task WriteAsync(List<BsonDocument> batch)
        {
            try
            {
                if (options.WriteLimiter is { } limiter) await limiter.WaitAsync(stop.Token);
                try
                {
                    var written = await MongoRetry.RunAsync(() => InsertDocumentsAsync(target, batch, replace, stop.Token),
                        retrying, stop.Token);
                    lock (sync)
                    {
                        result += written;
                        processed += batch.Count;
                        progress?.Report(new CopyProgress { Processed = processed, Total = total, Inserted = result.Inserted, Replaced = result.Replaced });
                    }
                }
                finally
                {
                    options.WriteLimiter?.Release();
                }
            }
            catch
            {
                // One failed batch stops the reading and the other writes.
                stop.Cancel();
                throw;
            }
            finally
            {
                slots.Release();
            }
        }

        progress?.Report(new CopyProgress { Processed = 0, Total = total });
        try
        {
            // A read that fails before any batch went out starts over; later, batches already
            // written would be read again, so the failure ends the copy.
            await MongoRetry.RunAsync(async () =>
            {
                using var cursor = await raw.FindAsync(options.Filter,
                    new FindOptions<RawBsonDocument> { BatchSize = options.BatchSize }, stop.Token);
                var batch = new List<BsonDocument>();
                long bytes = 0;
                while (await cursor.MoveNextAsync(stop.Token))
                {
                    foreach (var doc in cursor.Current)
                    {
                        var size = doc.Slice.Length;
                        if (batch.Count > 0 && (batch.Count >= options.BatchSize || bytes + size > options.MaxBatchBytes))
                        {
                            await slots.WaitAsync(stop.Token);
                            writers.Add(WriteAsync(batch));
                            batch = [];
                            bytes = 0;
                        }
                        batch.Add(doc);
                        bytes += size;
                    }
                }
                if (batch.Count > 0)
                {
                    await slots.WaitAsync(stop.Token);
                    writers.Add(WriteAsync(batch));
                }
            }, retrying, stop.Token, canRetry: () => writers.Count == 0);
        }
        catch
        {
            stop.Cancel();
            await WaitWritersAsync();
            throw;
        }
        await WaitWritersAsync();
        return result;

        // Writes still running end before the copy returns; a failed write is the error to
        // report rather than the cancellations it caused.
        async Task WaitWritersAsync()
        {
            try { await Task.WhenAll(writers); }
            catch (Exception) { }
            if (writers.FirstOrDefault(w => w.IsFaulted) is { } failed) await failed;
            ct.ThrowIfCancellationRequested();
        }
    }

    /// <summary>Documents matching the filter, for progress; null when the count fails.</summary>
    static async Task<long?> CountAsync(IMongoCollection<BsonDocument> source, BsonDocument filter,
        Action<string>? retrying, CancellationToken ct)
    {
        try
        {
            return filter.ElementCount == 0
                ? await MongoRetry.RunAsync(() => source.EstimatedDocumentCountAsync(cancellationToken: ct), retrying, ct)
                : await MongoRetry.RunAsync(() => source.CountDocumentsAsync(filter, cancellationToken: ct), retrying, ct);
        }
        catch (MongoException)
        {
            return null;
        }
    }
}
