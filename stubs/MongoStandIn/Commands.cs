// A stand-in for a MongoDB server that cannot be installed here, for the program's runs and tests;
// keeps everything in memory. This file: the data commands - CRUD, cursors, collections, indexes,
// statistics and explain.
using MongoDB.Bson;

namespace MongoStandIn;

internal sealed partial class Engine
{
    private const int MaxBatchBytes = 16 * 1024 * 1024 - 64 * 1024;

    private BsonDocument Dispatch(string name, BsonDocument cmd, string db, OpInfo op)
    {
        return name switch
        {
            "hello" or "isMaster" or "ismaster" => Hello(cmd, op.Conn, name != "hello"),
            "ping" => Ok(),
            "find" => Find(cmd, db, op),
            "getMore" => GetMore(cmd, db, op),
            "killCursors" => KillCursors(cmd),
            "insert" => Insert(cmd, db, op),
            "update" => Update(cmd, db, op),
            "delete" => Delete(cmd, db, op),
            "count" => CountCmd(cmd, db, op),
            "aggregate" => Aggregate(cmd, db, op),
            "create" => Create(cmd, db),
            "drop" => Drop(cmd, db),
            "dropDatabase" => DropDatabase(db),
            "renameCollection" => Rename(cmd, db),
            "listDatabases" => ListDatabases(cmd, db),
            "listCollections" => ListCollections(cmd, db, op),
            "createIndexes" => CreateIndexes(cmd, db),
            "listIndexes" => ListIndexes(cmd, db, op),
            "dropIndexes" => DropIndexes(cmd, db),
            "collStats" => CollStatsCmd(cmd, db),
            "dbStats" => DbStats(cmd, db),
            "explain" => Explain(cmd, db, op),
            _ => AdminCommand(name, cmd, db, op),
        };
    }

    private static string CollName(BsonDocument cmd)
    {
        var v = cmd.GetElement(0).Value;
        if (v is not BsonString s || s.Value.Length == 0)
            throw new CommandError(73, "InvalidNamespace", $"Invalid namespace specified: collection name must be a string, not {BsonUtil.TypeName(v)}");
        return s.Value;
    }

    private static BsonDocument? Doc(BsonDocument cmd, string field) =>
        cmd.TryGetValue(field, out var v) && !v.IsBsonNull ? v as BsonDocument ?? throw new CommandError(14, "TypeMismatch", $"BSON field '{field}' is the wrong type '{BsonUtil.TypeName(v)}', expected type 'object'") : null;

    private static long Num(BsonDocument cmd, string field, long dflt = 0) =>
        cmd.TryGetValue(field, out var v) && v.IsNumeric ? v.ToInt64() : dflt;

    private static CommandError ViewError(Coll c) => new(166, "CommandNotSupportedOnView", $"Namespace {c.Ns} is a view, not a collection");

    // ---------- cursors ----------

    private BsonDocument CursorReply(string ns, List<BsonDocument> docs, long batchSize, bool singleBatch, BsonDocument origin, OpInfo op, string? plan = null)
    {
        var batch = new BsonArray();
        long bytes = 0;
        int i = 0;
        while (i < docs.Count && (batchSize <= 0 || batch.Count < batchSize))
        {
            var size = BsonUtil.Size(docs[i]);
            if (batch.Count > 0 && bytes + size > MaxBatchBytes) break;
            bytes += size;
            batch.Add(docs[i++]);
        }
        long id = 0;
        foreach (var stale in Cursors.Values.Where(x => (DateTime.UtcNow - x.LastUsed).TotalMinutes >= 10).Select(x => x.Id).ToList())
            Cursors.Remove(stale);   // idle cursors time out after 10 minutes, as on the server
        if (i < docs.Count && !singleBatch)
        {
            id = NewCursorId();
            Cursors[id] = new Cursor { Id = id, Ns = ns, Docs = docs, Pos = i, Origin = origin, PlanSummary = plan };
        }
        Interlocked.Add(ref DocReturned, batch.Count);
        op.NReturned += batch.Count;
        op.CursorExhausted = id == 0;
        return new BsonDocument { { "cursor", new BsonDocument { { "firstBatch", batch }, { "id", id }, { "ns", ns } } }, { "ok", 1.0 } };
    }

    private BsonDocument GetMore(BsonDocument cmd, string db, OpInfo op)
    {
        var id = cmd["getMore"].ToInt64();
        if (!Cursors.TryGetValue(id, out var cur))
            throw new CommandError(43, "CursorNotFound", $"cursor id {id} not found");
        var collection = cmd.GetValue("collection", "").ToString();
        if (cur.Ns != db + "." + collection)
            throw new CommandError(13, "Unauthorized", $"Requested getMore on namespace '{db}.{collection}', but cursor belongs to a different namespace {cur.Ns}");
        cur.LastUsed = DateTime.UtcNow;
        op.OriginatingCommand = cur.Origin;
        op.PlanSummary = cur.PlanSummary;
        var batchSize = Num(cmd, "batchSize");
        var batch = new BsonArray();
        long bytes = 0;
        while (cur.Pos < cur.Docs.Count && (batchSize <= 0 || batch.Count < batchSize))
        {
            var size = BsonUtil.Size(cur.Docs[cur.Pos]);
            if (batch.Count > 0 && bytes + size > MaxBatchBytes) break;
            bytes += size;
            batch.Add(cur.Docs[cur.Pos++]);
        }
        var exhausted = cur.Pos >= cur.Docs.Count;
        if (exhausted) Cursors.Remove(id);
        Interlocked.Add(ref DocReturned, batch.Count);
        op.NReturned = batch.Count;
        op.CursorExhausted = exhausted;
        return new BsonDocument { { "cursor", new BsonDocument { { "nextBatch", batch }, { "id", exhausted ? 0L : id }, { "ns", cur.Ns } } }, { "ok", 1.0 } };
    }

    private BsonDocument KillCursors(BsonDocument cmd)
    {
        var killed = new BsonArray();
        var notFound = new BsonArray();
        foreach (var v in cmd.GetValue("cursors", new BsonArray()).AsBsonArray)
            (Cursors.Remove(v.ToInt64()) ? killed : notFound).Add(v.ToInt64());
        return new BsonDocument
        {
            { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() },
            { "cursorsUnknown", new BsonArray() }, { "ok", 1.0 },
        };
    }

