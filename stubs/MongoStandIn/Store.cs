// A stand-in for a MongoDB server that cannot be installed here, for the program's runs and tests;
// keeps everything in memory. This file: databases, collections, indexes, writes, plans, sorting,
// projection, replacements and $set.
using System.Globalization;
using MongoDB.Bson;

namespace MongoStandIn;

internal sealed class IndexInfo
{
    public required string Name { get; init; }
    public required BsonDocument Key { get; init; }
    /// <summary>The spec as listIndexes shows it: v, key, name, then the options as given.</summary>
    public required BsonDocument Spec { get; init; }
    public long Ops;
    public DateTime Since = DateTime.UtcNow;
    public bool Unique => Name == "_id_" || Spec.GetValue("unique", false).ToBoolean();
    public bool Sparse => Spec.GetValue("sparse", false).ToBoolean();
    public bool Hidden => Spec.GetValue("hidden", false).ToBoolean();
    public BsonDocument? Partial => Spec.GetValue("partialFilterExpression", BsonNull.Value) as BsonDocument;
    public string LeadField => Key.GetElement(0).Name;
    /// <summary>
    /// Only unique indexes hold entries, in this map keyed by the key string. Non-unique indexes
    /// keep no data, so an index scan in Planner.Scan filters and sorts all of Docs each time. A
    /// real server instead reads an ordered index structure.
    /// </summary>
    public Dictionary<string, BsonDocument> UniqueMap { get; } = new();

    public BsonDocument KeyOf(BsonDocument doc)
    {
        var k = new BsonDocument();
        foreach (var f in Key) k[f.Name] = BsonUtil.Get(doc, f.Name) ?? BsonNull.Value;
        return k;
    }

    /// <summary>Whether the document has an entry in this index (sparse and partial indexes skip some).</summary>
    public bool Covers(BsonDocument doc)
    {
        if (Sparse && Key.Names.All(n => BsonUtil.Get(doc, n) is null)) return false;
        return Partial is null || Matcher.Matches(doc, Partial);
    }

    public string KeyShell => BsonUtil.ShellForm(Key);
}

internal sealed class Coll
{
    public Coll(string db, string name)
    {
        Db = db;
        Name = name;
        Indexes.Add(new IndexInfo
        {
            Name = "_id_", Key = new BsonDocument("_id", 1),
            Spec = new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } },
        });
    }

    public string Db { get; set; }
    public string Name { get; set; }
    public string Ns => Db + "." + Name;
    public List<BsonDocument> Docs { get; } = new();
    public List<IndexInfo> Indexes { get; } = new();
    public BsonDocument Options { get; set; } = new();
    public string? ViewOn => Options.GetValue("viewOn", BsonNull.Value) is BsonString s ? s.Value : null;
    public BsonArray Pipeline => Options.GetValue("pipeline", new BsonArray()).AsBsonArray;
    public bool IsView => ViewOn is not null;
    public Guid Uuid { get; } = Guid.NewGuid();
    public bool Capped => Options.GetValue("capped", false).ToBoolean();
    public long DataSize;

    public void Insert(BsonDocument doc)
    {
        if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
        else if (doc.IndexOfName("_id") != 0)
        {
            var id = doc["_id"];
            doc.Remove("_id");
            doc.InsertAt(0, new BsonElement("_id", id));
        }
        if (doc["_id"] is BsonArray) throw CommandError.Bad("can't use an array for _id");
        AddKeys(doc);
        Docs.Add(doc);
        DataSize += BsonUtil.Size(doc);
        if (Capped && Options.TryGetValue("max", out var max) && max.ToInt64() > 0)
            while (Docs.Count > max.ToInt64()) RemoveAt(0);
        if (Capped && Options.TryGetValue("size", out var size) && size.ToInt64() > 0)
            while (Docs.Count > 1 && DataSize > size.ToInt64()) RemoveAt(0);
    }

    public void Replace(int i, BsonDocument next)
    {
        var old = Docs[i];
        RemoveKeys(old);
        try { AddKeys(next); }
        catch
        {
            AddKeys(old);
            throw;
        }
        Docs[i] = next;
        DataSize += BsonUtil.Size(next) - BsonUtil.Size(old);
    }

    public void RemoveAt(int i)
    {
        RemoveKeys(Docs[i]);
        DataSize -= BsonUtil.Size(Docs[i]);
        Docs.RemoveAt(i);
    }

    private void AddKeys(BsonDocument doc)
    {
        var added = new List<(IndexInfo, string)>();
        foreach (var ix in Indexes.Where(x => x.Unique))
        {
            if (!ix.Covers(doc)) continue;
            var key = ix.KeyOf(doc);
            var ks = BsonUtil.KeyString(key);
            if (ix.UniqueMap.ContainsKey(ks))
            {
                foreach (var (ai, aks) in added) ai.UniqueMap.Remove(aks);
                throw DuplicateKey(ix, key);
            }
            ix.UniqueMap[ks] = doc;
            added.Add((ix, ks));
        }
    }

    private void RemoveKeys(BsonDocument doc)
    {
        foreach (var ix in Indexes.Where(x => x.Unique))
        {
            var ks = BsonUtil.KeyString(ix.KeyOf(doc));
            if (ix.UniqueMap.TryGetValue(ks, out var held) && ReferenceEquals(held, doc)) ix.UniqueMap.Remove(ks);
        }
    }

    public DuplicateKeyError DuplicateKey(IndexInfo ix, BsonDocument key) =>
        new($"E11000 duplicate key error collection: {Ns} index: {ix.Name} dup key: {BsonUtil.ShellForm(key)}", ix.Key, key);

    /// <summary>Builds the unique map of a new index; throws when the held data already breaks it.</summary>
    public void BuildIndex(IndexInfo ix)
    {
        if (!ix.Unique) return;
        foreach (var d in Docs)
        {
            if (!ix.Covers(d)) continue;
            var key = ix.KeyOf(d);
            if (!ix.UniqueMap.TryAdd(BsonUtil.KeyString(key), d))
            {
                ix.UniqueMap.Clear();
                throw DuplicateKey(ix, key);
            }
        }
    }

    /// <summary>
    /// This is an estimate: the BSON length of each covered key plus 16 bytes. It is not the
    /// storage size a real server reports for the index.
    /// </summary>
    public long IndexSize(IndexInfo ix) =>
        Docs.Where(ix.Covers).Sum(d => (long)ix.KeyOf(d).ToBson().Length + 16);
}

