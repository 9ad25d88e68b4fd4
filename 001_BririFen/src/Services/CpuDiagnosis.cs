/*
 * Measures, over a chosen window, why a database node is busy, and turns the result into findings,
 * a saved text report and a question for an assistant. RunAsync first reads cumulative counters
 * from serverStatus, top and getDiagnosticData. It then samples the running operations with
 * $currentOp in a loop until the window ends, reads the same counters again and passes both sets
 * to Evaluate. Evaluate turns the differences into per-second rates and per-collection shares,
 * then calls AddFindings. ReadCpuAsync and Busy are a lighter pair for repeated polling: each
 * CpuReading holds cumulative counters, and Busy compares two of them. One CpuDiagnosisResult is
 * filled step by step, and its Notes collect whatever could not be measured.
 */
using System.Diagnostics;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// Says why a node of a replica set is using its CPU: it reads how the operations
/// of the node were spending their time, which collections and which operations
/// were doing the work and how much of the machine's CPU the server itself used.
///
/// The numbers come from the server, not from the system: <c>top</c> accounts for
/// every operation of the node, <c>$currentOp</c> samples what is actually
/// running and <c>getDiagnosticData</c> (Linux) gives the busy
/// time of the whole machine.
/// </summary>
public static class CpuDiagnosis
{
    /// <summary>
    /// Sent as the comment of the $currentOp aggregation and matched against command.comment in its
    /// $match stage, so the sampler never counts its own aggregation among the running operations.
    /// </summary>
    private const string Marker = "bsonjet-cpu-diagnosis";
    /// <summary>
    /// Passed as maxTimeMS with every server command here and as MaxTime of the aggregation, so a
    /// slow server ends each read after five seconds instead of stalling the measurement.
    /// </summary>
    private const int CommandTimeoutMs = 5_000;

    /// <summary>
    /// How long to wait at least between two samples of the running operations.
    /// </summary>
    private static readonly TimeSpan MinSampleInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The counters of <c>top</c> which are compared between two reads.
    /// </summary>
    private static readonly string[] TopKinds = ["queries", "getmore", "insert", "update", "remove", "commands"];

    /// <summary>
    /// The fields of <c>cpu</c> in the output of <c>getDiagnosticData</c>.
    /// </summary>
    private static readonly string[] CpuFields = [
        "user_ms", "nice_ms", "system_ms", "idle_ms",
        "iowait_ms", "irq_ms", "softirq_ms", "steal_ms"];

    /// <summary>
    /// Measures who is using the CPU of the node.
    /// </summary>
    public static async Task<CpuDiagnosisResult> RunAsync(IMongoClient node, TimeSpan duration,
                                                          IProgress<string> progress, CancellationToken ct)
    {
        var admin = Admin(node);
        var result = new CpuDiagnosisResult
        {
            Cores = await CoresAsync(node, ct)
        };
        // A refused or empty hostInfo leaves Cores null. The run still continues, but AddFindings
        // then cannot express mongod's cores as a share of the machine.
        if (result.Cores is null) result.Notes.Add("hostInfo is not allowed - the number of cores is unknown.");

        // The before readings are taken in this order, and the after readings below follow the
        // same order, so each difference spans roughly the same window. A failing serverStatus is
        // not caught here and ends the whole run.
        var statusBefore = await CommandAsync(admin, "serverStatus", ct);
        var topBefore = await TryReadTopAsync(admin, result, ct);
        var cpuBefore = await TryReadMachineCpuAsync(admin, result, ct);
        // shapes holds one RunningShape per namespace, operation, plan and app across all samples.
        // activeTotal sums how many operations each sample saw, so the average can be computed in
        // Evaluate.
        var shapes = new Dictionary<string, RunningShape>();
        var activeTotal = 0;
        var clock = Stopwatch.StartNew();
        var currentOpAllowed = true;
        // The loop ends at the end of the window or after the first refused $currentOp; a refused
        // sample is not retried.
        while (clock.Elapsed < duration && currentOpAllowed)
        {
            // Cancellation is checked at the top of each round, and the Task.Delay below also
            // stops on it by throwing.
            ct.ThrowIfCancellationRequested();
            var took = Stopwatch.StartNew();
            try
            {
                // Samples is raised only for a sample that succeeded, so a failed sample does not
                // dilute the averages computed from it.
                activeTotal += await SampleRunningAsync(admin, shapes, ct);
                result.Samples++;
            }
            catch (MongoCommandException e)
            {
                result.Notes.Add("$currentOp failed: " + e.Message);
                currentOpAllowed = false;
            }
            took.Stop();
            progress.Report($"Measuring… {clock.Elapsed.TotalSeconds:0} of {duration.TotalSeconds:0} s, " +
                            $"{result.Samples} samples");
            // Not more often than every two seconds, and never sampling so often that it
            // would be a noticeable part of the load (at most a tenth of the time).
            var interval = TimeSpan.FromTicks(Math.Max(MinSampleInterval.Ticks, took.Elapsed.Ticks * 10));
            // Example: a sample that took 300 ms gives a wait of 3 s, and one that took 100 ms
            // gives the minimum of 2 s. Near the end, the wait shrinks to the time that is left,
            // so the loop does not overrun the window.
            var left = duration - clock.Elapsed;
            if (left > TimeSpan.Zero) await Task.Delay(interval < left ? interval : left, ct);
        }
        // When sampling stopped early, the rest of the window is still waited out, so the
        // serverStatus and top differences still cover the full duration.
        if (!currentOpAllowed && clock.Elapsed < duration)
            await Task.Delay(duration - clock.Elapsed, ct);

        var statusAfter = await CommandAsync(admin, "serverStatus", ct);
        // top and the machine counters are read again only when the first read worked. A refused
        // command is therefore not tried a second time, and its note is not added twice.
        var topAfter = topBefore is null ? null : await TryReadTopAsync(admin, result, ct);
        var cpuAfter = cpuBefore is null ? null : await TryReadMachineCpuAsync(admin, result, ct);
        // Both machine readings are needed. A window in which no CPU time was counted yields no
        // shares, and the three Machine values stay unset.
        if (cpuBefore is not null && cpuAfter is not null)
            if (MachineShares(cpuBefore, cpuAfter) is { } shares)
            {
                result.MachineBusy = shares.Busy;
                result.MachineIoWait = shares.Wait;
                result.MachineSteal = shares.Steal;
            }

        // Only the raw before and after documents, the top rows and the accumulated shapes go to
        // Evaluate; the rates are all derived there.
        Evaluate(result, statusBefore, statusAfter, topBefore, topAfter, shapes, activeTotal);
        // Local time, stamped after the window, once the result is complete.
        result.MeasuredAt = DateTime.Now;
        return result;
    }

