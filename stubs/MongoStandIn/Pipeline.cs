// A stand-in for a MongoDB server that cannot be installed here, for the program's runs and tests;
// keeps everything in memory. This file: aggregation pipelines and their stages.
using MongoDB.Bson;

namespace MongoStandIn;

internal sealed partial class Engine
{
    /// <summary>
    /// Only these stages are accepted, so stages that a MongoDB server supports, such as $unwind or
    /// $lookup, fail here with error 40324.
    /// </summary>
    private static readonly HashSet<string> KnownStages = new(StringComparer.Ordinal)
    {
        "$match", "$sort", "$limit", "$skip", "$project", "$group", "$facet", "$collStats", "$indexStats", "$currentOp", "$out",
    };

    /// <summary>Resolves views: the collection that really holds the data and the pipeline in front.</summary>
    public (Coll? Source, BsonArray Prefix) Resolve(string db, string name)
    {
        var prefix = new BsonArray();
        var c = GetColl(db, name);
        var guard = 0;
        while (c is { IsView: true } && guard++ < 20)
        {
            prefix = new BsonArray(c.Pipeline.Concat(prefix));
            c = GetColl(db, c.ViewOn!) ?? new Coll(db, c.ViewOn!);
        }
        return (c, prefix);
    }

    /// <summary>Runs a pipeline on a collection (or on nothing, for the database-level stages).</summary>
    public List<BsonDocument> RunPipeline(string db, Coll? source, BsonArray stages, OpInfo op, BsonValue? hint = null)
    {
        var list = stages.Select(s => s as BsonDocument ?? throw new CommandError(14, "TypeMismatch", "Each element of the 'pipeline' array must be an object")).ToList();
        foreach (var s in list)
        {
            if (s.ElementCount != 1) throw new CommandError(40323, "Location40323", "A pipeline stage specification object must contain exactly one field.");
            var name = s.GetElement(0).Name;
            if (!KnownStages.Contains(name)) throw new CommandError(40324, "Location40324", $"Unrecognized pipeline stage name: '{name}'");
        }
        List<BsonDocument> docs;
        int start = 0;
        var firstName = list.Count > 0 ? list[0].GetElement(0).Name : "";
        if (firstName is "$collStats" or "$indexStats" or "$currentOp")
        {
            docs = SourceStage(db, source, list[0], op);
            start = 1;
        }
        else if (source is null) docs = new List<BsonDocument>();
        else
        {
            BsonDocument? filter = null, sort = null;
            if (firstName == "$match")
            {
                filter = list[0]["$match"].AsBsonDocument;
                start = 1;
            }
            if (list.Count > start && list[start].GetElement(0).Name == "$sort") sort = list[start]["$sort"].AsBsonDocument;
            long needed = 0;
            if (sort is not null && list.Count > start + 1 && list[start + 1].GetElement(0).Name == "$limit") needed = list[start + 1]["$limit"].ToInt64();
            else if (sort is null && list.Count > start && list[start].GetElement(0).Name == "$limit") needed = list[start]["$limit"].ToInt64();
            var scan = Planner.Scan(source, filter, sort, needed, hint);
            if (sort is not null) start++;
            op.KeysExamined += scan.KeysExamined;
            op.DocsExamined += scan.DocsExamined;
            op.PlanSummary ??= scan.Plan.Summary;
            op.QueryShape ??= "agg|" + source.Ns + "|" + Planner.Shape(filter) + "|" + Planner.Shape(sort);
            if (scan.Plan.SortInMemory) op.HasSortStage = true;
            docs = scan.Docs;
        }
        for (int i = start; i < list.Count; i++) docs = Stage(db, list[i], docs, op);
        return docs;
    }