internal sealed class DuplicateKeyError(string message, BsonDocument keyPattern, BsonDocument keyValue) : Exception(message)
{
    public BsonDocument KeyPattern { get; } = keyPattern;
    public BsonDocument KeyValue { get; } = keyValue;
    public CommandError AsCommandError() => new(11000, "DuplicateKey", Message);
}

/// <summary>The plan chosen for a filter and sort.</summary>
internal sealed class Plan
{
    public IndexInfo? Index;
    public BsonValue? LeadCond;
    public bool ProvidesSort;
    public int Direction = 1;
    public bool SortInMemory;
    public string Summary => Index is null ? "COLLSCAN" : "IXSCAN " + Index.KeyShell;
}

internal sealed class ScanResult
{
    public List<BsonDocument> Docs = new();
    public long KeysExamined, DocsExamined;
    public Plan Plan = new();
}

internal static class Planner
{
    private static bool Indexable(BsonValue cond)
    {
        if (!Matcher.IsOperatorDoc(cond)) return true;
        return cond.AsBsonDocument.Names.All(n => n is "$eq" or "$gt" or "$gte" or "$lt" or "$lte" or "$in" or "$regex" or "$options" or "$all" or "$elemMatch" or "$type")
               || cond.AsBsonDocument.Names.Contains("$exists") && cond["$exists"].ToBoolean();
    }

    private static bool IsEquality(BsonValue cond) => !Matcher.IsOperatorDoc(cond) || cond.AsBsonDocument.Names.All(n => n is "$eq" or "$in");