    // ---------- reads ----------

    /// <summary>The stages a find on a view runs after the view's own pipeline.</summary>
    private static BsonArray FindStages(BsonDocument? filter, BsonDocument? sort, long skip, long limit, BsonDocument? projection)
    {
        var s = new BsonArray();
        if (filter is { ElementCount: > 0 }) s.Add(new BsonDocument("$match", filter));
        if (sort is { ElementCount: > 0 }) s.Add(new BsonDocument("$sort", sort));
        if (skip > 0) s.Add(new BsonDocument("$skip", skip));
        if (limit > 0) s.Add(new BsonDocument("$limit", limit));
        if (projection is { ElementCount: > 0 }) s.Add(new BsonDocument("$project", projection));
        return s;
    }

    private List<BsonDocument> RunFind(BsonDocument cmd, string db, OpInfo op, out Plan? plan)
    {
        var filter = Doc(cmd, "filter");
        var sort = Doc(cmd, "sort");
        var projection = Doc(cmd, "projection");
        var skip = Num(cmd, "skip");
        var limit = Math.Abs(Num(cmd, "limit"));
        if (skip < 0) throw CommandError.Bad("skip value must be non-negative");
        plan = null;
        var (c, prefix) = Resolve(db, CollName(cmd));
        op.QueryShape = "find|" + db + "." + CollName(cmd) + "|" + Planner.Shape(filter) + "|" + Planner.Shape(sort) + "|" + Planner.Shape(projection);
        if (c is null)
        {
            op.PlanSummary = "EOF";
            return new List<BsonDocument>();
        }
        if (prefix.Count > 0)
            return RunPipeline(db, c, new BsonArray(prefix.Concat(FindStages(filter, sort, skip, limit, projection))), op);
        var scan = Planner.Scan(c, filter, sort, limit > 0 ? skip + limit : 0, cmd.GetValue("hint", BsonNull.Value));
        plan = scan.Plan;
        op.KeysExamined += scan.KeysExamined;
        op.DocsExamined += scan.DocsExamined;
        op.PlanSummary = scan.Plan.Summary;
        op.HasSortStage = scan.Plan.SortInMemory;
        IEnumerable<BsonDocument> result = scan.Docs.Skip((int)Math.Min(int.MaxValue, skip));
        if (limit > 0) result = result.Take((int)Math.Min(int.MaxValue, limit));
        if (projection is { ElementCount: > 0 }) result = result.Select(d => Projector.Project(d, projection));
        return result.ToList();
    }

    private BsonDocument Find(BsonDocument cmd, string db, OpInfo op)
    {
        var docs = RunFind(cmd, db, op, out _);
        var limit = Num(cmd, "limit");
        var batchSize = cmd.Contains("batchSize") ? Num(cmd, "batchSize") : 101;
        if (cmd.Contains("batchSize") && batchSize == 0) batchSize = -1;
        var single = cmd.GetValue("singleBatch", false).ToBoolean() || limit < 0;
        var reply = CursorReply(db + "." + CollName(cmd), docs, batchSize < 0 ? 0 : batchSize, single, cmd, op, op.PlanSummary);
        if (batchSize < 0) FixEmptyFirstBatch(reply, docs, db + "." + CollName(cmd), cmd, op);
        return reply;
    }

    /// <summary>batchSize 0 asks for an open cursor and an empty first batch.</summary>
    private void FixEmptyFirstBatch(BsonDocument reply, List<BsonDocument> docs, string ns, BsonDocument cmd, OpInfo op)
    {
        var cursor = reply["cursor"].AsBsonDocument;
        var id = cursor["id"].ToInt64();
        if (id != 0) Cursors.Remove(id);
        Interlocked.Add(ref DocReturned, -cursor["firstBatch"].AsBsonArray.Count);
        op.NReturned = 0;
        cursor["firstBatch"] = new BsonArray();
        if (docs.Count == 0)
        {
            cursor["id"] = 0L;
            return;
        }
        var nid = NewCursorId();
        Cursors[nid] = new Cursor { Id = nid, Ns = ns, Docs = docs, Pos = 0, Origin = cmd, PlanSummary = op.PlanSummary };
        cursor["id"] = nid;
        op.CursorExhausted = false;
    }

    private BsonDocument CountCmd(BsonDocument cmd, string db, OpInfo op)
    {
        var query = Doc(cmd, "query");
        var skip = Num(cmd, "skip");
        var limit = Math.Abs(Num(cmd, "limit"));
        var (c, prefix) = Resolve(db, CollName(cmd));
        long n = 0;
        if (c is not null)
        {
            if (prefix.Count > 0) n = RunPipeline(db, c, new BsonArray(prefix.Concat(FindStages(query, null, 0, 0, null))), op).Count;
            else if (query is not { ElementCount: > 0 } && !cmd.Contains("hint"))
            {
                n = c.Docs.Count;
                op.PlanSummary = "RECORD_STORE_FAST_COUNT";
            }
            else
            {
                var scan = Planner.Scan(c, query, null, 0, cmd.GetValue("hint", BsonNull.Value));
                op.KeysExamined += scan.KeysExamined;
                op.DocsExamined += scan.DocsExamined;
                op.PlanSummary = scan.Plan.Summary;
                n = scan.Docs.Count;
            }
        }
        op.QueryShape = "count|" + db + "." + CollName(cmd) + "|" + Planner.Shape(query);
        n = Math.Max(0, n - skip);
        if (limit > 0) n = Math.Min(n, limit);
        return new BsonDocument { { "n", (int)n }, { "ok", 1.0 } };
    }

