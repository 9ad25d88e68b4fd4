// A stand-in for a MongoDB server that cannot be installed here, for the program's runs and tests;
// keeps everything in memory. This file: the shared state - data, cursors, running operations,
// counters, the log ring - and the wrapper that times, counts and logs every command.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using MongoDB.Bson;

namespace MongoStandIn;

internal sealed class Conn
{
    public long Id;
    public string Remote = "";
    public BsonDocument? ClientMeta;
    public string AppName => ClientMeta?.GetValue("application", BsonNull.Value) is BsonDocument a ? a.GetValue("name", "").ToString()! : "";
}

internal sealed class OpInfo
{
    public long OpId;
    public required Conn Conn;
    public required BsonDocument Command;
    public required string Op;
    public required string Ns;
    public bool Writes;
    public Stopwatch Clock = Stopwatch.StartNew();
    public DateTime Started = DateTime.UtcNow;
    public string? PlanSummary;
    // what this operation examined and returned, for the slow query log
    public long KeysExamined, DocsExamined, NReturned;
    public bool HasSortStage, CursorExhausted = true;
    public BsonDocument? OriginatingCommand;
    public string? QueryShape;
}

internal sealed class Cursor
{
    public long Id;
    public required string Ns;
    public required List<BsonDocument> Docs;
    public int Pos;
    public required BsonDocument Origin;
    public string? PlanSummary;
    public DateTime LastUsed = DateTime.UtcNow;
}

internal sealed partial class Engine
{
    public readonly object Gate = new();
    public readonly SortedDictionary<string, SortedDictionary<string, Coll>> Dbs = new(StringComparer.Ordinal);
    public readonly Dictionary<long, Cursor> Cursors = new();
    public readonly ConcurrentDictionary<long, OpInfo> Ops = new();
    public readonly ConcurrentDictionary<long, Conn> Conns = new();
    public readonly DateTime StartedAt = DateTime.UtcNow;
    public readonly Stopwatch Uptime = Stopwatch.StartNew();
    public readonly string Host = Environment.MachineName;
    public int Port;
    public readonly int SlowMs;
    private long _nextOpId, _nextCursorId = 1000, _nextConnId;
    public long TotalConnections;
    public int Waiting;

    // counters reported by serverStatus
    public long OpInsert, OpQuery, OpUpdate, OpDelete, OpGetMore, OpCommand;
    public long DocReturned, DocInserted, DocUpdated, DocDeleted, Scanned, ScannedObjects, ScanAndOrder;
    public long BytesIn, BytesOut, NumRequests, DirtyBytes;
    public DateTime LastCheckpoint = DateTime.UtcNow;
    public readonly Dictionary<string, long[]> Top = new();   // ns -> [time, count, queries, getmore, insert, update, remove, commands] (time µs)

    // the log ring returned by getLog
    private readonly LinkedList<string> _log = new();
    private long _totalLines;

