// A stand-in for a MongoDB server that cannot be installed here, for the program's runs and tests;
// keeps everything in memory. This file: server and administration commands - handshake, build and
// status information, logs and users.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using MongoDB.Bson;

namespace MongoStandIn;

internal sealed partial class Engine
{
    private static readonly string[] ClusterRoles =
    [
        "clusterMonitor", "clusterAdmin", "clusterManager", "hostManager", "readAnyDatabase", "readWriteAnyDatabase",
        "userAdminAnyDatabase", "dbAdminAnyDatabase", "root", "backup", "restore", "__system",
    ];

    private static readonly string[] DbRoles = ["read", "readWrite", "dbAdmin", "dbOwner", "userAdmin", "enableSharding"];

    private BsonDocument AdminCommand(string name, BsonDocument cmd, string db, OpInfo op)
    {
        switch (name)
        {
            case "buildInfo": return BuildInfo();
            // getParameter always fails here, whatever is asked, whereas MongoDB returns the named
            // parameters.
            case "getParameter": throw new CommandError(72, "InvalidOptions", "no option found to get");
            case "serverStatus": return ServerStatus();
            case "getLog": return GetLog(cmd);
            case "replSetGetStatus": throw new CommandError(76, "NoReplicationEnabled", "not running with --replSet");
            // The command's argument is ignored and every user of the database is listed, whereas
            // MongoDB narrows the answer to the users named in it.
            case "usersInfo": return UsersInfo(db);
            case "createUser": return CreateUser(cmd, db);
            case "dropUser":
                {
                    var users = GetColl("admin", "system.users");
                    var id = db + "." + cmd["dropUser"].AsString;
                    var i = users?.Docs.FindIndex(d => d["_id"] == id) ?? -1;
                    if (i < 0) throw new CommandError(11, "UserNotFound", $"User '{cmd["dropUser"].AsString}@{db}' not found");
                    users!.RemoveAt(i);
                    return Ok();
                }
            case "endSessions": return Ok();
            case "hostInfo": return HostInfo();
            // Authentication always fails in this stub, whereas MongoDB checks the credentials
            // against the stored users.
            case "saslStart" or "saslContinue" or "authenticate":
                throw new CommandError(18, "AuthenticationFailed", "Authentication failed.");
            case "getDiagnosticData": return Diagnostics();
            case "top":
                {
                    if (db != "admin") throw new CommandError(13, "Unauthorized", "top may only be run against the admin database.");
                    var totals = new BsonDocument("note", "all times in microseconds");
                    lock (Top)
                        foreach (var (ns, row) in Top.OrderBy(k => k.Key, StringComparer.Ordinal))
                        {
                            BsonDocument T(long time, long count) => new() { { "time", time }, { "count", count } };
                            totals[ns] = new BsonDocument
                            {
                                { "total", T(row[0], row[1]) }, { "readLock", T(row[2] + row[3] + row[7], 0) }, { "writeLock", T(row[4] + row[5] + row[6], 0) },
                                { "queries", T(row[2], 0) }, { "getmore", T(row[3], 0) }, { "insert", T(row[4], 0) }, { "update", T(row[5], 0) },
                                { "remove", T(row[6], 0) }, { "commands", T(row[7], 0) },
                            };
                        }
                    return new BsonDocument { { "totals", totals }, { "ok", 1.0 } };
                }
            default: throw new CommandError(59, "CommandNotFound", $"no such command: '{name}'");
        }
    }

