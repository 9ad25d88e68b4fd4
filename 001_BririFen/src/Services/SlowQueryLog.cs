using System.Globalization;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

public sealed class SlowQuerySample
{
    // One slow query as the server reported it. A slow-query log line looks like:
    //
    // {"t":{"$date":"..."},"s":"I","c":"COMMAND","id":51803,"ctx":"conn1","msg":"Slow query","attr":{
    //   "type":"command","ns":"app.orders","command":{"find":"orders","filter":{...}},
    //   "planSummary":"COLLSCAN","durationMillis":6635,"docsExamined":32188,...,"opid":586606694, ...}}
    //
    // The currentOp and $queryStats sources are parsed into the same type, so that all three can be
    // compared. Only query shapes are kept.
    public required string Member { get; init; }
    public DateTime Time { get; init; }          // wall clock at the server when it finished
    public required string Database { get; init; }
    public required string Collection { get; init; }
    public required string Operation { get; init; }   // find, aggregate, update, delete
    public required BsonDocument Command { get; init; }
    public string? PlanSummary { get; init; }
    public double DurationMs { get; init; }
    public double MaxMs { get; init; }
    public long DocsExamined { get; init; }
    public long KeysExamined { get; init; }
    public long Returned { get; init; }
    public bool HasSortStage { get; init; }
    public bool UsedDisk { get; init; }
    public required string Identity { get; init; }   // stable across reads
    public string Namespace => Database + "." + Collection;

    // How many executions this entry stands for. A log line is one execution; the $queryStats source
    // reports many through one entry, and reporting a sum of six executions as "1 x 412 ms" while the
    // rule reasons about the worst single execution would say two different things off the same data.
    public long Count { get; init; } = 1;
}

/// <summary>
/// One drain of a member's log. Lines arrive oldest first; Oldest is what lets the caller tell whether
/// the next drain has lost some, because the ring is bounded (a busy member wraps between attaches).
/// </summary>
public sealed class SlowQueryBatch
{
    public List<SlowQuerySample> Samples { get; } = new();
    public int Lines { get; set; }
    public DateTime? OldestLine { get; set; }
}

public static class SlowQueryLog
{
    // $uuid values (as in lsid) are reduced to plain strings so that parsing the line does not fail on
    // them.
    private static readonly Regex Uuid = new(
        @"\{\s*""\$uuid""\s*:\s*""([0-9a-fA-F-]+)""\s*\}", RegexOptions.Compiled);

    private static readonly HashSet<string> SystemDatabases = new(StringComparer.Ordinal)
    {
        "admin", "local", "config",
    };

    // Envelope fields that say nothing about the shape of the query.
    private static readonly HashSet<string> NoiseFields = new(StringComparer.Ordinal)
    {
        "lsid", "$db", "$clusterTime", "$readPreference", "txnNumber", "apiVersion",
        "apiStrict", "$audit", "$client", "autocommit", "startTransaction",
        "mayBypassWriteBlocking", "$configTime", "$topologyTime", "readConcern",
        "writeConcern", "shardVersion", "databaseVersion", "clientOperationKey",
        "$oplogQueryData", "$replData",
    };

    // getLog returns { totalLinesWritten, log: [string, ...] }, oldest line first.
    public static async Task<SlowQueryBatch> ReadAsync(IMongoClient client, string member,
        ISet<string> seen, CancellationToken ct)
    {
        var reply = await client.GetDatabase("admin")
            .RunCommandAsync<BsonDocument>(new BsonDocument("getLog", "global"), cancellationToken: ct);

        // Until the log array is found, Lines holds the server's totalLinesWritten, and a reply
        // without the array returns it as is.
        var batch = new SlowQueryBatch { Lines = reply.GetValue("totalLinesWritten", 0).ToInt32() };
        // A reply without a log array yields an empty batch.
        if (reply.GetValue("log", BsonNull.Value) is not BsonArray lines) return batch;
        // Once the array is present, Lines becomes the number of entries in this reply, which can
        // be smaller than totalLinesWritten.
        batch.Lines = lines.Count;
        foreach (var value in lines)
        {
            // Entries that are not strings are skipped and never set OldestLine.
            if (value is not BsonString line) continue;
            // ??= keeps the first line whose timestamp parses, and an unreadable time leaves it
            // null for the next line. Every line counts, slow or not, so this is the oldest line
            // of the ring rather than the oldest slow query.
            batch.OldestLine ??= LineTime(line.Value);
            var sample = Parse(line.Value, member);
            // seen belongs to the caller and is carried across drains, so a line still in the ring
            // on the next drain is not reported twice. A line that does not parse never enters
            // seen.
            if (sample != null && seen.Add(sample.Identity)) batch.Samples.Add(sample);
        }
        return batch;
    }

    // The timestamp leads every line, so it is read with a pattern rather than by parsing the line.
    private static DateTime? LineTime(string line) =>
        Regex.Match(line, @"^\{""t"":\{""\$date"":""([^""]+)""") is { Success: true } match
        && DateTime.TryParse(match.Groups[1].Value, null, DateTimeStyles.RoundtripKind, out var at)
            ? at.ToLocalTime()
            : null;