    private List<BsonDocument> SourceStage(string db, Coll? source, BsonDocument stage, OpInfo op)
    {
        var e = stage.GetElement(0);
        switch (e.Name)
        {
            case "$currentOp":
                {
                    if (db != "admin") throw new CommandError(73, "InvalidNamespace", "$currentOp must be run against the 'admin' database with {aggregate: 1}");
                    var opts = e.Value.AsBsonDocument;
                    var result = InProgress();
                    if (opts.GetValue("idleConnections", false).ToBoolean())
                        foreach (var c in Conns.Values.Where(c => !Ops.Values.Any(o => o.Conn == c)).OrderBy(c => c.Id))
                            result.Add(new BsonDocument
                            {
                                { "type", "op" }, { "host", Host + ":" + Port }, { "desc", "conn" + c.Id }, { "connectionId", c.Id },
                                { "client", c.Remote }, { "active", false }, { "currentOpTime", DateTime.UtcNow.ToString("o") },
                            });
                    return result;
                }
            case "$collStats":
                {
                    if (source is null || !Dbs.TryGetValue(db, out var colls) || !colls.ContainsValue(source))
                        throw new CommandError(26, "NamespaceNotFound", $"Unable to retrieve storageStats in $collStats stage :: caused by :: Collection [{source?.Ns ?? db}] not found.");
                    var opts = e.Value.AsBsonDocument;
                    var d = new BsonDocument { { "ns", source.Ns }, { "host", Host + ":" + Port }, { "localTime", new BsonDateTime(DateTime.UtcNow) } };
                    if (opts.TryGetValue("latencyStats", out _))
                    {
                        var row = Top.GetValueOrDefault(source.Ns) ?? new long[8];
                        BsonDocument L(long t, long n) => new() { { "latency", t }, { "ops", n } };
                        // Every ops count is passed as 0 here, while a MongoDB server reports the
                        // real number of operations alongside the latency. The latencies come from
                        // the Top totals, which are in microseconds.
                        d["latencyStats"] = new BsonDocument { { "reads", L(row[2] + row[3], 0) }, { "writes", L(row[4] + row[5] + row[6], 0) }, { "commands", L(row[7], 0) }, { "transactions", L(0, 0) } };
                    }
                    if (opts.GetValue("storageStats", BsonNull.Value) is BsonDocument ss)
                    {
                        var st = CollStats(source, ss.GetValue("scale", 1).ToInt64());
                        st.Remove("ok");
                        st.Remove("ns");
                        d["storageStats"] = st;
                    }
                    if (opts.Contains("count")) d["count"] = new BsonDocument("count", (long)source.Docs.Count);
                    // collectionScans is always 0 in this stub, while a MongoDB server counts the
                    // collection scans it actually ran.
                    if (opts.Contains("queryExecStats")) d["queryExecStats"] = new BsonDocument("collectionScans", new BsonDocument { { "total", 0L }, { "nonTailable", 0L } });
                    return [d];
                }
            case "$indexStats":
                {
                    if (source is null) return [];
                    return source.Indexes.Select(ix =>
                    {
                        var d = new BsonDocument { { "name", ix.Name }, { "key", ix.Key }, { "host", Host + ":" + Port } };
                        d["accesses"] = new BsonDocument { { "ops", Interlocked.Read(ref ix.Ops) }, { "since", new BsonDateTime(ix.Since) } };
                        d["spec"] = ix.Spec;
                        return d;
                    }).ToList();
                }
        }
        throw new InvalidOperationException(e.Name);
    }