    public BsonDocument Hello(BsonDocument cmd, Conn conn, bool legacy)
    {
        if (cmd.GetValue("client", BsonNull.Value) is BsonDocument meta && conn.ClientMeta is null)
        {
            conn.ClientMeta = meta;
            Log("I", "NETWORK", 51800, "conn" + conn.Id, "client metadata", new BsonDocument { { "remote", conn.Remote }, { "client", "conn" + conn.Id }, { "doc", meta } });
        }
        var d = new BsonDocument();
        if (legacy) d["ismaster"] = true;
        else d["isWritablePrimary"] = true;
        d.AddRange(new BsonDocument
        {
            { "helloOk", true }, { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
            { "localTime", new BsonDateTime(DateTime.UtcNow) }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", conn.Id },
            { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 },
        });
        return d;
    }

    /// <summary>
    /// Build information is fixed at version 7.0.0 here, whereas mongod reports its own build.
    /// </summary>
    private static BsonDocument BuildInfo() => new()
    {
        { "version", "7.0.0" }, { "gitVersion", "stand-in" }, { "modules", new BsonArray() }, { "allocator", "system" },
        { "javascriptEngine", "none" }, { "sysInfo", "deprecated" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } },
        { "openssl", new BsonDocument { { "running", "disabled" }, { "compiled", "disabled" } } },
        { "buildEnvironment", new BsonDocument { { "target_os", OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macOS" : "linux" }, { "target_arch", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() } } },
        { "bits", 64 }, { "debug", false }, { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "storageEngines", new BsonArray { "inMemory" } }, { "ok", 1.0 },
    };

    private BsonDocument GetLog(BsonDocument cmd)
    {
        var which = cmd["getLog"].ToString();
        switch (which)
        {
            case "global":
                {
                    var (lines, total) = LogSnapshot();
                    return new BsonDocument { { "totalLinesWritten", (int)total }, { "log", new BsonArray(lines) }, { "ok", 1.0 } };
                }
            // Only the global log exists here; MongoDB also answers getLog with startupWarnings,
            // and with * for the list of log names.
            default: throw new CommandError(0, "OK", "no RamLog named: " + which);
        }
    }

    private BsonDocument ServerStatus()
    {
        var proc = Process.GetCurrentProcess();
        var cache = CacheBytes();
        var maxCache = Math.Max(256L * 1024 * 1024, (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - 1024L * 1024 * 1024) / 2);
        if ((DateTime.UtcNow - LastCheckpoint).TotalSeconds >= 60)
        {
            // Dirty bytes are zeroed once 60 seconds have passed since the last reset, whereas
            // mongod reports the storage engine's own figure.
            DirtyBytes = 0;
            LastCheckpoint = DateTime.UtcNow;
        }
        var ops = Ops.Values.ToList();
        int readers = ops.Count(o => !o.Writes), writers = ops.Count(o => o.Writes);
        BsonDocument Tickets(int used) => new() { { "out", used }, { "available", 128 - used }, { "totalTickets", 128 } };
        return new BsonDocument
        {
            { "host", Host }, { "version", "7.0.0" }, { "process", "mongod" }, { "pid", (long)Environment.ProcessId },
            { "uptime", (double)(long)Uptime.Elapsed.TotalSeconds }, { "uptimeMillis", (long)Uptime.Elapsed.TotalMilliseconds },
            { "uptimeEstimate", (long)Uptime.Elapsed.TotalSeconds }, { "localTime", new BsonDateTime(DateTime.UtcNow) },
            { "asserts", new BsonDocument { { "regular", 0 }, { "warning", 0 }, { "msg", 0 }, { "user", 0 }, { "rollovers", 0 } } },
            { "connections", new BsonDocument { { "current", Conns.Count }, { "available", 838860 - Conns.Count }, { "totalCreated", TotalConnections },
                { "active", ops.Select(o => o.Conn.Id).Distinct().Count() } } },
            { "globalLock", new BsonDocument
                {
                    { "totalTime", Uptime.Elapsed.Ticks / 10 },
                    { "currentQueue", new BsonDocument { { "total", Waiting }, { "readers", Math.Min(Waiting, readers) }, { "writers", Math.Max(0, Waiting - readers) } } },
                    { "activeClients", new BsonDocument { { "total", ops.Count }, { "readers", readers }, { "writers", writers } } },
                } },
            { "mem", new BsonDocument { { "bits", 64 }, { "resident", proc.WorkingSet64 / (1024 * 1024) }, { "virtual", proc.VirtualMemorySize64 / (1024 * 1024) }, { "supported", true } } },
            { "network", new BsonDocument { { "bytesIn", Interlocked.Read(ref BytesIn) }, { "bytesOut", Interlocked.Read(ref BytesOut) }, { "numRequests", Interlocked.Read(ref NumRequests) } } },
            { "opcounters", new BsonDocument
                {
                    { "insert", OpInsert }, { "query", OpQuery }, { "update", OpUpdate }, { "delete", OpDelete }, { "getmore", OpGetMore }, { "command", OpCommand },
                } },
            { "wiredTiger", new BsonDocument
                {
                    { "cache", new BsonDocument
                        {
                            { "bytes currently in the cache", cache }, { "maximum bytes configured", maxCache }, { "tracked dirty bytes in the cache", DirtyBytes },
                        } },
                    { "concurrentTransactions", new BsonDocument { { "write", Tickets(writers) }, { "read", Tickets(readers) } } },
                } },
            { "metrics", new BsonDocument
                {
                    { "cursor", new BsonDocument { { "open", new BsonDocument { { "noTimeout", 0L }, { "pinned", 0L }, { "total", (long)Cursors.Count } } } } },
                    { "document", new BsonDocument { { "deleted", DocDeleted }, { "inserted", DocInserted }, { "returned", DocReturned }, { "updated", DocUpdated } } },
                    { "operation", new BsonDocument { { "scanAndOrder", ScanAndOrder }, { "writeConflicts", 0L } } },
                    { "queryExecutor", new BsonDocument { { "scanned", Scanned }, { "scannedObjects", ScannedObjects } } },
                } },
            { "extra_info", new BsonDocument
                {
                    { "note", "fields vary by platform" }, { "user_time_us", (long)(proc.UserProcessorTime.Ticks / 10) },
                    { "system_time_us", (long)(proc.PrivilegedProcessorTime.Ticks / 10) }, { "maximum_resident_set_kb", proc.PeakWorkingSet64 / 1024 },
                    { "threads", proc.Threads.Count },
                } },
            { "ok", 1.0 },
        };
    }

    private BsonDocument HostInfo()
    {
        var mem = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
        return new BsonDocument
        {
            { "system", new BsonDocument
                {
                    { "currentTime", new BsonDateTime(DateTime.UtcNow) }, { "hostname", Host }, { "cpuAddrSize", 64 }, { "memSizeMB", mem },
                    { "memLimitMB", mem }, { "numCores", Environment.ProcessorCount }, { "numPhysicalCores", Environment.ProcessorCount },
                    { "cpuArch", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant() }, { "numaEnabled", false },
                } },
            { "os", new BsonDocument { { "type", OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "Darwin" : "Linux" },
                { "name", System.Runtime.InteropServices.RuntimeInformation.OSDescription }, { "version", Environment.OSVersion.VersionString } } },
            { "extra", new BsonDocument("pageSize", (long)Environment.SystemPageSize) },
            { "ok", 1.0 },
        };
    }

    /// <summary>getDiagnosticData: serverStatus plus the machine's CPU counters (read from /proc/stat on Linux).</summary>
    private BsonDocument Diagnostics()
    {
        var data = new BsonDocument { { "start", new BsonDateTime(DateTime.UtcNow) }, { "serverStatus", ServerStatus() } };
        try
        {
            var line = File.ReadLines("/proc/stat").First(l => l.StartsWith("cpu "));
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            string[] names = ["user_ms", "nice_ms", "system_ms", "idle_ms", "iowait_ms", "irq_ms", "softirq_ms", "steal_ms", "guest_ms", "guest_nice_ms"];
            var cpu = new BsonDocument("num_cpus", Environment.ProcessorCount);
            for (int i = 0; i < Math.Min(parts.Length, names.Length); i++) cpu[names[i]] = parts[i] * 10;
            data["systemMetrics"] = new BsonDocument { { "start", new BsonDateTime(DateTime.UtcNow) }, { "cpu", cpu } };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException) { }
        data["end"] = new BsonDateTime(DateTime.UtcNow);
        return new BsonDocument { { "data", data }, { "ok", 1.0 } };
    }

    // ---------- users and roles ----------

    private static BsonDocument RoleDoc(BsonValue r)
    {
        // A role given as a plain string fails the cast here, and only built-in roles are found.
        // MongoDB also accepts a role name string for the command's database and roles made with
        // createRole.
        var d = r.AsBsonDocument;
        var role = d["role"].AsString;
        var rdb = d["db"].AsString;
        if (!(DbRoles.Contains(role) || (rdb == "admin" && ClusterRoles.Contains(role))))
            throw new CommandError(31, "RoleNotFound", $"Could not find role: {role}@{rdb}");
        return new BsonDocument { { "role", role }, { "db", rdb } };
    }

    private static BsonDocument Credentials(string user, string pwd)
    {
        BsonDocument Scram(HashAlgorithmName alg, string password, int iterations, int saltLen)
        {
            var salt = RandomNumberGenerator.GetBytes(saltLen);
            var salted = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, alg, alg == HashAlgorithmName.SHA1 ? 20 : 32);
            byte[] Hmac(byte[] key, string text) => alg == HashAlgorithmName.SHA1 ? HMACSHA1.HashData(key, Encoding.UTF8.GetBytes(text)) : HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text));
            var clientKey = Hmac(salted, "Client Key");
            var stored = alg == HashAlgorithmName.SHA1 ? SHA1.HashData(clientKey) : SHA256.HashData(clientKey);
            return new BsonDocument
            {
                { "iterationCount", iterations }, { "salt", Convert.ToBase64String(salt) },
                { "storedKey", Convert.ToBase64String(stored) }, { "serverKey", Convert.ToBase64String(Hmac(salted, "Server Key")) },
            };
        }
        var digest = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(user + ":mongo:" + pwd)));
        return new BsonDocument
        {
            { "SCRAM-SHA-1", Scram(HashAlgorithmName.SHA1, digest, 10000, 16) },
            { "SCRAM-SHA-256", Scram(HashAlgorithmName.SHA256, pwd, 15000, 28) },
        };
    }

    private BsonDocument CreateUser(BsonDocument cmd, string db)
    {
        var user = cmd["createUser"].AsString;
        var users = GetColl("admin", "system.users", true)!;
        if (users.Docs.Any(d => d["_id"] == db + "." + user))
            throw new CommandError(51003, "Location51003", $"User \"{user}@{db}\" already exists");
        var roles = new BsonArray(cmd.GetValue("roles", BsonNull.Value) is BsonArray ra ? ra.Select(RoleDoc) : throw CommandError.Failed("BSON field 'createUser.roles' is missing but a required field"));
        var doc = new BsonDocument
        {
            { "_id", db + "." + user }, { "userId", new BsonBinaryData(Guid.NewGuid(), GuidRepresentation.Standard) }, { "user", user }, { "db", db },
        };
        doc["credentials"] = Credentials(user, cmd["pwd"].AsString);
        doc["roles"] = roles;
        users.Insert(doc);
        return Ok();
    }

    private BsonDocument UsersInfo(string db)
    {
        var all = GetColl("admin", "system.users")?.Docs ?? new List<BsonDocument>();
        var result = new BsonArray();
        foreach (var u in all.Where(u => u["db"] == db).OrderBy(u => u["_id"].AsString, StringComparer.Ordinal))
        {
            var d = new BsonDocument { { "_id", u["_id"] }, { "userId", u["userId"] }, { "user", u["user"] }, { "db", u["db"] } };
            d["roles"] = u["roles"];
            d["mechanisms"] = new BsonArray(u["credentials"].AsBsonDocument.Names);
            result.Add(d);
        }
        return new BsonDocument { { "users", result }, { "ok", 1.0 } };
    }
}