    public static SlowQuerySample? Parse(string line, string member)
    {
        // This is a plain substring test before parsing, so lines that are not slow-query entries
        // never reach the JSON parser.
        if (!line.Contains("\"Slow query\"", StringComparison.Ordinal)) return null;
        BsonDocument wrapper;
        // {"$uuid":"..."} becomes the bare hex string it holds.
        try { wrapper = BsonDocument.Parse(Uuid.Replace(line, "\"$1\"")); }
        catch (Exception) { return null; }  // a damaged entry, not a reason to lose the rest of the ring
        if (wrapper.GetValue("attr", BsonNull.Value) is not BsonDocument attr) return null;

        var at = wrapper.TryGetValue("t", out var t) && t.IsValidDateTime ? t.ToLocalTime() : DateTime.Now;
        var ns = attr.GetValue("ns", "").ToString() ?? "";
        var type = attr.GetValue("type", "").ToString() ?? "";
        // The command needs at least one element, because its first element names the operation
        // below.
        if (attr.GetValue("command", BsonNull.Value) is not BsonDocument command || command.ElementCount == 0) return null;

        // The namespace splits at the first dot, so "app.orders.v2" gives app and orders.v2. A
        // namespace with no dot, or one that starts with it, keeps the whole string as database
        // and an empty collection.
        var dot = ns.IndexOf('.');
        var database = dot > 0 ? ns.Substring(0, dot) : ns;
        var collection = dot > 0 ? ns.Substring(dot + 1) : "";
        if (SystemDatabases.Contains(database)) return null;

        string operation;
        BsonDocument shape;
        // Update and remove lines carry a single statement, so it is wrapped in a one-element
        // updates or deletes array to read like the command that was sent. These two types skip
        // the $cmd, empty-collection and command-name checks of the default branch.
        switch (type)
        {
            case "update":
                operation = "update";
                shape = new BsonDocument { { "update", collection }, { "updates", new BsonArray { Clean(command) } } };
                break;
            case "remove":
                operation = "delete";
                shape = new BsonDocument { { "delete", collection }, { "deletes", new BsonArray { Clean(command) } } };
                break;
            default:
                // Commands against $cmd and entries without a collection are left out.
                if (collection == "$cmd" || collection.Length == 0) return null;
                // The command name is the first element, e.g. "find" in {"find":"orders",...}.
                var first = command.GetElement(0);
                var name = first.Name;
                // A getMore is attributed to the command that opened its cursor.
                if (name == "getMore") {
                    // A getMore without its originating command is dropped rather than reported
                    // under the getMore name.
                    if (attr.GetValue("originatingCommand", BsonNull.Value) is not BsonDocument origin
                        || origin.ElementCount == 0) return null;
                    command = origin;
                    first = command.GetElement(0);
                    name = first.Name;
                }
                if (!QueryShapes.IsQueryCommand(name)) return null;
                operation = name;
                shape = Clean(command);
                break;
        }

        // string.GetHashCode is randomized per process in .NET, so the fallback for a line without
        // an opid is stable only within one process.
        var opid = attr.GetValue("opid", BsonNull.Value);
        // A log line is one execution, so duration and maximum are both durationMillis and Count
        // stays 1. Counters missing from the line read as 0, and flags read as false.
        return new SlowQuerySample
        {
            Member = member,
            Time = at,
            Database = database,
            Collection = collection,
            Operation = operation,
            Command = shape,
            PlanSummary = attr.GetValue("planSummary", BsonNull.Value) is BsonString plan ? plan.Value : null,
            DurationMs = attr.GetValue("durationMillis", 0).ToDouble(),
            MaxMs = attr.GetValue("durationMillis", 0).ToDouble(),
            DocsExamined = attr.GetValue("docsExamined", 0).ToInt64(),
            KeysExamined = attr.GetValue("keysExamined", 0).ToInt64(),
            Returned = attr.GetValue("nreturned", 0).ToInt64(),
            HasSortStage = attr.GetValue("hasSortStage", false).ToBoolean(),
            UsedDisk = attr.GetValue("usedDisk", false).ToBoolean(),
            // opid plus log time and namespace; a line without an opid falls back to its hash.
            Identity = $"{member}|{(opid.IsBsonNull ? line.GetHashCode().ToString() : opid.ToString())}|{at.Ticks}|{ns}",
        };
    }

    /// <summary>
    /// Only top-level names are filtered. The same names nested deeper stay, and the remaining
    /// fields keep their order.
    /// </summary>
    public static BsonDocument Clean(BsonDocument command)
    {
        // Top-level envelope fields are dropped; everything else is kept as sent.
        var shape = new BsonDocument();
        foreach (var element in command)
            if (!NoiseFields.Contains(element.Name)) shape.Add(element);
        return shape;
    }
}