    /// <summary>
    /// One reading of the CPU counters of a node. The counters are cumulative,
    /// so the amount in a window is the difference between two readings.
    /// </summary>
    /// <param name="Machine">
    /// The cumulative counters of the operating system, see <see cref="CpuFields"/>;
    /// null when the host does not report them (only Linux does).
    /// </param>
    /// <param name="MongodMicros">The user plus system time of mongod.</param>
    /// <param name="UptimeMillis">How long the server had been running.</param>
    public sealed record CpuReading(double[]? Machine, double MongodMicros, double UptimeMillis);

    /// <summary>
    /// Reads <c>serverStatus</c> and the CPU of the operating system in one server
    /// command, so both come from the same moment; falls back to <c>serverStatus</c>
    /// alone when the diagnostic data is not available.
    /// </summary>
    public static async Task<CpuReading> ReadCpuAsync(IMongoClient node, CancellationToken ct)
    {
        var admin = Admin(node);
        double[]? machine = null;
        try
        {
            // The reply is disposed when the method returns, so every value used later is copied
            // out into the array and doubles before that.
            using var raw = await admin.RunCommandAsync<RawBsonDocument>(new BsonDocument
            {
                { "getDiagnosticData", 1 },
                { "maxTimeMS", CommandTimeoutMs }
            }, cancellationToken: ct);
            if (raw.GetValue("data", BsonNull.Value) is BsonDocument data)
            {
                // idle_ms must be present as a sign that the CPU section is filled. Any other
                // field of CpuFields that is missing counts as 0, and the array keeps the order of
                // CpuFields, which MachineShares depends on.
                if (data.GetValue("systemMetrics", BsonNull.Value) is BsonDocument metrics &&
                    metrics.GetValue("cpu", BsonNull.Value) is BsonDocument cpu &&
                    cpu.Contains("idle_ms"))
                    machine = CpuFields.Select(f => cpu.GetValue(f, 0).ToDouble()).ToArray();
                // Only when the diagnostic data also carries a serverStatus section do both parts
                // come from one reply. Otherwise the code below asks for serverStatus separately
                // and keeps any machine counters already found.
                if (data.GetValue("serverStatus", BsonNull.Value) is BsonDocument s)
                    return new CpuReading(machine, ReadMongodMicros(s), MongoStats.Double(s, "uptimeMillis"));
            }
        }
        catch (MongoCommandException) { }    // a host that reports no diagnostic data - below

        // Reached when getDiagnosticData was refused or lacked a serverStatus section. machine is
        // then null or holds the counters found above.
        var status = await CommandAsync(admin, "serverStatus", ct);
        return new CpuReading(machine, ReadMongodMicros(status), MongoStats.Double(status, "uptimeMillis"));
    }

    /// <summary>
    /// How busy the node was between two readings: the share of the machine's
    /// cores taken by the server; null when it cannot be told
    /// (no cores, restart in between, the host reports no CPU usage).
    /// </summary>
    public static double? Busy(CpuReading before, CpuReading after, int? cores)
    {
        // With machine counters in both readings, the share of the whole machine is returned. That
        // share includes every process on it, not only mongod.
        if (before.Machine is { } m1 && after.Machine is { } m2)
            return MachineShares(m1, m2)?.Busy;

        // Despite its name, this is a difference in milliseconds of uptime. A restart between the
        // readings makes it zero or negative.
        var seconds = after.UptimeMillis - before.UptimeMillis;
        // An after value of zero or less means the server reported no mongod CPU time. cores must
        // be known and positive for the division below.
        if (seconds <= 0 || cores is not > 0 || after.MongodMicros <= 0)
            return null;               // the server restarted between the readings
        // Microseconds divided by 1000 give milliseconds of CPU. Divided by the milliseconds of
        // uptime they give the cores in use, and divided by the core count, the share. Example:
        // 20,000,000 µs of CPU over 10,000 ms on 4 cores gives 20,000 / 10,000 / 4 = 0.5.
        return (after.MongodMicros - before.MongodMicros) / 1000 / seconds / cores.Value;
    }