    public static Plan Choose(Coll c, BsonDocument? filter, BsonDocument? sort, BsonValue? hint = null)
    {
        var plan = new Plan();
        if (hint is BsonNull || hint is BsonString { Value: "" } || hint is BsonDocument { ElementCount: 0 }) hint = null;
        var fields = Matcher.TopFields(filter).ToList();
        var usable = c.Indexes.Where(ix => !ix.Hidden).ToList();
        if (hint is BsonString hs)
            usable = c.Indexes.Where(ix => ix.Name == hs.Value).ToList();
        else if (hint is BsonDocument hd)
            usable = hd.Contains("$natural") ? [] : c.Indexes.Where(ix => ix.Key.Equals(hd)).ToList();
        if (hint is not null && usable.Count == 0 && !(hint is BsonDocument h2 && h2.Contains("$natural")))
            throw new CommandError(2, "BadValue", "error processing query: planner returned error :: caused by :: hint provided does not correspond to an existing index");

        IndexInfo? best = null;
        int bestScore = 0;
        BsonValue? bestCond = null;
        foreach (var ix in usable)
        {
            var cond = fields.FirstOrDefault(f => f.Field == ix.LeadField && Indexable(f.Cond)).Cond;
            if (cond is null) continue;
            // A partial index is used when the filter merely names one of the partial expression's
            // fields. A real server requires the filter to imply the whole expression.
            if (ix.Partial is not null && !fields.Any(f => ix.Partial.Names.Contains(f.Field))) continue;
            var score = (IsEquality(cond) ? 100 : 50) + (ix.Name == "_id_" ? 10 : 0)
                        + ix.Key.Names.Count(n => fields.Any(f => f.Field == n)) * 2;
            if (score > bestScore)
            {
                best = ix;
                bestScore = score;
                bestCond = cond;
            }
        }
        var firstSort = sort is { ElementCount: > 0 } ? sort.GetElement(0) : (BsonElement?)null;
        if (best is null && firstSort is { } fs)
        {
            best = usable.FirstOrDefault(ix => ix.LeadField == fs.Name && ix.Partial is null && !ix.Sparse);
        }
        if (best is null && hint is not null && usable.Count > 0) best = usable[0];
        plan.Index = best;
        plan.LeadCond = bestCond;
        if (sort is { ElementCount: > 0 })
        {
            if (best is not null && sort.ElementCount <= best.Key.ElementCount)
            {
                var same = true;
                var flipped = true;
                for (int i = 0; i < sort.ElementCount; i++)
                {
                    var s = sort.GetElement(i);
                    var k = best.Key.GetElement(i);
                    if (s.Name != k.Name || !s.Value.IsNumeric || !k.Value.IsNumeric)
                    {
                        same = flipped = false;
                        break;
                    }
                    if (Math.Sign(s.Value.ToDouble()) != Math.Sign(k.Value.ToDouble())) same = false;
                    else flipped = false;
                }
                if (same || flipped)
                {
                    plan.ProvidesSort = true;
                    plan.Direction = same ? 1 : -1;
                }
            }
            plan.SortInMemory = !plan.ProvidesSort;
        }
        return plan;
    }

    /// <summary>Runs the plan: what it examines is counted as the real server counts it.</summary>
    public static ScanResult Scan(Coll c, BsonDocument? filter, BsonDocument? sort, long needed, BsonValue? hint = null, bool countUse = true)
    {
        var r = new ScanResult { Plan = Choose(c, filter, sort, hint) };
        var plan = r.Plan;
        if (plan.Index is null)
        {
            foreach (var d in c.Docs)
            {
                r.DocsExamined++;
                if (Matcher.Matches(d, filter)) r.Docs.Add(d);
                if (sort is not { ElementCount: > 0 } && needed > 0 && r.Docs.Count >= needed) break;
            }
        }
        else
        {
            if (countUse) Interlocked.Increment(ref plan.Index.Ops);
            IEnumerable<BsonDocument> entries = c.Docs.Where(plan.Index.Covers);
            if (plan.LeadCond is not null) entries = entries.Where(d => Matcher.MatchField(d, plan.Index.LeadField, plan.LeadCond));
            var keyed = Sorter.Sort(entries, IndexOrder(plan.Index, plan.Direction));
            foreach (var d in keyed)
            {
                r.KeysExamined++;
                r.DocsExamined++;
                if (Matcher.Matches(d, filter)) r.Docs.Add(d);
                if ((plan.ProvidesSort || sort is not { ElementCount: > 0 }) && needed > 0 && r.Docs.Count >= needed) break;
            }
        }
        if (plan.SortInMemory && sort is not null) r.Docs = Sorter.Sort(r.Docs, sort);
        return r;
    }

    private static BsonDocument IndexOrder(IndexInfo ix, int direction)
    {
        var d = new BsonDocument();
        foreach (var k in ix.Key) d[k.Name] = k.Value.IsNumeric && k.Value.ToDouble() < 0 ? -direction : direction;
        return d;
    }

