using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

// An operation is listed while it runs, so a poll sees every operation that is still executing at that
// moment rather than only the ones the server later logged as slow.
public static class CurrentOpSource
{
    // Operations that have been running for less than this are not listed.
    public const int MinimumMicros = 100_000;

    public static async Task<List<SlowQuerySample>> SampleAsync(IMongoClient client, string member,
        CancellationToken ct)
    {
        // $currentOp must be the first stage and runs against admin. allUsers lists other users'
        // operations too, and the $gte on 100_000 microseconds keeps only operations running 100
        // ms or more.
        var pipeline = new BsonDocument[]
        {
            new("$currentOp", new BsonDocument
            {
                { "allUsers", true },
                { "idleConnections", false },
                { "idleCursors", false },
                { "idleSessions", false },
            }),
            // Only operations with a namespace and a command, no inserts, and running long enough.
            new("$match", new BsonDocument
            {
                { "op", new BsonDocument("$nin", new BsonArray { "none", "insert" }) },
                { "ns", new BsonDocument("$exists", true) },
                { "command", new BsonDocument("$exists", true) },
                { "microsecs_running", new BsonDocument("$gte", MinimumMicros) },
            }),
        };

        var listings = await client.GetDatabase("admin")
            .AggregateAsync<BsonDocument>(pipeline, cancellationToken: ct);

        // Parse does the filtering, so the command-name check lives in one place.
        var drained = await listings.ToListAsync(ct);
        var samples = new List<SlowQuerySample>();
        foreach (var op in drained)
        {
            var sample = Parse(op, member);
            if (sample != null) samples.Add(sample);
        }
        return samples;
    }

    /// <summary>
    /// Identity is member plus opid, so later polls of the same operation keep one Identity while
    /// its duration grows. Time is the poll's clock. Docs, keys, returned and plan flags are not
    /// read, so they stay 0 and false, with Count 1.
    /// </summary>
    public static SlowQuerySample? Parse(BsonDocument op, string member)
    {
        var ns = op.GetValue("ns", "").ToString() ?? "";
        var dot = ns.IndexOf('.');
        // dot <= 0 rejects a namespace without a database part. The command must be non-empty
        // because its first element names the operation.
        if (dot <= 0 || op.GetValue("command", BsonNull.Value) is not BsonDocument command
            || command.ElementCount == 0) return null;

        var database = ns.Substring(0, dot);
        var collection = ns[(dot + 1)..];
        if (database == "admin" || database == "local" || database == "config" || collection == "$cmd") return null;

        // Writes are re-addressed as update and delete commands, as the log does.
        string operation;
        BsonDocument shape;
        // The op field, not the command name, decides update and remove. Anything else, including
        // a missing op, goes by command name.
        switch (op.GetValue("op", "").ToString())
        {
            case "update":
                operation = "update";
                shape = new BsonDocument { { "update", collection }, { "updates", new BsonArray { SlowQueryLog.Clean(command) } } };
                break;
            case "remove":
                operation = "delete";
                shape = new BsonDocument { { "delete", collection }, { "deletes", new BsonArray { SlowQueryLog.Clean(command) } } };
                break;
            default:
                // The command name decides membership; a getMore is attributed to the command that
                // opened its cursor.
                operation = command.GetElement(0).Name;
                if (operation == "getMore")
                {
                    // Without its originating command, a getMore is dropped.
                    if (op.GetValue("originatingCommand", BsonNull.Value) is not BsonDocument origin
                        || origin.ElementCount == 0) return null;
                    command = origin;
                    operation = command.GetElement(0).Name;
                }
                if (!QueryShapes.IsQueryCommand(operation)) return null;
                shape = SlowQueryLog.Clean(command);
                break;
        }

        var micros = op.GetValue("microsecs_running", 0).ToDouble();
        // microsecs_running is preferred, and secs_running is used only when that is zero or
        // absent. For example, 250000 µs gives 250 ms, and 3 secs gives 3000 ms.
        var ms = micros > 0 ? micros / 1000.0 : op.GetValue("secs_running", 0).ToDouble() * 1000.0;

        // The opid identifies the running operation on this member. A running operation has only the
        // duration seen so far, which is also its maximum.
        return new SlowQuerySample
        {
            Member = member,
            Time = DateTime.Now,
            Database = database,
            Collection = collection,
            Operation = operation,
            Command = shape,
            PlanSummary = op.GetValue("planSummary", BsonNull.Value) is BsonString plan ? plan.Value : null,
            DurationMs = ms,
            MaxMs = ms,
            Identity = $"{member}|op|{op.GetValue("opid", BsonNull.Value)}",
        };
    }
}