    private BsonDocument Aggregate(BsonDocument cmd, string db, OpInfo op)
    {
        var target = cmd["aggregate"];
        var pipeline = cmd.GetValue("pipeline", BsonNull.Value) as BsonArray
            ?? throw new CommandError(14, "TypeMismatch", "'pipeline' option must be specified as an array");
        if (cmd.GetValue("explain", false).ToBoolean())
            return ExplainAggregate(cmd, db, op, false);
        if (!cmd.Contains("cursor"))
            throw new CommandError(9, "FailedToParse", "The 'cursor' option is required, except for aggregate with the explain argument");
        List<BsonDocument> docs;
        string ns;
        if (target is BsonString ts)
        {
            var (c, prefix) = Resolve(db, ts.Value);
            ns = db + "." + ts.Value;
            var first = pipeline.Count > 0 && pipeline[0] is BsonDocument fd && fd.ElementCount > 0 ? fd.GetElement(0).Name : "";
            if (first == "$collStats" && c is not null && GetColl(db, ts.Value) is { IsView: true })
                throw new CommandError(166, "CommandNotSupportedOnView", $"Namespace {ns} is a view, not a collection");
            if (first is "$collStats") c = GetColl(db, ts.Value) ?? new Coll(db, ts.Value);
            docs = c is null ? RunPipeline(db, null, pipeline, op) : RunPipeline(db, c, new BsonArray(prefix.Concat(pipeline)), op, cmd.GetValue("hint", BsonNull.Value));
            if (c is null) op.PlanSummary ??= "EOF";
        }
        else
        {
            ns = db + ".$cmd.aggregate";
            var first = pipeline.Count > 0 ? pipeline[0].AsBsonDocument.GetElement(0).Name : "";
            if (first is not ("$currentOp" or "$queryStats") && KnownStages.Contains(first))
                throw new CommandError(73, "InvalidNamespace", "{aggregate: 1} is not valid for '" + first + "'; a collection is required.");
            docs = RunPipeline(db, null, pipeline, op);
        }
        var batchSize = cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", 101).ToInt64();
        var reply = CursorReply(ns, docs, batchSize == 0 ? 0 : batchSize, false, cmd, op, op.PlanSummary);
        if (batchSize == 0) FixEmptyFirstBatch(reply, docs, ns, cmd, op);
        return reply;
    }

    // ---------- writes ----------

    private Coll WritableColl(string db, string name)
    {
        var c = GetColl(db, name, true)!;
        if (c.IsView) throw ViewError(c);
        return c;
    }

    private BsonDocument Insert(BsonDocument cmd, string db, OpInfo op)
    {
        var c = WritableColl(db, CollName(cmd));
        var ordered = cmd.GetValue("ordered", true).ToBoolean();
        var docs = cmd.GetValue("documents", new BsonArray()).AsBsonArray;
        var errors = new BsonArray();
        int n = 0;
        for (int i = 0; i < docs.Count; i++)
        {
            try
            {
                var d = docs[i].AsBsonDocument;
                c.Insert(d);
                NoteWrite(BsonUtil.Size(d));
                n++;
            }
            catch (DuplicateKeyError e)
            {
                errors.Add(new BsonDocument { { "index", i }, { "code", 11000 }, { "keyPattern", e.KeyPattern }, { "keyValue", e.KeyValue }, { "errmsg", e.Message } });
                if (ordered) break;
            }
            catch (CommandError e)
            {
                errors.Add(new BsonDocument { { "index", i }, { "code", e.Code }, { "errmsg", e.Message } });
                if (ordered) break;
            }
        }
        Interlocked.Add(ref OpInsert, n);
        Interlocked.Add(ref DocInserted, n);
        var reply = new BsonDocument("n", n);
        if (errors.Count > 0) reply["writeErrors"] = errors;
        reply["ok"] = 1.0;
        return reply;
    }

    /// <summary>One update statement; returns (matched, modified, upserted id).</summary>
    private (long N, long Modified, BsonValue? Upserted) UpdateOne(Coll c, BsonDocument? q, BsonDocument u, bool multi, bool upsert, OpInfo op)
    {
        var scan = Planner.Scan(c, q, null, multi ? 0 : 1);
        op.KeysExamined += scan.KeysExamined;
        op.DocsExamined += scan.DocsExamined;
        op.PlanSummary = scan.Plan.Summary;
        var matched = multi ? scan.Docs : scan.Docs.Take(1).ToList();
        if (matched.Count == 0)
        {
            if (!upsert) return (0, 0, null);
            var fresh = Updater.Apply(Updater.SeedFromFilter(q), u);
            c.Insert(fresh);
            NoteWrite(BsonUtil.Size(fresh));
            Interlocked.Increment(ref DocInserted);
            return (1, 0, fresh["_id"]);
        }
        var positions = new Dictionary<BsonDocument, int>(ReferenceEqualityComparer.Instance);
        if (matched.Count > 1) for (int i = 0; i < c.Docs.Count; i++) positions[c.Docs[i]] = i;
        long modified = 0;
        foreach (var old in matched)
        {
            var next = Updater.Apply(old, u);
            if (next.ToBson().AsSpan().SequenceEqual(old.ToBson())) continue;
            var pos = matched.Count > 1 ? positions[old] : c.Docs.IndexOf(old);
            c.Replace(pos, next);
            if (matched.Count > 1) positions[next] = pos;
            NoteWrite(BsonUtil.Size(next));
            modified++;
        }
        Interlocked.Add(ref DocUpdated, modified);
        return (matched.Count, modified, null);
    }

    private BsonDocument Update(BsonDocument cmd, string db, OpInfo op)
    {
        var c = WritableColl(db, CollName(cmd));
        var ordered = cmd.GetValue("ordered", true).ToBoolean();
        var statements = cmd.GetValue("updates", new BsonArray()).AsBsonArray;
        long n = 0, modified = 0;
        var upserted = new BsonArray();
        var errors = new BsonArray();
        for (int i = 0; i < statements.Count; i++)
        {
            var st = statements[i].AsBsonDocument;
            var stmtOp = new OpInfo { OpId = op.OpId, Conn = op.Conn, Command = st, Op = "update", Ns = c.Ns };
            try
            {
                var r = UpdateOne(c, Doc(st, "q"), st["u"].AsBsonDocument, st.GetValue("multi", false).ToBoolean(), st.GetValue("upsert", false).ToBoolean(), stmtOp);
                n += r.N;
                modified += r.Modified;
                if (r.Upserted is not null) upserted.Add(new BsonDocument { { "index", i }, { "_id", r.Upserted } });
            }
            catch (DuplicateKeyError e)
            {
                errors.Add(new BsonDocument { { "index", i }, { "code", 11000 }, { "keyPattern", e.KeyPattern }, { "keyValue", e.KeyValue }, { "errmsg", e.Message } });
            }
            catch (CommandError e) { errors.Add(new BsonDocument { { "index", i }, { "code", e.Code }, { "errmsg", e.Message } }); }
            Interlocked.Increment(ref OpUpdate);
            FinishStatement("update", st, stmtOp, op, new BsonDocument { { "nMatched", n }, { "nModified", modified } });
            if (errors.Count > 0 && ordered) break;
        }
        var reply = new BsonDocument { { "n", (int)n } };
        if (upserted.Count > 0) reply["upserted"] = upserted;
        reply["nModified"] = (int)modified;
        if (errors.Count > 0) reply["writeErrors"] = errors;
        reply["ok"] = 1.0;
        return reply;
    }