    public static BsonDocument Bounds(Plan plan)
    {
        var d = new BsonDocument();
        if (plan.Index is null) return d;
        foreach (var k in plan.Index.Key)
        {
            var b = new BsonArray();
            var reverse = (k.Value.IsNumeric && k.Value.ToDouble() < 0) != (plan.Direction < 0);
            if (k.Name == plan.Index.LeadField && plan.LeadCond is { } cond)
            {
                if (!Matcher.IsOperatorDoc(cond)) b.Add($"[{BsonUtil.Json(cond)}, {BsonUtil.Json(cond)}]");
                else
                {
                    var o = cond.AsBsonDocument;
                    if (o.TryGetValue("$eq", out var eq)) b.Add($"[{BsonUtil.Json(eq)}, {BsonUtil.Json(eq)}]");
                    else if (o.TryGetValue("$in", out var inv) && inv is BsonArray ina)
                        foreach (var v in reverse ? ina.OrderByDescending(x => x, BsonUtil.Comparer) : ina.OrderBy(x => x, BsonUtil.Comparer)) b.Add($"[{BsonUtil.Json(v)}, {BsonUtil.Json(v)}]");
                    else if (o.Names.Any(n => n is "$gt" or "$gte" or "$lt" or "$lte"))
                    {
                        var lo = o.GetValue("$gte", o.GetValue("$gt", BsonNull.Value));
                        var hi = o.GetValue("$lte", o.GetValue("$lt", BsonNull.Value));
                        string l = lo.IsBsonNull ? "-inf" : BsonUtil.Json(lo), h = hi.IsBsonNull ? "inf" : BsonUtil.Json(hi);
                        b.Add(reverse ? (o.Contains("$lte") ? "[" : "(") + h + ", " + l + (o.Contains("$gte") ? "]" : ")")
                                      : (o.Contains("$gte") ? "[" : "(") + l + ", " + h + (o.Contains("$lte") ? "]" : ")"));
                    }
                    else b.Add(reverse ? "[MaxKey, MinKey]" : "[MinKey, MaxKey]");
                }
            }
            else b.Add(reverse ? "[MaxKey, MinKey]" : "[MinKey, MaxKey]");
            d[k.Name] = b;
        }
        return d;
    }

    /// <summary>The winning plan as explain shows it.</summary>
    public static BsonDocument WinningPlan(Plan plan, BsonDocument? filter, BsonDocument? sort, long limit, long skip)
    {
        BsonDocument stage;
        if (plan.Index is null)
        {
            stage = new BsonDocument { { "stage", "COLLSCAN" } };
            if (filter is { ElementCount: > 0 }) stage["filter"] = filter;
            stage["direction"] = "forward";
        }
        else
        {
            var ix = plan.Index;
            // isMultiKey is always false and multiKeyPaths always empty, even when indexed fields
            // hold arrays. A real server reports true and lists the array paths.
            var scan = new BsonDocument
            {
                { "stage", "IXSCAN" }, { "keyPattern", ix.Key }, { "indexName", ix.Name },
                { "isMultiKey", false }, { "multiKeyPaths", new BsonDocument(ix.Key.Select(k => new BsonElement(k.Name, new BsonArray()))) },
                { "isUnique", ix.Unique }, { "isSparse", ix.Sparse }, { "isPartial", ix.Partial is not null },
                { "indexVersion", 2 }, { "direction", plan.Direction > 0 ? "forward" : "backward" },
                { "indexBounds", Bounds(plan) },
            };
            stage = new BsonDocument { { "stage", "FETCH" } };
            var rest = filter is null ? null : new BsonDocument(filter.Where(e => !(e.Name == ix.LeadField && plan.LeadCond is not null)));
            if (rest is { ElementCount: > 0 }) stage["filter"] = rest;
            stage["inputStage"] = scan;
        }
        if (plan.SortInMemory && sort is not null)
        {
            var s = new BsonDocument { { "stage", "SORT" }, { "sortPattern", sort }, { "memLimit", 104857600 }, { "type", "simple" } };
            if (limit > 0) s["limitAmount"] = limit + skip;
            s["inputStage"] = stage;
            stage = s;
        }
        if (skip > 0) stage = new BsonDocument { { "stage", "SKIP" }, { "skipAmount", skip }, { "inputStage", stage } };
        if (limit > 0 && !(plan.SortInMemory && sort is not null))
            stage = new BsonDocument { { "stage", "LIMIT" }, { "limitAmount", limit }, { "inputStage", stage } };
        return stage;
    }

