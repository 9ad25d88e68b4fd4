using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

// $queryStats hands back, for every distinct query shape a member has run, how many times it ran and
// what it cost in total. It carries no plan summary and no literal values, so it stands in for neither
// the log nor currentOp: it is another source of samples.
public static class QueryStatsSource
{
    /// <summary>
    /// Every entry is read, whatever its cost, and nothing here filters by duration.
    /// </summary>
    public static async Task<List<SlowQuerySample>> ReadAsync(IMongoClient client, string member,
        CancellationToken ct)
    {
        // $queryStats must be the first stage and runs against admin. The empty document asks for
        // no options.
        var pipeline = new[] { new BsonDocument("$queryStats", new BsonDocument()) };

        var entries = await client.GetDatabase("admin")
            .AggregateAsync<BsonDocument>(pipeline, cancellationToken: ct);

        // The cursor is fully drained into memory before any entry is parsed.
        var drained = await entries.ToListAsync(ct);
        var samples = new List<SlowQuerySample>();
        foreach (var entry in drained)
        {
            var sample = Parse(entry, member);
            if (sample != null) samples.Add(sample);
        }
        return samples;
    }

    // One entry, which stands for every execution of one shape:
    //
    // { "key": { "queryShape": { "cmdNs": {"db", "coll"}, "command": "find",
    //     "filter": {"email": {"$eq": "?string"}}, ... },
    //   "queryShapeHash": "...", "keyHash": "...",
    //   "metrics": { "execCount": 120, "lastExecutionMicros": 183,
    //     "totalExecMicros": { "sum": 20934, "max": 307 }, "firstSeenTimestamp": ... },
    //   "asOf": ... }
    public static SlowQuerySample? Parse(BsonDocument entry, string member)
    {
        if (entry.GetValue("key", BsonNull.Value) is not BsonDocument key
            || key.GetValue("queryShape", BsonNull.Value) is not BsonDocument shape)
            return null;
        if (shape.GetValue("cmdNs", BsonNull.Value) is not BsonDocument ns) return null;
        var database = ns.GetValue("db", "").ToString() ?? "";
        var collection = ns.GetValue("coll", "").ToString() ?? "";
        var operation = shape.GetValue("command", "").ToString() ?? "";
        // System databases, shapes without a collection and non-query commands are skipped, as in
        // the log source.
        if (database == "admin" || database == "local" || database == "config" || collection.Length == 0
            || !QueryShapes.IsQueryCommand(operation)) return null;

        // The shape is re-addressed as a command on its collection, as it was sent.
        var command = new BsonDocument { { operation, collection } };
        // The operation leads, and the other shape fields follow in order.
        // {cmdNs:{db:"app",coll:"orders"}, command:"find", filter:{...}} becomes {find:"orders",
        // filter:{...}}.
        foreach (var element in shape)
            if (element.Name != "cmdNs" && element.Name != "command") command.Add(element);

        // AsBsonDocument throws if metrics is present but not a document. A missing metrics reads
        // as empty, so every figure is 0 and Count is 1.
        var metrics = entry.GetValue("metrics", new BsonDocument()).AsBsonDocument;

        // Execution and planner metrics may be nested under queryExec / queryPlanner; where they are
        // not, they are read from metrics itself.
        var exec = metrics.GetValue("queryExec", BsonNull.Value) as BsonDocument ?? metrics;
        var planner = metrics.GetValue("queryPlanner", BsonNull.Value) as BsonDocument ?? metrics;

        var durations = metrics.GetValue("totalExecMicros", new BsonDocument()).AsBsonDocument;

        // Durations arrive in microseconds. For the entry above, 120 executions with sum 20934 and
        // max 307 give Count 120, DurationMs 20.934 and MaxMs 0.307. Math.Max keeps Count at 1 or
        // more when execCount is 0 or missing.
        return new SlowQuerySample
        {
            Member = member,
            Time = metrics.TryGetValue("latestSeenTimestamp", out var seen) && seen.IsValidDateTime
                ? seen.ToLocalTime()
                : DateTime.Now,
            Database = database,
            Collection = collection,
            Operation = operation,
            Command = command,
            PlanSummary = null,
            Count = Math.Max(1, metrics.GetValue("execCount", 0).ToInt64()),
            DurationMs = Sum(durations) / 1000.0,          // total across the entry, not per execution
            MaxMs = durations.GetValue("max", 0).ToDouble() / 1000.0,
            DocsExamined = Sum(exec.GetValue("docsExamined", BsonNull.Value)),   // {sum, max, min}
            KeysExamined = Sum(exec.GetValue("keysExamined", BsonNull.Value)),
            Returned = Sum(exec.GetValue("docsReturned", BsonNull.Value)),
            // Flags come either as a count of true executions or as plain booleans.
            HasSortStage = Flag(planner.GetValue("hasSortStage", BsonNull.Value)),
            UsedDisk = Flag(planner.GetValue("usedDisk", BsonNull.Value)),
            Identity = $"{member}|queryStats|{entry.GetValue("keyHash", BsonNull.Value)}|"
                     + $"{entry.GetValue("queryShapeHash", BsonNull.Value)}|{command.GetHashCode()}",
        };
    }

    // {sum, max, min} accumulated over executions; a bare number is accepted defensively. Absent
    // yields 0.
    private static long Sum(BsonValue value) =>
        value is BsonDocument { } doc ? doc.GetValue("sum", 0).ToInt64() : value.IsNumeric ? value.ToInt64() : 0;

    /// <summary>
    /// A {true: n, false: m} count is true when at least one execution had the flag.
    /// </summary>
    private static bool Flag(BsonValue value) =>
        value is BsonDocument { } doc ? doc.GetValue("true", 0).ToInt64() > 0
        : value is { IsBoolean: true, AsBoolean: true };
}