    /// <summary>Write statements are timed and logged one by one, as the server does.</summary>
    private void FinishStatement(string type, BsonDocument st, OpInfo stmtOp, OpInfo op, BsonDocument extra)
    {
        op.KeysExamined += stmtOp.KeysExamined;
        op.DocsExamined += stmtOp.DocsExamined;
        op.PlanSummary = stmtOp.PlanSummary;
        var ms = stmtOp.Clock.ElapsedMilliseconds;
        if (ms >= SlowMs)
        {
            stmtOp.QueryShape = type + "|" + stmtOp.Ns + "|" + Planner.Shape(st.GetValue("q", BsonNull.Value));
            WriteSlow(type, stmtOp.Ns, st, stmtOp, ms, null);
        }
    }

    private BsonDocument Delete(BsonDocument cmd, string db, OpInfo op)
    {
        var c = WritableColl(db, CollName(cmd));
        var statements = cmd.GetValue("deletes", new BsonArray()).AsBsonArray;
        long n = 0;
        for (int i = 0; i < statements.Count; i++)
        {
            var st = statements[i].AsBsonDocument;
            var stmtOp = new OpInfo { OpId = op.OpId, Conn = op.Conn, Command = st, Op = "remove", Ns = c.Ns };
            var limit = st.GetValue("limit", 0).ToInt32();
            var scan = Planner.Scan(c, Doc(st, "q"), null, limit == 1 ? 1 : 0, st.GetValue("hint", BsonNull.Value));
            stmtOp.KeysExamined = scan.KeysExamined;
            stmtOp.DocsExamined = scan.DocsExamined;
            stmtOp.PlanSummary = scan.Plan.Summary;
            var victims = new HashSet<BsonDocument>(limit == 1 ? scan.Docs.Take(1) : scan.Docs, ReferenceEqualityComparer.Instance);
            for (int k = c.Docs.Count - 1; k >= 0 && victims.Count > 0; k--)
                if (victims.Remove(c.Docs[k]))
                {
                    NoteWrite(BsonUtil.Size(c.Docs[k]));
                    c.RemoveAt(k);
                    n++;
                }
            Interlocked.Increment(ref OpDelete);
            FinishStatement("remove", st, stmtOp, op, new BsonDocument());
        }
        Interlocked.Add(ref DocDeleted, n);
        return new BsonDocument { { "n", (int)n }, { "ok", 1.0 } };
    }

    // ---------- collections ----------

    private static readonly HashSet<string> Envelope = new(StringComparer.Ordinal)
    {
        "$db", "lsid", "$clusterTime", "$readPreference", "writeConcern", "readConcern", "apiVersion", "apiStrict",
        "apiDeprecationErrors", "txnNumber", "autocommit", "startTransaction", "comment", "maxTimeMS", "$client",
    };

    private BsonDocument Create(BsonDocument cmd, string db)
    {
        var name = CollName(cmd);
        if (GetColl(db, name) is { } existing)
            throw new CommandError(48, "NamespaceExists", existing.IsView ? $"Namespace already exists: {db}.{name}" : $"Collection {db}.{name} already exists.");
        var options = new BsonDocument(cmd.Skip(1).Where(e => !Envelope.Contains(e.Name)));
        if (options.TryGetValue("viewOn", out var on))
        {
            if (on is not BsonString || on.AsString.Length == 0) throw CommandError.Bad("'viewOn' must be a non-empty string");
            if (!options.Contains("pipeline")) options["pipeline"] = new BsonArray();
            foreach (var st in options["pipeline"].AsBsonArray)
                if (st is not BsonDocument sd || sd.ElementCount != 1 || !KnownStages.Contains(sd.GetElement(0).Name))
                    throw new CommandError(40324, "Location40324", $"Unrecognized pipeline stage name: '{(st as BsonDocument)?.GetElement(0).Name}'");
            options = new BsonDocument { { "viewOn", on }, { "pipeline", options["pipeline"] } };
        }
        if (options.GetValue("capped", false).ToBoolean() && !options.Contains("size"))
            throw new CommandError(72, "InvalidOptions", "the 'size' field is required when 'capped' is true");
        var c = GetColl(db, name, true)!;
        c.Options = options;
        if (options.GetValue("clusteredIndex", BsonNull.Value) is BsonDocument ci)
            c.Indexes[0].Spec["clustered"] = true;
        Log("I", "STORAGE", 20320, "conn", "createCollection", new BsonDocument { { "namespace", c.Ns }, { "uuidDisposition", "generated" }, { "uuid", new BsonDocument("uuid", new BsonBinaryData(c.Uuid, GuidRepresentation.Standard)) }, { "options", options } });
        return Ok();
    }

    private BsonDocument Drop(BsonDocument cmd, string db)
    {
        var name = CollName(cmd);
        var c = GetColl(db, name);
        if (c is null) return Ok();
        DropColl(c);
        return new BsonDocument { { "nIndexesWas", c.IsView ? 0 : c.Indexes.Count }, { "ns", c.Ns }, { "ok", 1.0 } };
    }

    private BsonDocument DropDatabase(string db)
    {
        if (Dbs.TryGetValue(db, out var colls))
            foreach (var c in colls.Values.ToList()) DropColl(c);
        return Ok();
    }