    public Engine(int slowMs)
    {
        SlowMs = slowMs;
        var version = GetColl("admin", "system.version", true)!;
        version.Insert(new BsonDocument { { "_id", "featureCompatibilityVersion" }, { "version", "7.0" } });
        var startup = GetColl("local", "startup_log", true)!;
        startup.Options = new BsonDocument { { "capped", true }, { "size", 10485760 } };
        startup.Insert(new BsonDocument
        {
            { "_id", Host + "-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, { "hostname", Host },
            { "startTime", new BsonDateTime(StartedAt) }, { "startTimeLocal", StartedAt.ToLocalTime().ToString("ddd MMM d HH:mm:ss.fff", CultureInfo.InvariantCulture) },
            { "cmdLine", new BsonDocument { { "net", new BsonDocument("bindIp", "127.0.0.1") } } }, { "pid", (long)Environment.ProcessId },
            { "buildinfo", new BsonDocument { { "version", "7.0.0" } } },
        });
        // The startup line reports port 0 in this stub, while a MongoDB server logs the port it
        // listens on.
        Log("I", "CONTROL", 4615611, "initandlisten", "MongoDB starting", new BsonDocument { { "pid", Environment.ProcessId }, { "port", 0 }, { "dbPath", "(in memory)" }, { "architecture", "64-bit" }, { "host", Host } });
        Log("I", "CONTROL", 23403, "initandlisten", "Build Info", new BsonDocument("buildInfo", new BsonDocument { { "version", "7.0.0" }, { "gitVersion", "stand-in" } }));
        Log("W", "CONTROL", 22120, "main", "Access control is not enabled for the database. Read and write access to data and configuration is unrestricted", new BsonDocument());
    }

    public long NewOpId() => Interlocked.Increment(ref _nextOpId);
    public long NewCursorId() => Interlocked.Increment(ref _nextCursorId) * 7919 + Random.Shared.Next(1, 7000);

    public Conn NewConn(string remote)
    {
        var c = new Conn { Id = Interlocked.Increment(ref _nextConnId), Remote = remote };
        Conns[c.Id] = c;
        Interlocked.Increment(ref TotalConnections);
        Log("I", "NETWORK", 22943, "listener", "Connection accepted", new BsonDocument { { "remote", remote }, { "connectionId", c.Id }, { "connectionCount", Conns.Count } });
        return c;
    }

    public void EndConn(Conn c)
    {
        Conns.TryRemove(c.Id, out _);
        Log("I", "NETWORK", 22944, "conn" + c.Id, "Connection ended", new BsonDocument { { "remote", c.Remote }, { "connectionId", c.Id }, { "connectionCount", Conns.Count } });
    }

    // ---------- data access ----------

    public Coll? GetColl(string db, string name, bool create = false)
    {
        if (Dbs.TryGetValue(db, out var colls) && colls.TryGetValue(name, out var c)) return c;
        if (!create) return null;
        ValidateNames(db, name);
        if (!Dbs.TryGetValue(db, out colls)) Dbs[db] = colls = new SortedDictionary<string, Coll>(StringComparer.Ordinal);
        return colls[name] = new Coll(db, name);
    }

    public static void ValidateNames(string db, string name)
    {
        if (db.Length == 0 || db.IndexOfAny(['/', '\\', '.', ' ', '"', '$', '\0']) >= 0 || db.Length > 63)
            throw new CommandError(73, "InvalidNamespace", $"Invalid database name: '{db}'");
        if (name.Length == 0 || name.Contains('\0') || name.StartsWith('.') || (name.Contains('$') && !name.StartsWith("system.")))
            throw new CommandError(73, "InvalidNamespace", $"Invalid collection name: {name}");
    }

    public void DropColl(Coll c)
    {
        if (!Dbs.TryGetValue(c.Db, out var colls)) return;
        colls.Remove(c.Name);
        if (colls.Count == 0) Dbs.Remove(c.Db);
        foreach (var id in Cursors.Where(k => k.Value.Ns == c.Ns).Select(k => k.Key).ToList()) Cursors.Remove(id);
    }

    public long IndexTotal(Coll c) => c.Indexes.Sum(c.IndexSize);

    public long CacheBytes() => Dbs.Values.SelectMany(d => d.Values).Sum(c => c.DataSize + IndexTotal(c));

    public void NoteWrite(long bytes)
    {
        if ((DateTime.UtcNow - LastCheckpoint).TotalSeconds >= 60)
        {
            DirtyBytes = 0;
            LastCheckpoint = DateTime.UtcNow;
        }
        DirtyBytes += Math.Abs(bytes);
    }

    // ---------- the log ----------

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'", CultureInfo.InvariantCulture);

    public void Log(string severity, string component, int id, string ctx, string msg, BsonDocument attr) =>
        AddLine("{\"t\":{\"$date\":\"" + Now() + "\"},\"s\":\"" + severity + "\",\"c\":\"" + component + "\",\"id\":" + id
        + ",\"ctx\":\"" + ctx + "\",\"msg\":" + BsonUtil.Json(msg) + (attr.ElementCount > 0 ? ",\"attr\":" + BsonUtil.Json(attr) : "") + "}");

    private void AddLine(string line)
    {
        lock (_log)
        {
            _log.AddLast(line);
            _totalLines++;
            while (_log.Count > 1024) _log.RemoveFirst();
        }
    }

    public (List<string> Lines, long Total) LogSnapshot()
    {
        lock (_log) return (_log.ToList(), _totalLines);
    }

    // ---------- running one command ----------

    private static readonly HashSet<string> Quiet = new(StringComparer.Ordinal) { "hello", "isMaster", "ismaster", "ping", "getLog", "endSessions", "saslStart" };
    private static readonly HashSet<string> WriteCommands = new(StringComparer.Ordinal)
    {
        "insert", "update", "delete", "create", "drop", "dropDatabase", "renameCollection", "createIndexes", "dropIndexes", "createUser",
        "dropUser",
    };

    public BsonDocument Execute(BsonDocument cmd, Conn conn)
    {
        if (cmd.ElementCount == 0) return Error(new CommandError(59, "CommandNotFound", "no such command: ''"));
        var name = cmd.GetElement(0).Name;
        var db = cmd.GetValue("$db", "admin").AsString;
        var op = new OpInfo
        {
            OpId = NewOpId(), Conn = conn, Command = cmd, Op = OpName(name), Ns = NsOf(cmd, db), Writes = WriteCommands.Contains(name),
        };
        Ops[op.OpId] = op;
        BsonDocument reply;
        try
        {
            Interlocked.Increment(ref Waiting);
            // Every command runs under this one lock, so commands from all connections execute one
            // at a time here, unlike a MongoDB server, which runs operations concurrently with
            // finer-grained locking.
            lock (Gate)
            {
                Interlocked.Decrement(ref Waiting);
                reply = Dispatch(name, cmd, db, op);
            }
        }
        catch (CommandError e) { reply = Error(e); }
        catch (DuplicateKeyError e)
        {
            reply = Error(e.AsCommandError());
            reply["keyPattern"] = e.KeyPattern;
            reply["keyValue"] = e.KeyValue;
        }
        catch (KeyNotFoundException e) { reply = Error(new CommandError(40414, "Location40414", "BSON field is missing: " + e.Message)); }
        catch (InvalidCastException e) { reply = Error(new CommandError(14, "TypeMismatch", e.Message)); }
        catch (FormatException e) { reply = Error(new CommandError(9, "FailedToParse", e.Message)); }
        catch (ArgumentException e) { reply = Error(new CommandError(2, "BadValue", e.Message)); }
        catch (InvalidOperationException e) { reply = Error(new CommandError(2, "BadValue", e.Message)); }
        catch (Exception e) { reply = Error(new CommandError(1, "InternalError", e.GetType().Name + ": " + e.Message)); }
        finally { Ops.TryRemove(op.OpId, out _); }

        var micros = op.Clock.Elapsed.Ticks / 10;
        var ms = micros / 1000;
        Count(name, op, micros);
        if (ms >= SlowMs && !Quiet.Contains(name) && name is not "update" and not "delete")
            WriteSlow("command", op.Ns, cmd, op, ms, reply);
        return reply;
    }

    public static BsonDocument Ok() => new("ok", 1.0);

    public static BsonDocument Error(CommandError e) => new()
    {
        { "ok", 0.0 }, { "errmsg", e.Message }, { "code", e.Code }, { "codeName", e.CodeName },
    };

    private static string OpName(string name) => name switch
    {
        "find" => "query",
        "getMore" => "getmore",
        "insert" => "insert",
        "update" => "update",
        "delete" => "remove",
        _ => "command",
    };

    private static readonly HashSet<string> CollectionCommands = new(StringComparer.Ordinal)
    {
        "find", "insert", "update", "delete", "count", "aggregate", "create", "drop", "createIndexes", "listIndexes", "dropIndexes",
        "collStats",
    };

    private static string NsOf(BsonDocument cmd, string db)
    {
        var first = cmd.GetElement(0);
        if (first.Name == "getMore") return db + "." + cmd.GetValue("collection", "$cmd");
        if (first.Name == "explain" && first.Value is BsonDocument inner && inner.ElementCount > 0 && inner.GetElement(0).Value is BsonString s)
            return db + "." + s.Value;
        if (CollectionCommands.Contains(first.Name) && first.Value is BsonString coll) return db + "." + coll.Value;
        return db + ".$cmd";
    }

    private void Count(string name, OpInfo op, long micros)
    {
        switch (name)
        {
            case "find":
                Interlocked.Increment(ref OpQuery);
                break;
            case "getMore":
                Interlocked.Increment(ref OpGetMore);
                break;
            case "insert" or "update" or "delete":
                break;   // counted per document / statement
            default:
                Interlocked.Increment(ref OpCommand);
                break;
        }
        Interlocked.Add(ref Scanned, op.KeysExamined);
        Interlocked.Add(ref ScannedObjects, op.DocsExamined);
        if (op.HasSortStage) Interlocked.Increment(ref ScanAndOrder);
        if (op.Ns.EndsWith(".$cmd") || Quiet.Contains(name)) return;
        lock (Top)
        {
            if (!Top.TryGetValue(op.Ns, out var row)) Top[op.Ns] = row = new long[8];
            row[0] += micros;
            row[1]++;
            var kind = name switch { "find" => 2, "getMore" => 3, "insert" => 4, "update" => 5, "delete" => 6, _ => 7 };
            row[kind] += micros;
        }
    }

    public void WriteSlow(string type, string ns, BsonDocument command, OpInfo op, long ms, BsonDocument? reply)
    {
        var attr = new BsonDocument { { "type", type }, { "opid", op.OpId }, { "ns", ns } };
        if (op.Conn.AppName.Length > 0) attr["appName"] = op.Conn.AppName;
        attr["command"] = Truncate(command);
        if (op.OriginatingCommand is not null) attr["originatingCommand"] = op.OriginatingCommand;
        if (op.PlanSummary is not null) attr["planSummary"] = op.PlanSummary;
        if (op.PlanSummary is not null || op.DocsExamined > 0 || op.KeysExamined > 0)
        {
            attr["keysExamined"] = op.KeysExamined;
            attr["docsExamined"] = op.DocsExamined;
            if (op.HasSortStage) attr["hasSortStage"] = true;
            attr["cursorExhausted"] = op.CursorExhausted;
            // Always 0 here, while a MongoDB server reports how many times the operation actually
            // yielded.
            attr["numYields"] = 0;
            attr["nreturned"] = op.NReturned;
            if (op.QueryShape is not null)
            {
                attr["queryHash"] = Planner.Hash(op.QueryShape);
                attr["planCacheKey"] = Planner.Hash(op.QueryShape + "|" + op.PlanSummary);
            }
        }
        if (reply is not null)
        {
            attr["reslen"] = reply.ToBson().Length;
            if (reply.GetValue("ok", 1).ToDouble() == 0)
            {
                attr["ok"] = 0;
                attr["errMsg"] = reply.GetValue("errmsg", "");
                attr["errCode"] = reply.GetValue("code", 0);
            }
        }
        // Always an empty document in this stub, whereas a MongoDB server fills in the locks the
        // operation acquired.
        attr["locks"] = new BsonDocument();
        attr["remote"] = op.Conn.Remote;
        attr["protocol"] = "op_msg";
        attr["durationMillis"] = ms;
        Log("I", type == "command" ? "COMMAND" : "WRITE", type == "command" ? 51803 : 51803, "conn" + op.Conn.Id, "Slow query", attr);
    }

    /// <summary>Large commands (bulk inserts) are cut in the log, keeping the first elements of long arrays.</summary>
    private static BsonDocument Truncate(BsonDocument command)
    {
        if (command.ToBson().Length <= 10240) return command;
        var copy = new BsonDocument();
        foreach (var e in command)
            copy[e.Name] = e.Value is BsonArray { Count: > 3 } a ? new BsonArray(a.Take(3).Append(new BsonDocument("$truncated", a.Count - 3))) : e.Value;
        return copy;
    }

    // ---------- current operations ----------

    public List<BsonDocument> InProgress()
    {
        var result = new List<BsonDocument>();
        foreach (var op in Ops.Values.OrderBy(o => o.OpId))
        {
            var micros = op.Clock.Elapsed.Ticks / 10;
            var d = new BsonDocument
            {
                { "type", "op" }, { "host", Host + ":" + Port }, { "desc", "conn" + op.Conn.Id }, { "connectionId", op.Conn.Id },
                { "client", op.Conn.Remote },
            };
            if (op.Conn.AppName.Length > 0) d["appName"] = op.Conn.AppName;
            if (op.Conn.ClientMeta is not null) d["clientMetadata"] = op.Conn.ClientMeta;
            d.AddRange(new BsonDocument
            {
                { "active", true }, { "currentOpTime", DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'", CultureInfo.InvariantCulture) },
                { "threaded", true }, { "opid", op.OpId },
            });
            if (op.Command.TryGetValue("lsid", out var lsid)) d["lsid"] = lsid;
            d.AddRange(new BsonDocument
            {
                { "secs_running", micros / 1_000_000 }, { "microsecs_running", micros }, { "op", op.Op }, { "ns", op.Ns },
                { "redacted", false }, { "command", op.Command },
            });
            if (op.PlanSummary is not null) d["planSummary"] = op.PlanSummary;
            if (op.OriginatingCommand is not null) d["cursor"] = new BsonDocument { { "originatingCommand", op.OriginatingCommand }, { "awaitData", false } };
            // Yields, locks, lock stats and the wait flags are fixed values here rather than the
            // live figures a MongoDB server reports for a running operation.
            d.AddRange(new BsonDocument
            {
                { "numYields", 0 }, { "locks", new BsonDocument() }, { "waitingForLock", false }, { "lockStats", new BsonDocument() },
                { "waitingForFlowControl", false },
            });
            result.Add(d);
        }
        return result;
    }
}