    /// <summary>
    /// Where the reports are saved.
    /// </summary>
    public static string ReportsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BsonJet", "Diagnoses");

    /// <summary>
    /// Saves the report in its own file and returns its path.
    /// </summary>
    public static string Save(CpuDiagnosisResult r, string server, string node)
    {
        // CreateDirectory does nothing when the folder exists. The name joins server, node and the
        // local time to the second, with both names passed through FileName so the path stays
        // valid.
        Directory.CreateDirectory(ReportsDirectory);
        var path = Path.Combine(ReportsDirectory,
            $"{FileName(server)}_{FileName(node)}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
        File.WriteAllText(path, ToText(r, node));
        return path;
    }

    /// <summary>
    /// Counts reports by the name pattern that Save writes, the sanitized server name followed by
    /// an underscore. No folder yet means no reports.
    /// </summary>
    public static int SavedCount(string server) => !Directory.Exists(ReportsDirectory) ? 0
        : Directory.EnumerateFiles(ReportsDirectory, FileName(server) + "_*.txt").Count();

    private static string FileName(string text)
    {
        // Every character the platform forbids in file names, plus colon, space, asterisk and
        // question mark, becomes an underscore. For example, host:27017 becomes host_27017.
        foreach (var c in Path.GetInvalidFileNameChars().Append(':').Append(' ').Append('*').Append('?'))
            text = text.Replace(c, '_');
        return text;
    }

    /// <summary>
    /// Busy, IO wait and steal time as shares of all the CPU time between two
    /// counter readings, or null when nothing was counted.
    /// </summary>
    private static (double Busy, double Wait, double Steal)? MachineShares(double[] before, double[] after)
    {
        // Zip pairs the counters by position, so both arrays must follow CpuFields: index 3 is
        // idle_ms, 4 is iowait_ms and 7 is steal_ms.
        var diff = after.Zip(before, (a, b) => a - b).ToArray();
        var total = diff.Sum();
        // Only idle and iowait are subtracted, so steal counts as busy. Example: differences of
        // user 300, system 100, idle 500 and iowait 100, with the rest 0, give a total of 1000,
        // busy 0.4, wait 0.1 and steal 0. Identical readings give a total of 0 and so null.
        return total <= 0 ? null
            : ((total - diff[3] - diff[4]) / total,     // everything that was not idle or waiting for the disk
               diff[4] / total, diff[7] / total);
    }

    /// <summary>
    /// The number of cores of the machine, or null when it cannot be read.
    /// </summary>
    public static async Task<int?> CoresAsync(IMongoClient node, CancellationToken ct)
    {
        try
        {
            var info = await CommandAsync(Admin(node), "hostInfo", ct);
            var cores = (int)MongoStats.Long(info, "system.numCores");
            // A missing or non-positive numCores becomes null, and so does a refused hostInfo.
            // Callers only ever get a positive count or null.
            return cores > 0 ? cores : null;
        }
        catch (MongoCommandException) { return null; }
    }

    /// <summary>
    /// All commands here run against the admin database with a primary-preferred read preference.
    /// </summary>
    private static IMongoDatabase Admin(IMongoClient node) =>
        node.GetDatabase("admin").WithReadPreference(ReadPreference.PrimaryPreferred);

    /// <summary>
    /// Builds a one-field command such as { serverStatus: 1, maxTimeMS: 5000 }. A refusal reaches
    /// the caller as MongoCommandException.
    /// </summary>
    private static Task<BsonDocument> CommandAsync(IMongoDatabase admin, string name, CancellationToken ct) =>
        admin.RunCommandAsync<BsonDocument>(new BsonDocument { { name, 1 }, { "maxTimeMS", CommandTimeoutMs } },
                                            cancellationToken: ct);

    /// <summary>
    /// The user plus system time of mongod in a <c>serverStatus</c> document.
    /// </summary>
    internal static double ReadMongodMicros(BsonDocument status) =>
        MongoStats.Double(status, "extra_info.user_time_us") + MongoStats.Double(status, "extra_info.system_time_us");

    /// <summary>
    /// The cumulative CPU counters of the machine, see <see cref="CpuFields"/>;
    /// null when the server does not report them.
    /// </summary>
    private static async Task<double[]?> TryReadMachineCpuAsync(
        IMongoDatabase admin, CpuDiagnosisResult result, CancellationToken ct)
    {
        try
        {
            using var raw = await admin.RunCommandAsync<RawBsonDocument>(new BsonDocument
            {
                { "getDiagnosticData", 1 },
                { "maxTimeMS", CommandTimeoutMs }
            }, cancellationToken: ct);
            // The same checks as in ReadCpuAsync: data.systemMetrics.cpu must exist with idle_ms,
            // and missing fields count as 0.
            if (raw.GetValue("data", BsonNull.Value) is BsonDocument data &&
                data.GetValue("systemMetrics", BsonNull.Value) is BsonDocument metrics &&
                metrics.GetValue("cpu", BsonNull.Value) is BsonDocument cpu &&
                cpu.Contains("idle_ms"))
                return CpuFields.Select(f => cpu.GetValue(f, 0).ToDouble()).ToArray();
            // Reached when the command worked but carried no CPU section. The note explains the
            // gap, and null is returned below.
            result.Notes.Add("The server does not report the CPU of the machine (only Linux does).");
        }
        catch (MongoCommandException e)
        {
            // The short CodeName is preferred for the note; the full message is used when the
            // server sends none.
            result.Notes.Add("getDiagnosticData is not available (" + (e.CodeName ?? e.Message) +
                             ") - the CPU of the whole machine is not measured.");
        }
        return null;
    }

    /// <summary>
    /// The <c>top</c> counters of the node: the cumulative time and count of all
    /// operations, and the cumulative time spent of every kind. null on a node
    /// which does not allow it.
    /// </summary>
    private static async Task<Dictionary<string, long[]>?> TryReadTopAsync(
        IMongoDatabase admin, CpuDiagnosisResult result, CancellationToken ct)
    {
        try
        {
            using var raw = await admin.RunCommandAsync<RawBsonDocument>(new BsonDocument
            {
                { "top", 1 },
                { "maxTimeMS", CommandTimeoutMs }
            }, cancellationToken: ct);
            var totals = new Dictionary<string, long[]>();
            // A reply without totals gives an empty dictionary, not null. The after reading is
            // then still taken, and Evaluate simply finds no collections.
            if (raw.GetValue("totals", BsonNull.Value) is not BsonDocument byNamespace) return totals;
            foreach (var element in byNamespace)
            {
                // Entries under totals that are not documents are skipped, so only per-namespace
                // sections become rows.
                if (element.Value is not BsonDocument perNamespace) continue;
                // Row layout: [0] is total time, [1] is total count, and [2] to [7] hold the time
                // of each TopKinds entry in that order. Absent sections stay 0.
                var row = new long[2 + TopKinds.Length];
                if (perNamespace.GetValue("total", BsonNull.Value) is BsonDocument total)
                {
                    row[0] = total.GetValue("time", 0).ToInt64();
                    row[1] = total.GetValue("count", 0).ToInt64();
                }
                for (var i = 0; i < TopKinds.Length; i++)
                    if (perNamespace.GetValue(TopKinds[i], BsonNull.Value) is BsonDocument kind)
                        row[2 + i] = kind.GetValue("time", 0).ToInt64();
                // Keyed by namespace; Evaluate matches the after rows to the before rows by this
                // key.
                totals[element.Name] = row;
            }
            return totals;
        }
        catch (MongoCommandException e)
        {
            result.Notes.Add("top is not available (" + (e.CodeName ?? e.Message) +
                             ") - the time per collection is not measured.");
            // null, unlike an empty dictionary, tells RunAsync not to read top again and Evaluate
            // to skip the per-collection table.
            return null;
        }
    }

    /// <summary>
    /// One sample of what is running. At most one example of each shape is looked at
    /// closely - rendering every operation every two seconds would cost CPU of its own.
    /// </summary>
    private static async Task<int> SampleRunningAsync(IMongoDatabase admin,
                                                      Dictionary<string, RunningShape> shapes, CancellationToken ct)
    {
        // $currentOp lists the operations of all users. $match keeps active ones and drops this
        // sampler's own aggregation, the local database and cursors waiting for new data. $group
        // then folds them by namespace, operation, plan, app and desc, where desc is nulled when
        // it starts with conn so that ordinary client connections fall together.
        var pipeline = new[]
        {
            new BsonDocument("$currentOp", new BsonDocument
            {
                { "allUsers", true },      // someone else's operation counts too
                { "idleConnections", false },
                { "idleCursors", false },
                { "idleSessions", false }
            }),
            new BsonDocument("$match", new BsonDocument
            {
                { "active", true },
                { "op", new BsonDocument("$ne", "none") },
                { "command.comment", new BsonDocument("$ne", Marker) },   // not ourselves
                { "ns", new BsonDocument("$not", new BsonRegularExpression("^local\\.")) },  // replication
                { "cursor.awaitData", new BsonDocument("$ne", true) },
                { "command.maxAwaitTimeMS", new BsonDocument("$exists", false) }
            }),
            new BsonDocument("$group", new BsonDocument
            {
                { "_id", new BsonDocument
                    {
                        { "ns", "$ns" },
                        { "op", "$op" },
                        { "plan", "$planSummary" },
                        { "app", "$appName" },
                        { "desc", new BsonDocument("$cond", new BsonArray
                            {
                                new BsonDocument("$eq", new BsonArray { new BsonDocument("$substrCP", new BsonArray
                                    { new BsonDocument("$ifNull", new BsonArray { "$desc", "" }), 0, 4 }), "conn" }),
                                BsonNull.Value,
                                "$desc"
                            }) }
                    } },
                { "n", new BsonDocument("$sum", 1) },
                { "maxSecs", new BsonDocument("$max", "$secs_running") },
                { "command", new BsonDocument("$first", "$command") },
                { "originatingCommand", new BsonDocument("$first", "$originatingCommand") }
            }),
            new BsonDocument("$limit", 500)         // at most 500 shapes per sample
        };
        // The Comment is the value the $match stage filters out, and MaxTime bounds each sample
        // like the other commands.
        var options = new AggregateOptions
        {
            MaxTime = TimeSpan.FromMilliseconds(CommandTimeoutMs),
            Comment = Marker
        };
        // At most 500 groups come back per sample because of the $limit stage.
        var rows = await (await admin.AggregateAsync<BsonDocument>(pipeline, options, ct)).ToListAsync(ct);
        var sampled = 0;
        foreach (var row in rows)
        {
            var id = row["_id"].AsBsonDocument;
            // A missing or non-string field reads as empty text.
            string Text(string name) => id.GetValue(name, BsonNull.Value) is BsonString s ? s.Value : "";
            var ns = Text("ns");
            // Operations without a namespace are named by their desc instead.
            if (ns.Length == 0) ns = Text("desc");
            // The key leaves desc out, so groups that differ only in desc add up in one shape.
            // Because the dictionary is shared, the same key collects counts across all samples.
            var shape = string.Join("|", ns, Text("op"), Text("plan"), Text("app"));
            // A command is rendered only the first time its shape appears; later samples just add
            // counts, which keeps each sample cheap.
            if (!shapes.TryGetValue(shape, out var s))
            {
                shapes[shape] = s = new RunningShape
                {
                    Namespace = ns,
                    Operation = Text("op"),
                    Plan = Text("plan"),
                    App = Text("app")
                };
                if (row.GetValue("command", BsonNull.Value) is BsonDocument command)
                {
                    var json = command.ToJson();
                    // The stored example is cut to 600 characters plus an ellipsis.
                    s.Example = json.Length > 600 ? json[..600] + "…" : json;
                    // The operation is handed over in the form of a $currentOp entry.
                    var synthetic = new BsonDocument
                    {
                        { "ns", ns },
                        { "op", Text("op") },
                        { "command", command },
                        { "originatingCommand", row.GetValue("originatingCommand", BsonNull.Value) }
                    };
                    // The group's first command is wrapped as a $currentOp-like entry for
                    // CurrentOpSource.Parse. When that yields nothing, Shape is not set.
                    if (CurrentOpSource.Parse(synthetic, "") is { } parsed)
                        s.Shape = QueryShapes.Display(QueryShapes.Of(parsed).Command);
                }
            }
            // n is the number of operations in this group in this sample. Seen accumulates it over
            // samples, and sampled accumulates it over groups.
            var seen = row["n"].ToInt32();
            s.Seen += seen;
            sampled += seen;
            // maxSecs is absent or null when no operation in the group had secs_running. Only a
            // numeric value can raise the longest duration seen.
            if (row.GetValue("maxSecs", BsonNull.Value).IsNumeric)
                s.MaxSeconds = Math.Max(s.MaxSeconds, row["maxSecs"].ToDouble());
        }
        // The total number of operations seen in this sample, added to activeTotal by RunAsync.
        return sampled;
    }

    private static void Evaluate(CpuDiagnosisResult result, BsonDocument before, BsonDocument after,
                                 Dictionary<string, long[]>? topBefore, Dictionary<string, long[]>? topAfter,
                                 Dictionary<string, RunningShape> shapes, int activeTotal)
    {
        // The window is measured by the server's own uptime, not the local clock. A restart resets
        // uptime, so a zero or negative difference ends the evaluation with one warning and no
        // rates.
        var seconds = (MongoStats.Double(after, "uptimeMillis") - MongoStats.Double(before, "uptimeMillis")) / 1000;
        if (seconds <= 0)
        {
            result.Findings.Add((Severity.Warning, "The server restarted during the measurement - run it again."));
            return;
        }
        result.Seconds = seconds;
        // User plus system microseconds per second, divided by a million, give the cores in use.
        // Example: 3,000,000 µs per second is 3.0 cores. A zero user time is read as not reported,
        // which leaves MongodCores null.
        if (MongoStats.Long(after, "extra_info.user_time_us") > 0)
            result.MongodCores = (RatePerSecond("extra_info.user_time_us") + RatePerSecond("extra_info.system_time_us")) / 1_000_000;

        // Each rate is the counter difference divided by the window, clamped at 0, so a counter
        // that went down gives no negative rate.
        double RatePerSecond(string path) => Math.Max(0, (MongoStats.Double(after, path) - MongoStats.Double(before, path)) / seconds);
        double OpcounterRate(string o) => RatePerSecond("opcounters." + o);

        // Operations per second is the sum of the six opcounter rates.
        result.OpsPerSecond = new[] { "query", "insert", "update", "delete", "getmore", "command" }.Sum(OpcounterRate);
        result.KeysExamined = RatePerSecond("metrics.queryExecutor.scanned");
        result.DocsExamined = RatePerSecond("metrics.queryExecutor.scannedObjects");
        result.DocsReturned = RatePerSecond("metrics.document.returned");
        result.DocsWritten = RatePerSecond("metrics.document.inserted") + RatePerSecond("metrics.document.updated") + RatePerSecond("metrics.document.deleted");
        result.CollectionScans = RatePerSecond("metrics.queryExecutor.collectionScans.total");
        result.InMemorySorts = RatePerSecond("metrics.operation.scanAndOrder");
        result.NewConnections = RatePerSecond("connections.totalCreated");
        // connections.current is a gauge, so the after value is taken as it is, not as a rate.
        result.Connections = MongoStats.Double(after, "connections.current");
        result.AppEvictions = RatePerSecond("wiredTiger.cache.pages evicted by application threads");
        result.TtlDeleted = RatePerSecond("metrics.ttl.deletedDocuments");

        if (topBefore is not null && topAfter is not null)
        {
            var loads = new List<(string Namespace, long Time, long Ops, string MainKind)>();
            foreach (var (ns, now) in topAfter)
            {
                // The local database is left out, as in the $currentOp filter.
                if (ns.StartsWith("local.")) continue;
                // A namespace that first appeared during the window has no before row. A zero row
                // makes its whole counters count as window time.
                var then = topBefore.GetValueOrDefault(ns) ?? new long[now.Length];
                var time = now[0] - then[0];
                // Namespaces with no time in the window are skipped, which also keeps them out of
                // the sum below.
                if (time <= 0) continue;
                // The main kind is the TopKinds entry whose time grew most. On a tie, MaxBy keeps
                // the earliest index.
                var main = Enumerable.Range(0, TopKinds.Length).MaxBy(i => now[2 + i] - then[2 + i]);
                loads.Add((ns, time, now[1] - then[1], TopKinds[main]));
            }
            // Shares are relative to the time summed over the counted namespaces, not to the
            // window length. Time is divided by 1000 into TimeMs, so top's time is treated as
            // microseconds, and only the 25 largest are kept.
            var sum = loads.Sum(l => (double)l.Time);
            result.Collections.AddRange(loads.OrderByDescending(l => l.Time).Take(25).Select(l =>
                new CollectionLoad(l.Namespace, l.Time / 1000.0, l.Ops, l.MainKind, sum > 0 ? l.Time / sum : 0)));
        }

        // Averages divide by the number of successful samples and are 0 when there were none.
        // Example: a shape seen 30 times over 15 samples has a concurrency of 2.
        result.AverageActive = result.Samples > 0 ? (double)activeTotal / result.Samples : 0;
        foreach (var s in shapes.Values)
            s.Concurrency = result.Samples > 0 ? (double)s.Seen / result.Samples : 0;
        // The 25 shapes seen most often are kept, the most frequent first.
        result.Running.AddRange(shapes.Values.OrderByDescending(s => s.Seen).Take(25));

        // Findings are derived only once every number above is in place.
        AddFindings(result);
    }

    private static void AddFindings(CpuDiagnosisResult r)
    {
        // mongod's share of all cores; it stays null when either count is unknown.
        var machine = r.MongodCores is { } cores && r.Cores is { } n ? cores / n : (double?)null;
        var perCore = r.MongodCores is { } used ? $"mongod uses {used:0.0} cores" : "the CPU of mongod is not reported";
        if (r.Cores is { } coreCount && r.MongodCores is { } mongodCores)
            perCore = $"mongod uses {mongodCores:0.0} of {coreCount} cores ({mongodCores / coreCount:P0} of the machine)";

        // When mongod's share is null, machine < busy / 2 is false, so a busy machine falls to the
        // severity branch. Example: busy 0.9 with mongod on 2 of 8 cores gives 0.25, below 0.45,
        // so the finding points to another process.
        if (r.MachineBusy is { } busy)
        {
            var line = $"The machine is {busy:P0} busy, {perCore}.";
            if (busy >= 0.8 && machine < busy / 2)
                r.Findings.Add((Severity.Critical, line + " Most of the CPU is used by another process on " +
                                                  "this machine, not by mongod."));
            else if (busy >= 0.5)
                r.Findings.Add((busy >= 0.8 ? Severity.Critical : Severity.Warning, line));
            else r.Findings.Add((Severity.Info, line + " The node is not busy now."));
        }
        else if (machine is { } m)
            r.Findings.Add(m >= 0.5
                ? (m >= 0.8 ? Severity.Critical : Severity.Warning, perCore + ".")
                : (Severity.Info, perCore + ". mongod is not busy now - if the machine shows a high CPU, " +
                                  "another process uses it."));
        else if (r.MongodCores is not null)
            r.Findings.Add((Severity.Info, perCore + "."));
        else
            r.Notes.Add("The server does not report the CPU time of mongod (only Linux does) - check the CPU on " +
                        "the machine itself.");

        // A null steal or iowait compares as false, so these two checks fire only when machine
        // counters were read.
        if (r.MachineSteal >= 0.1)
            r.Findings.Add((Severity.Warning, $"{r.MachineSteal:P0} of the CPU time is taken by the hypervisor (steal) - " +
                                             "the virtual machine gets less CPU than it has " +
                                             "(AWS: a burstable instance out of CPU credits, or an overloaded host)."));
        if (r.MachineIoWait >= 0.2)
            r.Findings.Add((Severity.Warning, $"{r.MachineIoWait:P0} of the CPU time waits for the disk - " +
                                             "the disk is the bottleneck."));

        // A collection is reported when it has at least 20% of the time and on average half an
        // operation in progress. Command namespaces ending in .$cmd are skipped, and at most three
        // are reported, in the order of Collections.
        foreach (var c in r.Collections
                           .Where(c => c.Share >= 0.2 && c.TimeMs / 1000 / r.Seconds >= 0.5 &&
                                       !c.Namespace.EndsWith(".$cmd")).Take(3))
        {
            // Milliseconds / 1000 / window seconds give the average number of operations in
            // progress on it. Example: 30,000 ms in a 10 s window gives 3, which is critical
            // because it is 2 or more.
            var working = c.TimeMs / 1000 / r.Seconds;
            r.Findings.Add((working >= 2 ? Severity.Critical : Severity.Warning,
                            $"{c.Namespace} takes {c.Share:P0} of the server time - {working:0.#} operations work " +
                            $"on it at any moment " +
                            $"({c.Ops / r.Seconds:N0} operations/s, mostly {c.MainKind})."));
        }

        // Max(1, …) keeps zero returned documents from lowering the threshold to zero. Example:
        // 50,000 examined and 200 returned per second fires, since 50,000 ≥ 20,000. The index-key
        // check runs only when this one did not fire.
        if (r.DocsExamined >= 10_000 && r.DocsExamined >= 100 * Math.Max(1, r.DocsReturned))
            r.Findings.Add((Severity.Critical, $"Queries read {r.DocsExamined:N0} documents/s but return only {r.DocsReturned:N0}/s - " +
                                              "they scan collections without a fitting index. The running operations " +
                                              "with COLLSCAN below show which ones; the Query advisor suggests the index."));
        else if (r.KeysExamined >= 100_000 && r.KeysExamined >= 100 * Math.Max(1, r.DocsReturned))
            r.Findings.Add((Severity.Warning, $"Queries walk {r.KeysExamined:N0} index keys/s but return only " +
                                              $"{r.DocsReturned:N0} documents/s - an index is used, but a poor one " +
                                              "(a range or a sort first)."));
        if (r.CollectionScans >= 1)
            r.Findings.Add((Severity.Warning, $"{r.CollectionScans:N1} collection scans per second."));
        if (r.InMemorySorts >= 10)
            r.Findings.Add((Severity.Warning, $"{r.InMemorySorts:N0} sorts in memory per second - the sort " +
                                             "is not served by an index."));
        if (r.NewConnections >= 10)
            r.Findings.Add((Severity.Warning, $"{r.NewConnections:N0} new connections per second " +
                                             $"({r.Connections:N0} open) - every new connection is authenticated, " +
                                             "which costs CPU. A client opens connections instead of reusing a pool."));
        // Any eviction by application threads in the window counts; there is no threshold.
        if (r.AppEvictions > 0)
            r.Findings.Add((Severity.Warning, "The WiredTiger cache is full - queries evict pages themselves. " +
                                             "More RAM (or a smaller working set) would help."));
        if (r.TtlDeleted >= 1000)
            r.Findings.Add((Severity.Warning, $"TTL indexes delete {r.TtlDeleted:N0} documents/s."));

        // Shapes seen at least once per sample on average count as always running. At most three
        // are reported, in Running's order, and a COLLSCAN plan makes the finding critical.
        foreach (var s in r.Running.Where(s => s.Concurrency >= 1).Take(3))
            r.Findings.Add((s.Plan.StartsWith("COLLSCAN") ? Severity.Critical : Severity.Warning,
                            $"{s.Namespace}: {s.Operation} {s.Plan} runs all the time - {s.Concurrency:0.#} at once " +
                            $"on average, the longest {s.MaxSeconds:0} s" + (s.App.Length > 0 ? " (" + s.App + ")." : ".")));

        // The Ok finding is added only when no finding is Warning or above, which depends on
        // Severity values being ordered by seriousness. The sort then puts the highest values
        // first.
        if (r.Findings.All(f => f.Severity < Severity.Warning))
            r.Findings.Add((Severity.Ok, "Nothing stands out on this node in the measured window."));
        // The worst first, the normal last.
        r.Findings.Sort((a, b) => b.Severity.CompareTo(a.Severity));
    }

    /// <summary>
    /// The same measurements turned into a question for the AI assistant, which
    /// may look at the indexes and the schema of the collections by itself.
    /// </summary>
    public static string AiQuestion(CpuDiagnosisResult r, string node)
    {
        // Builds a plain-text prompt from the request, the findings, the notes, one line of
        // numbers, the ten largest collections and the ten most frequent running shapes, followed
        // by closing instructions.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"I measured why the MongoDB node \"{node}\" is busy ({r.Seconds:0} s). " +
                      "Explain in plain words what the problem most likely is and what to do about it, " +
                      "the most important first.");
        foreach (var (severity, text) in r.Findings) sb.AppendLine($"[{severity}] {text}");
        foreach (var note in r.Notes) sb.AppendLine($"Note: {note}");
        // Missing measurements are written as unknown or ?, so the line stays readable when a
        // command was refused.
        sb.AppendLine($"Machine busy {r.MachineBusy switch { { } b => $"{b:P0} (steal {r.MachineSteal:P0}, iowait {r.MachineIoWait:P0})", null => "unknown" }}; " +
                      $"mongod {r.MongodCores switch { { } c => $"{c:0.0}", null => "?" }} of {r.Cores?.ToString() ?? "?"} cores; " +
                      $"{r.OpsPerSecond:N0} operations/s; " +
                      $"documents examined {r.DocsExamined:N0}/s, index keys {r.KeysExamined:N0}/s, " +
                      $"returned {r.DocsReturned:N0}/s, written {r.DocsWritten:N0}/s; " +
                      $"collection scans {r.CollectionScans:N1}/s; in-memory sorts {r.InMemorySorts:N1}/s; " +
                      $"new connections {r.NewConnections:N1}/s ({r.Connections:N0} open); " +
                      $"{r.AverageActive:0.#} operations running at once on average.");
        // Each collection also gets its average number of operations in progress and its
        // operations per second over the window, as in AddFindings.
        if (r.Collections.Count > 0)
            sb.AppendLine("Server time by collection (top): " + string.Join("; ",
                r.Collections.Take(10).Select(c =>
                    $"{c.Namespace} {c.Share:P0} ({c.TimeMs / 1000 / r.Seconds:0.##} working at any moment, " +
                    $"{c.Ops / r.Seconds:N1} ops/s, mostly {c.MainKind})")));
        if (r.Running.Count > 0)
        {
            sb.AppendLine("Running operations (sampled $currentOp, query values replaced by ?):");
            // The shape text and app name are appended only when they are not empty.
            foreach (var s in r.Running.Take(10))
                sb.AppendLine($"- {s.Namespace} {s.Operation} {s.Plan}, {s.Concurrency:0.##} at once, " +
                              $"longest {s.MaxSeconds:0} s" + (s.App.Length > 0 ? ", app " + s.App : "") +
                              (s.Shape.Length > 0 ? ": " + s.Shape : ""));
        }
        // The closing line asks for a concrete index and its write cost, and it permits the
        // assistant to inspect indexes and schema.
        sb.Append("If a query needs an index, say which one (ESR rule) and what it costs on writes. " +
                  "You may look at the indexes and the schema of the collections with your tools.");
        return sb.ToString();
    }