    private BsonDocument Rename(BsonDocument cmd, string db)
    {
        if (db != "admin") throw new CommandError(13, "Unauthorized", "renameCollection may only be run against the admin database.");
        var from = cmd["renameCollection"].AsString;
        var to = cmd.GetValue("to", BsonNull.Value) as BsonString ?? throw CommandError.Bad("'to' must be of type String");
        var (fdb, fname) = SplitNs(from);
        var (tdb, tname) = SplitNs(to.Value);
        var src = GetColl(fdb, fname) ?? throw new CommandError(26, "NamespaceNotFound", $"Source collection {from} does not exist");
        if (src.IsView) throw new CommandError(20, "IllegalOperation", $"cannot rename view: {from}");
        if (from == to.Value) throw new CommandError(20, "IllegalOperation", "Can't rename a collection to itself");
        ValidateNames(tdb, tname);
        if (GetColl(tdb, tname) is { } existing)
        {
            if (!cmd.GetValue("dropTarget", false).ToBoolean()) throw new CommandError(48, "NamespaceExists", "target namespace exists");
            DropColl(existing);
        }
        Dbs[fdb].Remove(fname);
        if (Dbs[fdb].Count == 0) Dbs.Remove(fdb);
        src.Db = tdb;
        src.Name = tname;
        if (!Dbs.TryGetValue(tdb, out var target)) Dbs[tdb] = target = new SortedDictionary<string, Coll>(StringComparer.Ordinal);
        target[tname] = src;
        foreach (var id in Cursors.Where(k => k.Value.Ns == from).Select(k => k.Key).ToList()) Cursors.Remove(id);
        return Ok();
    }

    private static (string Db, string Coll) SplitNs(string ns)
    {
        var dot = ns.IndexOf('.');
        if (dot <= 0 || dot == ns.Length - 1) throw new CommandError(73, "InvalidNamespace", $"Invalid namespace specified '{ns}'");
        return (ns[..dot], ns[(dot + 1)..]);
    }

    private BsonDocument ListDatabases(BsonDocument cmd, string db)
    {
        if (db != "admin") throw new CommandError(13, "Unauthorized", "listDatabases may only be run against the admin database.");
        var nameOnly = cmd.GetValue("nameOnly", false).ToBoolean();
        var filter = Doc(cmd, "filter");
        var list = new BsonArray();
        long total = 0;
        foreach (var (name, colls) in Dbs)
        {
            var size = colls.Values.Where(c => !c.IsView).Sum(c => c.DataSize + IndexTotal(c));
            var entry = new BsonDocument { { "name", name }, { "sizeOnDisk", size }, { "empty", colls.Values.All(c => c.Docs.Count == 0) } };
            if (filter is not null && !Matcher.Matches(entry, filter)) continue;
            total += size;
            list.Add(nameOnly ? new BsonDocument("name", name) : entry);
        }
        var reply = new BsonDocument("databases", list);
        if (!nameOnly)
        {
            reply["totalSize"] = total;
            reply["totalSizeMb"] = total / (1024 * 1024);
        }
        reply["ok"] = 1.0;
        return reply;
    }

    private static string CollType(Coll c) => c.IsView ? "view" : c.Options.Contains("timeseries") ? "timeseries" : "collection";

    private BsonDocument ListCollections(BsonDocument cmd, string db, OpInfo op)
    {
        var filter = Doc(cmd, "filter");
        var nameOnly = cmd.GetValue("nameOnly", false).ToBoolean();
        var docs = new List<BsonDocument>();
        if (Dbs.TryGetValue(db, out var colls))
            foreach (var c in colls.Values)
            {
                var full = new BsonDocument { { "name", c.Name }, { "type", CollType(c) }, { "options", c.Options } };
                var info = new BsonDocument("readOnly", c.IsView);
                if (!c.IsView) info["uuid"] = new BsonBinaryData(c.Uuid, GuidRepresentation.Standard);
                full["info"] = info;
                if (!c.IsView) full["idIndex"] = c.Indexes[0].Spec;
                if (filter is not null && !Matcher.Matches(full, filter)) continue;
                docs.Add(nameOnly ? new BsonDocument { { "name", c.Name }, { "type", CollType(c) } } : full);
            }
        var batch = cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", 101).ToInt64();
        return CursorReply(db + ".$cmd.listCollections", docs, batch, false, cmd, op);
    }

    // ---------- indexes ----------

    private static string DefaultIndexName(BsonDocument key) => string.Join("_", key.Select(k => k.Name + "_" + k.Value.ToString()));

    private BsonDocument CreateIndexes(BsonDocument cmd, string db)
    {
        var name = CollName(cmd);
        var created = GetColl(db, name) is null;
        var c = WritableColl(db, name);
        var before = c.Indexes.Count;
        var specs = cmd.GetValue("indexes", BsonNull.Value) as BsonArray ?? throw CommandError.Failed("BSON field 'createIndexes.indexes' is missing but a required field");
        var note = "";
        foreach (var sv in specs)
        {
            var spec = sv.AsBsonDocument;
            var key = Doc(spec, "key") ?? throw CommandError.Failed("The 'key' field is a required property of an index specification");
            if (key.ElementCount == 0) throw new CommandError(67, "CannotCreateIndex", "Index keys cannot be empty.");
            var ixName = spec.GetValue("name", DefaultIndexName(key)).AsString;
            var full = new BsonDocument { { "v", 2 }, { "key", key }, { "name", ixName } };
            foreach (var e in spec) if (e.Name is not ("key" or "name" or "v" or "ns")) full[e.Name] = e.Value;
            var sameName = c.Indexes.FirstOrDefault(x => x.Name == ixName);
            var sameKey = c.Indexes.FirstOrDefault(x => x.Key.Equals(key) && !Same(x.Spec, full, "name"));
            if (sameName is not null)
            {
                if (Same(sameName.Spec, full))
                {
                    note = "all indexes already exist";
                    continue;
                }
                if (!sameName.Key.Equals(key))
                    throw new CommandError(86, "IndexKeySpecsConflict", $"An existing index has the same name as the requested index. When index names are not specified, they are auto generated and can cause conflicts. Please refer to our documentation. Requested index: {BsonUtil.ShellForm(full)}, existing index: {BsonUtil.ShellForm(sameName.Spec)}");
                throw new CommandError(85, "IndexOptionsConflict", $"An existing index has the same name as the requested index. Requested index: {BsonUtil.ShellForm(full)}, existing index: {BsonUtil.ShellForm(sameName.Spec)}");
            }
            var dupKey = c.Indexes.FirstOrDefault(x => x.Key.Equals(key));
            if (dupKey is not null && sameKey is null)
                throw new CommandError(85, "IndexOptionsConflict", $"Index already exists with a different name: {dupKey.Name}");
            var ix = new IndexInfo { Name = ixName, Key = key, Spec = full };
            c.BuildIndex(ix);
            c.Indexes.Add(ix);
        }
        var reply = new BsonDocument { { "numIndexesBefore", before }, { "numIndexesAfter", c.Indexes.Count } };
        if (created) reply["createdCollectionAutomatically"] = true;
        if (note.Length > 0 && c.Indexes.Count == before) reply["note"] = note;
        reply["ok"] = 1.0;
        return reply;
    }