    /// <summary>A stable hash shown as queryHash / planCacheKey, from the shape of the query.</summary>
    public static string Hash(string text)
    {
        // The hash is computed over the characters of the shape text, so the values differ from
        // the queryHash and planCacheKey a real server prints for the same query.
        uint h = 2166136261;
        foreach (var ch in text)
        {
            h ^= ch;
            h *= 16777619;
        }
        return h.ToString("X8", CultureInfo.InvariantCulture);
    }

    public static string Shape(BsonValue? v) => v switch
    {
        null => "",
        BsonDocument d => "{" + string.Join(",", d.Select(e => e.Name + ":" + (e.Name.StartsWith('$') && e.Value is BsonArray a ? "[" + string.Join(",", a.Select(Shape)) + "]" : Shape(e.Value)))) + "}",
        BsonArray => "?array",
        _ => "?" + BsonUtil.TypeName(v),
    };
}

internal static class Sorter
{
    public static List<BsonDocument> Sort(IEnumerable<BsonDocument> docs, BsonDocument? spec)
    {
        if (spec is null || spec.ElementCount == 0) return docs.ToList();
        // Keys whose value is not a number, such as {$meta: "textScore"}, are silently dropped
        // from the sort. A real server honours $meta sorts.
        var keys = spec.Where(e => e.Value.IsNumeric).Select(e => (e.Name, Dir: e.Value.ToDouble() < 0 ? -1 : 1)).ToList();
        var withKeys = docs.Select(d => (d, k: keys.Select(k => SortKey(d, k.Name, k.Dir)).ToArray())).ToList();
        var comparer = Comparer<BsonValue?[]>.Create((a, b) =>
        {
            for (int i = 0; i < keys.Count; i++)
            {
                var c = BsonUtil.Compare(a[i], b[i]) * keys[i].Dir;
                if (c != 0) return c;
            }
            return 0;
        });
        return withKeys.OrderBy(x => x.k, comparer).Select(x => x.d).ToList();
    }

    private static BsonValue SortKey(BsonDocument d, string path, int dir)
    {
        var values = BsonUtil.Values(d, path);
        var flat = values.Where(v => v is not BsonArray { Count: > 0 }).Select(v => v ?? BsonNull.Value).ToList();
        if (flat.Count == 0) return BsonNull.Value;
        return dir > 0 ? flat.Min(BsonUtil.Comparer)! : flat.Max(BsonUtil.Comparer)!;
    }
}

/// <summary>Projections of find and of $project.</summary>
internal static class Projector
{
    private sealed class Node
    {
        public readonly List<string> Order = new();
        public readonly Dictionary<string, Node> Children = new();
        public BsonValue? Leaf;
    }

    private static bool IsFlag(BsonValue v) => v.IsBoolean || v.IsNumeric;

    public static BsonDocument Project(BsonDocument doc, BsonDocument spec)
    {
        var root = new Node();
        bool? inclusion = null;
        foreach (var e in spec)
        {
            var isFlag = IsFlag(e.Value);
            if (e.Name != "_id")
            {
                var incl = !isFlag || BsonUtil.Truthy(e.Value);
                if (inclusion is not null && inclusion != incl)
                    throw new CommandError(31254, "Location31254", $"Cannot do exclusion on field {e.Name} in inclusion projection");
                inclusion = incl;
            }
            else if (!isFlag) inclusion ??= true;
            var node = root;
            var parts = e.Name.Split('.');
            foreach (var p in parts)
            {
                if (!node.Children.TryGetValue(p, out var child))
                {
                    child = new Node();
                    node.Children[p] = child;
                    node.Order.Add(p);
                }
                node = child;
            }
            node.Leaf = e.Value;
        }
        inclusion ??= false;
        var idNode = root.Children.GetValueOrDefault("_id");
        if (inclusion.Value)
        {
            var result = Include(doc, root, doc, true);
            if (idNode is null && doc.Contains("_id") && !result.Contains("_id")) result.InsertAt(0, new BsonElement("_id", doc["_id"]));
            return result;
        }
        return Exclude(doc, root);
    }