    /// <summary>
    /// The findings and the numbers, for the file which is kept next to the others.
    /// </summary>
    public static string ToText(CpuDiagnosisResult r, string node)
    {
        // The same data as AiQuestion but for the saved file: every collection and running shape
        // in the result, in fixed-width columns.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Why is the server busy: {node}, {r.Seconds:0} s, {r.MeasuredAt:g}");
        foreach (var (severity, text) in r.Findings) sb.AppendLine($"[{severity}] {text}");
        foreach (var note in r.Notes) sb.AppendLine($"Note: {note}");
        sb.AppendLine();
        sb.AppendLine($"machine busy: {r.MachineBusy switch { { } b => $"{b:P0} (steal {r.MachineSteal:P0}, iowait {r.MachineIoWait:P0})", null => "n/a" }}; " +
                      $"mongod cores: {r.MongodCores switch { { } c => $"{c:0.0}", null => "n/a" }} of {r.Cores?.ToString() ?? "?"}; " +
                      $"operations/s {r.OpsPerSecond:N0}; " +
                      $"index keys examined/s {r.KeysExamined:N0}; documents examined/s {r.DocsExamined:N0}; " +
                      $"returned/s {r.DocsReturned:N0}; written/s {r.DocsWritten:N0}; " +
                      $"collection scans/s {r.CollectionScans:N1}; in-memory sorts/s {r.InMemorySorts:N1}; " +
                      $"new connections/s {r.NewConnections:N1} ({r.Connections:N0} open); " +
                      $"active operations on average {r.AverageActive:0.#} ({r.Samples} samples)");
        sb.AppendLine();
        sb.AppendLine("Time by collection (top):");
        foreach (var c in r.Collections)
            sb.AppendLine($"  {c.Share,6:P1}  {c.TimeMs,12:N0} ms  {c.Ops,10:N0} ops  {c.MainKind,-8}  {c.Namespace}");
        sb.AppendLine();
        sb.AppendLine("Running operations (sampled $currentOp):");
        foreach (var s in r.Running)
            sb.AppendLine($"  {s.Concurrency,5:0.#} at once  max {s.MaxSeconds,5:0} s  {s.Namespace}  {s.Operation}  {s.Plan}  {s.App}\n      {s.Example}");
        return sb.ToString();
    }
}