    private static bool Same(BsonDocument a, BsonDocument b, string? ignore = null)
    {
        var x = new BsonDocument(a.Where(e => e.Name != ignore && e.Name != "v").OrderBy(e => e.Name, StringComparer.Ordinal));
        var y = new BsonDocument(b.Where(e => e.Name != ignore && e.Name != "v").OrderBy(e => e.Name, StringComparer.Ordinal));
        return x.Equals(y);
    }

    private Coll ExistingColl(string db, string name)
    {
        var c = GetColl(db, name) ?? throw new CommandError(26, "NamespaceNotFound", $"ns does not exist: {db}.{name}");
        if (c.IsView) throw ViewError(c);
        return c;
    }

    private BsonDocument ListIndexes(BsonDocument cmd, string db, OpInfo op)
    {
        var c = ExistingColl(db, CollName(cmd));
        var batch = cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument.GetValue("batchSize", 101).ToInt64();
        return CursorReply(c.Ns, c.Indexes.Select(i => i.Spec).ToList(), batch, false, cmd, op);
    }

    private BsonDocument DropIndexes(BsonDocument cmd, string db)
    {
        var c = ExistingColl(db, CollName(cmd));
        var was = c.Indexes.Count;
        var which = cmd.GetValue("index", BsonNull.Value);
        var reply = new BsonDocument("nIndexesWas", was);
        if (which is BsonString { Value: "*" })
        {
            c.Indexes.RemoveRange(1, c.Indexes.Count - 1);
            reply["msg"] = "non-_id indexes dropped for collection";
        }
        else
        {
            var names = which is BsonArray arr ? arr.Select(x => x.AsString).ToList() : null;
            List<IndexInfo> victims;
            if (names is not null)
                victims = names.Select(n => c.Indexes.FirstOrDefault(x => x.Name == n) ?? throw new CommandError(27, "IndexNotFound", $"index not found with name [{n}]")).ToList();
            else if (which is BsonString s)
                victims = [c.Indexes.FirstOrDefault(x => x.Name == s.Value) ?? throw new CommandError(27, "IndexNotFound", $"index not found with name [{s.Value}]")];
            else if (which is BsonDocument kd)
            {
                var found = c.Indexes.Where(x => x.Key.Equals(kd)).ToList();
                if (found.Count == 0) throw new CommandError(27, "IndexNotFound", $"can't find index with key: {BsonUtil.ShellForm(kd)}");
                victims = found;
            }
            else throw CommandError.Failed("BSON field 'dropIndexes.index' is missing but a required field");
            if (victims.Any(v => v.Name == "_id_")) throw new CommandError(72, "InvalidOptions", "cannot drop _id index");
            foreach (var v in victims) c.Indexes.Remove(v);
        }
        reply["ok"] = 1.0;
        return reply;
    }

    // ---------- statistics ----------

    public BsonDocument CollStats(Coll c, long scale)
    {
        if (scale < 1) throw CommandError.Bad("scale has to be >= 1");
        var count = c.Docs.Count;
        var sizes = new BsonDocument();
        long totalIndex = 0;
        foreach (var ix in c.Indexes)
        {
            var s = c.IndexSize(ix);
            totalIndex += s;
            sizes[ix.Name] = s / scale;
        }
        var d = new BsonDocument { { "ns", c.Ns }, { "size", c.DataSize / scale }, { "count", count } };
        if (count > 0) d["avgObjSize"] = c.DataSize / count;
        d["numOrphanDocs"] = 0;
        // These are not storage-engine figures in this stub. storageSize repeats the in-memory
        // data size, while freeStorageSize and numOrphanDocs are always 0. A MongoDB server takes
        // these values from WiredTiger, and its storage size usually differs from the data size.
        d["storageSize"] = c.DataSize / scale;
        d["freeStorageSize"] = 0;
        d["capped"] = c.Capped;
        if (c.Capped)
        {
            d["max"] = c.Options.GetValue("max", 0).ToInt64();
            d["maxSize"] = c.Options.GetValue("size", 0).ToInt64() / scale;
        }
        d["nindexes"] = c.Indexes.Count;
        // indexBuilds is always empty here because CreateIndexes finishes building each index
        // before it replies. The server lists the names of index builds that are still in
        // progress.
        d["indexBuilds"] = new BsonArray();
        d["totalIndexSize"] = totalIndex / scale;
        d["totalSize"] = (c.DataSize + totalIndex) / scale;
        d["indexSizes"] = sizes;
        d["scaleFactor"] = scale;
        d["ok"] = 1.0;
        return d;
    }

    private BsonDocument CollStatsCmd(BsonDocument cmd, string db)
    {
        var name = CollName(cmd);
        var c = GetColl(db, name);
        if (c is { IsView: true }) throw ViewError(c);
        var d = CollStats(c ?? new Coll(db, name), Num(cmd, "scale", 1));
        return c is null ? EmptyStats(d) : d;
    }

    private static BsonDocument EmptyStats(BsonDocument d)
    {
        d["nindexes"] = 0;
        d["totalIndexSize"] = 0L;
        d["totalSize"] = 0L;
        d["indexSizes"] = new BsonDocument();
        return d;
    }