    private static BsonDocument Include(BsonDocument doc, Node node, BsonDocument root, bool top)
    {
        var result = new BsonDocument();
        foreach (var e in doc)
        {
            if (!node.Children.TryGetValue(e.Name, out var child)) continue;
            if (child.Leaf is { } leaf)
            {
                if (!IsFlag(leaf)) continue;
                if (BsonUtil.Truthy(leaf)) result[e.Name] = e.Value;
                continue;
            }
            if (e.Value is BsonDocument sub) result[e.Name] = Include(sub, child, root, false);
            else if (e.Value is BsonArray arr)
                result[e.Name] = new BsonArray(arr.OfType<BsonDocument>().Select(x => (BsonValue)Include(x, child, root, false)));
        }
        foreach (var name in node.Order)
        {
            var child = node.Children[name];
            if (child.Leaf is { } leaf && !IsFlag(leaf))
            {
                var v = Expr.Eval(leaf, root);
                if (v is not null) result[name] = v;
            }
            else if (child.Leaf is null && !doc.Contains(name) && HasComputed(child))
                result[name] = Include(new BsonDocument(), child, root, false);
        }
        return result;
    }

    private static bool HasComputed(Node n) => n.Leaf is { } l ? !IsFlag(l) : n.Children.Values.Any(HasComputed);

    private static BsonDocument Exclude(BsonDocument doc, Node node)
    {
        var result = new BsonDocument();
        foreach (var e in doc)
        {
            if (!node.Children.TryGetValue(e.Name, out var child))
            {
                result.Add(e);
                continue;
            }
            if (child.Leaf is not null)
            {
                if (BsonUtil.Truthy(child.Leaf)) result.Add(e);
                continue;
            }
            if (e.Value is BsonDocument sub) result[e.Name] = Exclude(sub, child);
            else if (e.Value is BsonArray arr)
                result[e.Name] = new BsonArray(arr.Select(x => x is BsonDocument xd ? Exclude(xd, child) : x));
            else result.Add(e);
        }
        return result;
    }
}

/// <summary>Replacements and the update operator the program sends ($set).</summary>
internal static class Updater
{
    /// <summary>Returns the updated copy of the document.</summary>
    public static BsonDocument Apply(BsonDocument original, BsonDocument update)
    {
        BsonDocument doc;
        if (update.ElementCount == 0 || !update.GetElement(0).Name.StartsWith('$'))
        {
            if (update.Names.Any(n => n.StartsWith('$'))) throw CommandError.Bad("replacement document must not contain update operators");
            doc = new BsonDocument();
            if (original.TryGetValue("_id", out var id)) doc["_id"] = id;
            foreach (var e in update) doc[e.Name] = e.Value.DeepClone();
        }
        else
        {
            doc = original.DeepClone().AsBsonDocument;
            foreach (var op in update)
            {
                // Only $set is applied. Operators a real server supports, such as $inc, $unset or
                // $push, fail here with code 9.
                if (op.Name != "$set") throw new CommandError(9, "FailedToParse", $"Unknown modifier: {op.Name}. Expected a valid update modifier or pipeline-style update specified as an array");
                if (op.Value is not BsonDocument args) throw new CommandError(9, "FailedToParse", $"Modifiers operate on fields but we found type {BsonUtil.TypeName(op.Value)} instead.");
                foreach (var a in args) BsonUtil.Set(doc, a.Name, a.Value.DeepClone());
            }
        }
        if (original.TryGetValue("_id", out var oldId) && (!doc.TryGetValue("_id", out var newId) || !BsonUtil.Eq(oldId, newId) || oldId.BsonType != newId.BsonType))
            throw new CommandError(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
        return doc;
    }

    /// <summary>The document an upsert starts from: the equality fields of the filter.</summary>
    public static BsonDocument SeedFromFilter(BsonDocument? filter)
    {
        var seed = new BsonDocument();
        foreach (var (field, cond) in Matcher.TopFields(filter))
        {
            if (!Matcher.IsOperatorDoc(cond)) BsonUtil.Set(seed, field, cond.DeepClone());
            else if (cond.AsBsonDocument.TryGetValue("$eq", out var eq)) BsonUtil.Set(seed, field, eq.DeepClone());
        }
        return seed;
    }
}