    private List<BsonDocument> Stage(string db, BsonDocument stage, List<BsonDocument> docs, OpInfo op)
    {
        var e = stage.GetElement(0);
        var arg = e.Value;
        switch (e.Name)
        {
            case "$match": return docs.Where(d => Matcher.Matches(d, arg.AsBsonDocument)).ToList();
            case "$sort":
                op.HasSortStage = true;
                return Sorter.Sort(docs, arg.AsBsonDocument);
            case "$limit": return docs.Take((int)Math.Min(int.MaxValue, arg.ToInt64())).ToList();
            case "$skip": return docs.Skip((int)Math.Min(int.MaxValue, arg.ToInt64())).ToList();
            case "$project": return docs.Select(d => Projector.Project(d, arg.AsBsonDocument)).ToList();
            case "$group": return Group(docs, arg.AsBsonDocument);
            case "$facet":
                {
                    var result = new BsonDocument();
                    foreach (var f in arg.AsBsonDocument)
                    {
                        var sub = docs;
                        var subStages = f.Value.AsBsonArray;
                        for (int i = 0; i < subStages.Count; i++)
                        {
                            var sn = subStages[i].AsBsonDocument.GetElement(0).Name;
                            if (sn is "$facet" or "$out" or "$collStats" or "$indexStats" or "$currentOp")
                                throw new CommandError(40600, "Location40600", $"{sn} is not allowed to be used within a $facet stage");
                            if (!KnownStages.Contains(sn)) throw new CommandError(40324, "Location40324", $"Unrecognized pipeline stage name: '{sn}'");
                            sub = Stage(db, subStages[i].AsBsonDocument, sub, op);
                        }
                        result[f.Name] = new BsonArray(sub);
                    }
                    return [result];
                }
            case "$out":
                {
                    string tdb = db, tcoll;
                    if (arg is BsonDocument idoc)
                    {
                        tdb = idoc.GetValue("db", db).AsString;
                        tcoll = idoc["coll"].AsString;
                    }
                    else tcoll = arg.AsString;
                    var target = GetColl(tdb, tcoll, true)!;
                    if (target.IsView) throw new CommandError(166, "CommandNotSupportedOnView", $"Namespace {target.Ns} is a view, not a collection");
                    var fresh = new Coll(tdb, tcoll) { Options = target.Options };
                    foreach (var ix in target.Indexes.Skip(1)) fresh.Indexes.Add(new IndexInfo { Name = ix.Name, Key = ix.Key, Spec = ix.Spec });
                    foreach (var d in docs) fresh.Insert(d.DeepClone().AsBsonDocument);
                    Dbs[tdb][tcoll] = fresh;
                    // A MongoDB server requires $out to be the last stage. This stub accepts later
                    // stages and passes them an empty list.
                    return [];
                }
            default:
                throw new CommandError(40602, "Location40602", $"{e.Name} is only valid as the first stage in a pipeline");
        }
    }

    private static List<BsonDocument> Group(List<BsonDocument> docs, BsonDocument spec)
    {
        if (!spec.TryGetValue("_id", out var idExpr))
            throw new CommandError(15955, "Location15955", "a group specification must include an _id");
        var accs = spec.Where(e => e.Name != "_id").Select(e =>
        {
            if (e.Value is not BsonDocument ad || ad.ElementCount != 1)
                throw new CommandError(40234, "Location40234", $"The field '{e.Name}' must be an accumulator object");
            return (e.Name, Op: ad.GetElement(0).Name, Arg: ad.GetElement(0).Value);
        }).ToList();
        var groups = new Dictionary<string, (BsonValue Id, List<BsonValue?>[] Values)>();
        var order = new List<string>();
        foreach (var d in docs)
        {
            var id = Expr.Eval(idExpr, d) ?? BsonNull.Value;
            var key = BsonUtil.KeyString(id);
            if (!groups.TryGetValue(key, out var g))
            {
                g = (id, accs.Select(_ => new List<BsonValue?>()).ToArray());
                groups[key] = g;
                order.Add(key);
            }
            for (int i = 0; i < accs.Count; i++)
                g.Values[i].Add(Expr.Eval(accs[i].Arg, d));
        }
        var result = new List<BsonDocument>();
        foreach (var key in order)
        {
            var (id, values) = groups[key];
            var d = new BsonDocument("_id", id);
            for (int i = 0; i < accs.Count; i++)
            {
                var vs = values[i];
                var present = vs.Where(v => v is not null && !v.IsBsonNull).ToList();
                var nums = vs.Where(v => v is { IsNumeric: true }).ToList();
                d[accs[i].Name] = accs[i].Op switch
                {
                    "$sum" => Expr.Sum(nums),
                    "$min" => present.Count == 0 ? BsonNull.Value : present.Min(BsonUtil.Comparer)!,
                    "$max" => present.Count == 0 ? BsonNull.Value : present.Max(BsonUtil.Comparer)!,
                    "$first" => vs.Count == 0 ? BsonNull.Value : vs[0] ?? BsonNull.Value,
                    var other => throw new CommandError(15952, "Location15952", $"unknown group operator '{other}'"),
                };
            }
            result.Add(d);
        }
        return result;
    }
}