    private BsonDocument DbStats(BsonDocument cmd, string db)
    {
        var scale = Num(cmd, "scale", 1);
        if (scale < 1) throw CommandError.Bad("scale has to be >= 1");
        var colls = Dbs.TryGetValue(db, out var cs) ? cs.Values.ToList() : new List<Coll>();
        var real = colls.Where(c => !c.IsView).ToList();
        long objects = real.Sum(c => (long)c.Docs.Count), data = real.Sum(c => c.DataSize), index = real.Sum(IndexTotal);
        var d = new BsonDocument
        {
            { "db", db }, { "collections", (long)real.Count }, { "views", (long)colls.Count(c => c.IsView) }, { "objects", objects },
            { "avgObjSize", objects == 0 ? 0.0 : (double)data / objects }, { "dataSize", (double)(data / scale) },
            { "storageSize", (double)(data / scale) }, { "indexes", (long)real.Sum(c => c.Indexes.Count) },
            { "indexSize", (double)(index / scale) }, { "totalSize", (double)((data + index) / scale) }, { "scaleFactor", scale },
        };
        try
        {
            // The filesystem figures here come from the drive that holds the process's current
            // directory. A MongoDB server reports the filesystem of its data directory. When
            // DriveInfo raises an IOException, fsUsedSize and fsTotalSize are left out of the
            // reply.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.CurrentDirectory) ?? "/");
            d["fsUsedSize"] = (double)((drive.TotalSize - drive.AvailableFreeSpace) / scale);
            d["fsTotalSize"] = (double)(drive.TotalSize / scale);
        }
        catch (IOException) { }
        d["ok"] = 1.0;
        return d;
    }

    // ---------- explain ----------

    private BsonDocument Explain(BsonDocument cmd, string db, OpInfo op)
    {
        var inner = cmd["explain"] as BsonDocument ?? throw CommandError.Bad("explain command requires a nested object");
        var verbosity = cmd.GetValue("verbosity", "allPlansExecution").AsString;
        var run = verbosity is "executionStats" or "allPlansExecution";
        var name = inner.GetElement(0).Name;
        var innerCmd = new BsonDocument(inner);
        innerCmd["$db"] = db;
        if (name == "aggregate") return ExplainAggregate(innerCmd, db, op, run);
        var collName = CollName(inner);
        var (c, prefix) = Resolve(db, collName);
        if (prefix.Count > 0)
        {
            var stages = name == "find" ? FindStages(Doc(inner, "filter"), Doc(inner, "sort"), Num(inner, "skip"), Num(inner, "limit"), Doc(inner, "projection"))
                       : FindStages(Doc(inner, "query"), null, 0, 0, null);
            var agg = new BsonDocument { { "aggregate", collName }, { "pipeline", stages }, { "$db", db } };
            return ExplainAggregate(agg, db, op, run);
        }
        BsonDocument? filter;
        BsonDocument? sort = null;
        long limit = 0, skip = 0;
        string wrap;
        switch (name)
        {
            case "find":
                filter = Doc(inner, "filter");
                sort = Doc(inner, "sort");
                limit = Math.Abs(Num(inner, "limit"));
                skip = Num(inner, "skip");
                wrap = "";
                break;
            case "count":
                filter = Doc(inner, "query");
                wrap = "COUNT";
                break;
            case "update":
                {
                    var st = inner["updates"].AsBsonArray[0].AsBsonDocument;
                    filter = Doc(st, "q");
                    wrap = "UPDATE";
                    limit = st.GetValue("multi", false).ToBoolean() ? 0 : 1;
                    break;
                }
            case "delete":
                {
                    var st = inner["deletes"].AsBsonArray[0].AsBsonDocument;
                    filter = Doc(st, "q");
                    wrap = "DELETE";
                    limit = st.GetValue("limit", 0).ToInt32() == 1 ? 1 : 0;
                    break;
                }
            default: throw new CommandError(59, "CommandNotFound", $"Explain failed due to unknown command: {name}");
        }
        var ns = db + "." + collName;
        BsonDocument winning;
        Plan? plan = null;
        ScanResult? scan = null;
        var timer = System.Diagnostics.Stopwatch.StartNew();
        if (c is null) winning = new BsonDocument("stage", "EOF");
        else
        {
            plan = Planner.Choose(c, filter, sort, inner.GetValue("hint", BsonNull.Value));
            winning = Planner.WinningPlan(plan, filter, sort, wrap is "UPDATE" or "DELETE" ? 0 : limit, skip);
            if (run) scan = Planner.Scan(c, filter, sort, limit > 0 ? skip + limit : 0, inner.GetValue("hint", BsonNull.Value), countUse: false);
        }
        if (wrap.Length > 0) winning = new BsonDocument { { "stage", wrap }, { "inputStage", winning } };
        // In this stub rejectedPlans is always an empty array, and only the chosen plan is shown.
        // The server's explain lists each candidate plan it rejected. The allPlansExecution array
        // added below likewise stays empty here.
        var planner = new BsonDocument
        {
            { "namespace", ns }, { "indexFilterSet", false }, { "parsedQuery", filter ?? new BsonDocument() },
            { "queryHash", Planner.Hash(name + "|" + ns + "|" + Planner.Shape(filter) + "|" + Planner.Shape(sort)) },
            { "planCacheKey", Planner.Hash(name + "|" + ns + "|" + Planner.Shape(filter) + "|" + Planner.Shape(sort) + "|" + plan?.Summary) },
            { "maxIndexedOrSolutionsReached", false }, { "maxIndexedAndSolutionsReached", false }, { "maxScansToExplodeReached", false },
            { "winningPlan", winning }, { "rejectedPlans", new BsonArray() },
        };
        var reply = new BsonDocument { { "explainVersion", "1" }, { "queryPlanner", planner } };
        if (run)
        {
            var returned = scan is null ? 0 : Math.Max(0, Math.Min(scan.Docs.Count - skip, limit > 0 ? limit : long.MaxValue));
            if (name == "count") returned = 0;
            var stages = winning.DeepClone().AsBsonDocument;
            Annotate(stages, returned, scan?.KeysExamined ?? 0, scan?.DocsExamined ?? 0, timer.ElapsedMilliseconds);
            reply["executionStats"] = new BsonDocument
            {
                { "executionSuccess", true }, { "nReturned", returned }, { "executionTimeMillis", timer.ElapsedMilliseconds },
                { "totalKeysExamined", scan?.KeysExamined ?? 0 }, { "totalDocsExamined", scan?.DocsExamined ?? 0 },
                { "executionStages", stages },
            };
            if (verbosity == "allPlansExecution") reply["executionStats"]["allPlansExecution"] = new BsonArray();
        }
        reply["command"] = inner;
        reply["serverInfo"] = ServerInfo();
        // This stub reports only two server parameters, each fixed at 104857600. The server
        // reports its current settings for a longer list of query parameters.
        reply["serverParameters"] = new BsonDocument { { "internalQueryFacetBufferSizeBytes", 104857600 }, { "internalQueryMaxBlockingSortMemoryUsageBytes", 104857600 } };
        reply["ok"] = 1.0;
        return reply;
    }

