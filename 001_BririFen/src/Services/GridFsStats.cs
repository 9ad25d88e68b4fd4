using System.Collections.Concurrent;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// Read-only GridFS analysis for the Storage view: totals, the largest files, type and month
/// distributions, and orphan chunks.
/// </summary>
public static class GridFsStats
{
    public const int TopCount = 15;
    public const int MonthCount = 12;

    /// <summary>Server-side GridFS summary: totals, the largest files, and the type/month groupings as
    /// facets of one aggregation over the bucket's files collection. Alongside the pipeline it reads both
    /// collections' own stats.</summary>
    public static async Task<GridFsSummary> SummaryAsync(IMongoDatabase db, string bucket, bool details, CancellationToken ct = default)
    {
        // Every GridFS read (including the stats commands below) runs with the bulk read preference.
        db = db.WithReadPreference(MongoStats.BulkReadPreference);
        var files = db.GetCollection<BsonDocument>(bucket + ".files");

        // A null _id folds every file into one group. With no files the totals facet is an empty
        // array.
        var totals = new BsonDocument("$group", new BsonDocument
        {
            {"_id", BsonNull.Value},
            {"files", new BsonDocument("$sum", 1)},
            {"bytes", new BsonDocument("$sum", "$length")},
            {"chunkSize", new BsonDocument("$max", "$chunkSize")},
            {"first", new BsonDocument("$min", "$uploadDate")},
            {"last", new BsonDocument("$max", "$uploadDate")}
        });
        var facets = new BsonDocument { ["totals"] = new BsonArray { totals } };

        if (details)
        {
            // Only filename, length and uploadDate are projected; _id is still included by default
            // and becomes the file id.
            facets["largest"] = new BsonArray
            {
                new BsonDocument("$sort", new BsonDocument("length", -1)),
                new BsonDocument("$limit", TopCount),
                new BsonDocument("$project", new BsonDocument { {"filename", 1}, {"length", 1}, {"uploadDate", 1} })
            };
            // Type: contentType wins, then metadata.contentType, then a filename extension.
            facets["types"] = GroupBy(TypeExpression, TopCount, new BsonDocument("bytes", -1));
            // "%Y-%m" strings sort chronologically as text, so a descending sort plus the limit
            // keeps the 12 latest months. The null "no date" group sorts below every string and is
            // the first one dropped by the cap.
            facets["months"] = GroupBy(MonthExpression, MonthCount, new BsonDocument("_id", -1));
        }
        var pipeline = new[] { new BsonDocument("$facet", facets) };
        // AllowDiskUse lets the sort and group stages exceed the server's in-memory limit, and
        // MaxTime stops the query on the server after two minutes.
        var options = new AggregateOptions { AllowDiskUse = true, MaxTime = MaxTime };

        var resultTask = RunSummaryAsync();
        var filesStatsTask = MongoStats.CollectionStatsAsync(db, bucket + ".files", ct, MongoStats.BulkReadPreference);
        var chunksStatsTask = MongoStats.CollectionStatsAsync(db, bucket + ".chunks", ct, MongoStats.BulkReadPreference);
        // The aggregation and both stats commands run at the same time. If any one of them fails,
        // the whole summary fails.
        await Task.WhenAll(resultTask, filesStatsTask, chunksStatsTask);

        var result = resultTask.Result ?? new BsonDocument();
        // An empty totals facet gives an empty document, so the counts read as 0 and the dates as
        // null.
        var total = result.GetValue("totals", new BsonArray()).AsBsonArray.FirstOrDefault() as BsonDocument ?? new BsonDocument();
        return new GridFsSummary(
            MongoStats.Long(total, "files"),
            MongoStats.Long(total, "bytes"),
            MongoStats.Long(total, "chunkSize"),
            Date(total, "first"), Date(total, "last"),
            Items(result, "largest").Select(d => new GridFsFileInfo(d["_id"], d.GetValue("filename", "").ToString(), MongoStats.Long(d, "length"), Date(d, "uploadDate"))).ToList(),
            Items(result, "types").Select(d => new GridFsGroup(TypeLabel(d["_id"]), MongoStats.Long(d, "files"), MongoStats.Long(d, "bytes"))).ToList(),
            Items(result, "months").Select(d => new GridFsGroup(d["_id"].IsString ? d["_id"].AsString : "no date", MongoStats.Long(d, "files"), MongoStats.Long(d, "bytes"))).Reverse().ToList(),
            filesStatsTask.Result, chunksStatsTask.Result);

        async Task<BsonDocument> RunSummaryAsync() =>
            await (await files.AggregateAsync<BsonDocument>(pipeline, options, ct)).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Chunks whose files_id matches no file, as one row per file with the size the chunks add up to: each
    /// distinct files_id in the chunks collection is tested for a matching file, and the chunks of the ids that
    /// match none are counted server-side ($binarySize when the server supports it, otherwise estimated from the
    /// chunk size). "progress" reports ids tested for orphans; no total is known in advance.
    /// </summary>
    public static async Task<List<GridFsOrphan>> FindOrphansAsync(IMongoDatabase db, string bucket, long chunkSize, IProgress<long> progress, CancellationToken ct)
    {
        // See note in SummaryAsync.
        db = db.WithReadPreference(MongoStats.BulkReadPreference);
        const int LookupBatch = 1000;
        var files = db.GetCollection<BsonDocument>(bucket + ".files");
        var chunks = db.GetCollection<BsonDocument>(bucket + ".chunks");
        var orphanIds = new List<BsonValue>();
        var batch = new List<BsonValue>(LookupBatch);
        var checkedIds = 0L;

        // One pass over the chunks, collecting each distinct files_id.
        PipelineDefinition<BsonDocument, BsonDocument> all =
            new[] { new BsonDocument("$sort", new BsonDocument("files_id", 1)), new BsonDocument("$group", new BsonDocument("_id", "$files_id")) };
        // This distinct-id pass sets no MaxTime, so only the token can stop it on a large chunks
        // collection. AllowDiskUse lets the sort and group spill to disk.
        using (var cursor = await chunks.AggregateAsync(all, new AggregateOptions { AllowDiskUse = true }, ct))
        {
            while (await cursor.MoveNextAsync(ct))
            {
                foreach (var group in cursor.Current)
                {
                    batch.Add(group["_id"]);
                    // Distinct ids are tested in groups of LookupBatch, which bounds the size of
                    // each $in array and the memory used for the id list.
                    if (batch.Count == LookupBatch) await TestBatch();
                }
            }
        }
        // This flushes the last partial batch. If the chunks collection is empty, no test runs and
        // the method returns an empty list.
        if (batch.Count > 0) await TestBatch();

        // Then count the chunks of just those file ids.
        var orphans = new List<GridFsOrphan>(orphanIds.Count);
        // Orphan ids are counted in groups of the same size, keeping each $match $in bounded.
        foreach (var ids in orphanIds.Chunk(LookupBatch))
            orphans.AddRange(await CountChunksAsync(chunks, ids, chunkSize, ct));
        return orphans.OrderByDescending(o => o.Bytes).ToList();

        // One _id $in find with only an _id projection, collecting the file ids that are missing.
        async Task TestBatch()
        {
            var filter = new BsonDocument("_id", new BsonDocument("$in", new BsonArray(batch)));
            var found = (await files.Find(filter).Project(new BsonDocument("_id", 1)).ToListAsync(ct))
                .Select(d => d["_id"]).ToHashSet();
            // Any id in the batch that the $in query did not return has no file document and
            // counts as an orphan.
            orphanIds.AddRange(batch.Where(id => !found.Contains(id)));
            checkedIds += batch.Count;
            // The reported value is the running total of ids tested so far, not a fraction.
            progress?.Report(checkedIds);
            batch.Clear();
        }
    }

    /// <summary>Chunk count and byte total for a batch of orphan file ids.</summary>
    private static async Task<List<GridFsOrphan>> CountChunksAsync(IMongoCollection<BsonDocument> chunks, BsonValue[] ids, long chunkSize, CancellationToken ct)
    {
        async Task<List<BsonDocument>> Run(BsonValue bytes) => await (await chunks.AggregateAsync(
            PipelineDefinition<BsonDocument, BsonDocument>.Create(
                new BsonDocument("$match", new BsonDocument("files_id", new BsonDocument("$in", new BsonArray(ids)))),
                new BsonDocument("$group", new BsonDocument { {"_id", "$files_id"}, {"chunks", new BsonDocument("$sum", 1)}, {"bytes", new BsonDocument("$sum", bytes)} })),
            new AggregateOptions { MaxTime = MaxTime }, ct)).ToListAsync(ct);
        List<BsonDocument> counts;
        bool estimated = false;
        try
        {
            counts = await Run(new BsonDocument("$binarySize", "$data"));
        }
        catch (MongoCommandException)           // server without $binarySize: estimate from the chunk size
        {
            // The fallback sums a constant 0, so "bytes" from this run is always 0 and the total
            // comes from the chunk count instead.
            counts = await Run(0);
            estimated = true;
        }
        // Without $binarySize every chunk is counted as a full chunkSize, so the estimate can
        // overstate the real size by up to one chunk per file. For example, 3 chunks at 261120
        // give 783360 even when the last chunk is short.
        return counts.Select(d => { var c = MongoStats.Long(d, "chunks"); return new GridFsOrphan(d["_id"], c, estimated ? c * chunkSize : MongoStats.Long(d, "bytes")); }).ToList();
    }

    private static readonly TimeSpan MaxTime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The extension regex takes 1–10 letters or digits after the last dot and lowercases them, so
    /// "Report.PDF" becomes ".pdf". If neither contentType field is set and the regex does not
    /// match, the result is null and shows as "unknown".
    /// </summary>
    private static readonly BsonDocument TypeExpression = new("$ifNull", new BsonArray
    {
        "$contentType",
        new BsonDocument("$ifNull", new BsonArray
        {
            "$metadata.contentType",
            new BsonDocument("$let", new BsonDocument
            {
                {"vars", new BsonDocument("m", new BsonDocument("$regexFind", new BsonDocument { {"input", new BsonDocument("$toString", "$filename")}, {"regex", @"\.([A-Za-z0-9]{1,10})$"} }))},
                {"in", new BsonDocument("$concat", new BsonArray { ".", new BsonDocument("$toLower", new BsonDocument("$arrayElemAt", new BsonArray { "$$m.captures", 0 })) })}
            })
        })
    });
    /// <summary>
    /// Only a real BSON date gets a month. Anything else, including a missing uploadDate, groups
    /// under null and shows as "no date".
    /// </summary>
    private static readonly BsonDocument MonthExpression = new("$cond", new BsonArray
    {
        new BsonDocument("$eq", new BsonArray { new BsonDocument("$type", "$uploadDate"), "date" }),
        new BsonDocument("$dateToString", new BsonDocument { {"format", "%Y-%m"}, {"date", "$uploadDate"} }),
        BsonNull.Value
    });

    /// <summary>Groups files by <paramref name="key"/> with their count and byte total, sorted and capped at <paramref name="limit"/>.</summary>
    private static BsonArray GroupBy(BsonDocument key, int limit, BsonDocument sort) => new()
    {
        new BsonDocument("$group", new BsonDocument { {"_id", key}, {"files", new BsonDocument("$sum", 1)}, {"bytes", new BsonDocument("$sum", "$length")} }),
        new BsonDocument("$sort", sort),
        new BsonDocument("$limit", limit)
    };

    /// <summary>
    /// A non-string key, an empty string or a bare "." all collapse into the single "unknown"
    /// label.
    /// </summary>
    private static string TypeLabel(BsonValue value) => value is BsonString s && s.Value is { Length: > 0 } label && label != "."
        ? label : "unknown";

    private static IEnumerable<BsonDocument> Items(BsonDocument doc, string name) =>
        doc.GetValue(name, new BsonArray()).AsBsonArray.OfType<BsonDocument>();

    /// <summary>
    /// Non-date or out-of-range values give null, and valid dates are converted to local time.
    /// </summary>
    private static DateTime? Date(BsonDocument doc, string name) =>
        doc.TryGetValue(name, out var value) && value.IsValidDateTime ? value.ToLocalTime() : null;
}