    private static void Annotate(BsonDocument stage, long returned, long keys, long docs, long ms)
    {
        var name = stage["stage"].AsString;
        // The stage counters here are derived rather than measured. works is docs examined plus
        // one, isEOF is always 1, and every stage shows the whole command's elapsed time. The
        // server counts work units and time separately for each stage.
        var d = new BsonDocument { { "nReturned", returned }, { "executionTimeMillisEstimate", ms }, { "works", docs + 1 }, { "advanced", returned }, { "isEOF", 1 } };
        if (name == "COLLSCAN") d["docsExamined"] = docs;
        if (name == "FETCH") d["docsExamined"] = docs;
        if (name == "IXSCAN")
        {
            d["keysExamined"] = keys;
            d["nReturned"] = keys;
            d["advanced"] = keys;
        }
        var at = 1;
        foreach (var e in d) stage.InsertAt(at++, e);
        if (stage.GetValue("inputStage", BsonNull.Value) is BsonDocument input)
            Annotate(input, name is "FETCH" or "SORT" or "COUNT" ? (name == "FETCH" ? (input["stage"] == "IXSCAN" ? keys : docs) : docs) : returned, keys, docs, ms);
    }

    private BsonDocument ExplainAggregate(BsonDocument cmd, string db, OpInfo op, bool run)
    {
        var pipeline = cmd["pipeline"].AsBsonArray;
        var target = cmd["aggregate"];
        var (c, prefix) = target is BsonString ts ? Resolve(db, ts.Value) : (null, new BsonArray());
        var full = new BsonArray(prefix.Concat(pipeline));
        var ns = target is BsonString t2 ? db + "." + t2.Value : db + ".$cmd.aggregate";
        var probe = new OpInfo { OpId = op.OpId, Conn = op.Conn, Command = cmd, Op = "command", Ns = ns };
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var output = RunPipeline(db, c, full, probe);
        var list = full.Select(s => s.AsBsonDocument).ToList();
        BsonDocument? filter = list.Count > 0 && list[0].GetElement(0).Name == "$match" ? list[0]["$match"].AsBsonDocument : null;
        var rest = list.Skip(filter is null ? 0 : 1).ToList();
        BsonDocument? sort = rest.Count > 0 && rest[0].GetElement(0).Name == "$sort" ? rest[0]["$sort"].AsBsonDocument : null;
        BsonDocument winning;
        if (c is null) winning = new BsonDocument("stage", "EOF");
        else
        {
            var plan = Planner.Choose(c, filter, sort);
            winning = Planner.WinningPlan(plan, filter, sort, 0, 0);
        }
        var planner = new BsonDocument
        {
            { "namespace", ns }, { "indexFilterSet", false }, { "parsedQuery", filter ?? new BsonDocument() },
            { "queryHash", Planner.Hash("agg|" + ns + "|" + Planner.Shape(filter) + "|" + Planner.Shape(sort)) },
            { "planCacheKey", Planner.Hash("agg|" + ns + "|" + Planner.Shape(filter) + "|" + Planner.Shape(sort) + "|" + probe.PlanSummary) },
            { "winningPlan", winning }, { "rejectedPlans", new BsonArray() },
        };
        BsonDocument? stats = null;
        if (run)
        {
            var stages = winning.DeepClone().AsBsonDocument;
            var fromScan = c is null ? 0 : rest.All(s => s.GetElement(0).Name is "$sort" or "$project" or "$limit" or "$skip") ? output.Count
                         : Planner.Scan(c, filter, null, 0, countUse: false).Docs.Count;
            Annotate(stages, fromScan, probe.KeysExamined, probe.DocsExamined, timer.ElapsedMilliseconds);
            stats = new BsonDocument
            {
                { "executionSuccess", true }, { "nReturned", (long)fromScan }, { "executionTimeMillis", timer.ElapsedMilliseconds },
                { "totalKeysExamined", probe.KeysExamined }, { "totalDocsExamined", probe.DocsExamined }, { "executionStages", stages },
            };
        }
        var reply = new BsonDocument("explainVersion", "1");
        var pushedDown = rest.All(s => s.GetElement(0).Name is "$sort" or "$project" or "$limit" or "$skip");
        if (pushedDown)
        {
            reply["queryPlanner"] = planner;
            if (stats is not null) reply["executionStats"] = stats;
        }
        else
        {
            var cursorStage = new BsonDocument("queryPlanner", planner);
            if (stats is not null) cursorStage["executionStats"] = stats;
            var stages = new BsonArray { new BsonDocument("$cursor", cursorStage) };
            foreach (var s in rest)
            {
                var st = new BsonDocument(s);
                if (run) st["nReturned"] = (long)output.Count;
                stages.Add(st);
            }
            reply["stages"] = stages;
        }
        reply["command"] = cmd;
        reply["serverInfo"] = ServerInfo();
        reply["ok"] = 1.0;
        return reply;
    }

    /// <summary>
    /// In this stub the version is always 7.0.0 and gitVersion is a fixed text. A MongoDB server
    /// instead reports the version and git hash of its own build.
    /// </summary>
    private BsonDocument ServerInfo() => new() { { "host", Host }, { "port", Port }, { "version", "7.0.0" }, { "gitVersion", "stand-in" } };
}
