using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// Turns plan stats of a captured query into plain advice. One filter field that is
/// worth an index becomes <c>{field: 1}</c>, several become a compound index ordered
/// by the ESR rule (equality, then sort, then range).
/// </summary>
public static class IndexAdvisor
{
    /// <summary>Documents examined at or above which a collection scan is critical.</summary>
    public const long CriticalScan = 10_000;

    /// <summary>Examined/returned ratio at or above which a used index is still poor.</summary>
    public const double PoorSelectivity = 100;

    /// <summary>
    /// Advises from both the plan stats (name, IXSCAN/COLLSCAN, in-memory sort) and
    /// the filter shape. <paramref name="existingIndexes"/> - the collection's own
    /// definitions (<c>listIndexes</c> documents) - lets the advice name an existing
    /// index it extends instead of suggesting a near-duplicate; pass null (no
    /// collection, no list) to skip it.
    /// </summary>
    public static IndexAdvice Advise(QueryShapeStats stats, IReadOnlyList<BsonDocument>? existingIndexes)
    {
        var shape = stats.Shape;
        var pred = Extract(shape.Filter);
        var scan = stats.IsCollectionScan;
        var plan = stats.PlanSummary ?? (scan ? "collection scan" : "index");
        var pipeline = shape.Pipeline;

        // A $match/$sort first in a pipeline filters like the command form.
        if (pipeline != null && pipeline.Count > 0 && pipeline[0] is BsonDocument stage0
            && stage0.GetElement(0).Name is not ("$match" or "$sort"))
        {
            var name = stage0.GetElement(0).Name;

            // $group first can walk the index instead of reading the documents, but
            // only when the index holds every field of the group (the planner then
            // plans DISTINCT_SCAN/IXSCAN instead of COLLSCAN + GROUP).
            if (name == "$group" && stage0[0] is BsonDocument group && GroupFields(group) is { Count: > 0 } fields)
                return AdviseGroup(stats, fields, existingIndexes, plan);

            return new(scan ? Severity.Info : Severity.Ok,
                scan ? "Whole collection by design" : "Uses " + plan,
                "The pipeline starts with " + name + " and has no filter in front of it. "
                + "Only a leading $match (or $sort) can use an index. "
                + (pipeline.OfType<BsonDocument>().Skip(1)
                      .Any(s => s.ElementCount > 0 && s.GetElement(0).Name == "$match")
                    ? "There is a $match later in the pipeline: if it does not depend on the stages before it, move it to the front."
                    : "Every document has to be read; an index cannot change that."), null, null);
        }

        // A predicate no index can serve turns any index use into a full one; say which.
        if (pred.Unsupported is { } unsupported)
            return new(scan ? Severity.Warning : Severity.Ok,
                scan ? "Collection scan: " + unsupported : "Uses " + plan,
                scan
                    ? unsupported + ". The planner cannot turn this filter into an index range; rewrite the query if it runs often."
                    : $"Served by {plan}; {unsupported}.", null, null);

        // Equality on _id without a sort is always served by the built-in _id index, whatever else
        // the filter holds.
        if (pred.Equality.Contains("_id") && shape.Sort.ElementCount == 0)
            return new(Severity.Ok, "Uses the _id index", "Equality on _id: the _id index serves it, nothing to do.", null, "_id_");

        var suggested = Suggest(pred, shape.Sort);
        if (suggested == null)
        {
            // No filter and no sort: the whole collection is asked for, so an index
            // would only add maintenance cost.
            if (shape.Filter.ElementCount == 0 && shape.Sort.ElementCount == 0)
                return new(scan ? Severity.Info : Severity.Ok,
                    scan ? "Whole collection by design" : "Uses " + plan,
                    "No filter and no sort: the query asks for the whole collection. "
                    + "Add a filter or a limit if it is not meant to.", null, null);

            return new(scan ? Severity.Warning : Severity.Ok,
                scan ? "Collection scan" : "Uses " + plan,
                "No field of the filter can be turned into an index range.", null, null);
        }

        // Without the index list, no existing index is named and the advice always proposes a new
        // one.
        var covering = existingIndexes == null ? null : FindCovering(suggested, pred, shape.Sort, existingIndexes);
        var display = QueryShapes.Display(suggested);
        var why = Explain(pred, shape.Sort);

        // Checks run in order. First, a scan despite a full index. Then an in-memory sort. Then
        // poor selectivity. Only if none apply is the query reported as fine.
        if (covering is { Full: true } full)
        {
            if (scan)
                return new(Severity.Warning,
                    $"Index {full.Name} exists but was not used",
                    $"{full.Name} {QueryShapes.Display(full.Key)} matches the query, yet the plan was {plan}. The index may be hidden, the collection may be tiny "
                    + "(a scan is cheaper), or the filter uses an operator the index cannot serve "
                    + "($regex without a leading anchor, $ne, $exists: false). Check with Explain.",
                    null, full.Name);

            if (stats.HasSortStage)
                return new(Severity.Warning, "Sorted in memory",
                    $"Index {full.Name} covers the filter but the sort was done in memory (limited to 100 MB, slow on big results). "
                    + $"An index in the order of the sort avoids it: {display}. {why}",
                    suggested, full.Name);

            if (PoorlySelective(stats) is { } s2)
                return new(Severity.Warning,
                    $"Index {full.Name} examines {s2:N0}× more than it returns",
                    $"The index narrows the search, but {MongoStats.FormatNumber(stats.DocsExamined)} documents were read to return {MongoStats.FormatNumber(stats.Returned)}. "
                    + $"A more selective field first, or the full key {display}, would read fewer. {why}",
                    suggested, full.Name);

            return new(Severity.Ok, "Uses index " + full.Name, $"{full.Name} {QueryShapes.Display(full.Key)} serves the query.", null, full.Name);
        }

        // Extend when an index starts with these fields or is a prefix of the ideal
        // one: the cheapest fix is adding the missing fields to it.
        var extend = covering is { Full: false } partial ? partial : null;

        if (scan)
        {
            // Critical when any one of these holds: 10,000 or more examined, 10 or more runs, or
            // 10 s or more in total.
            var severity = stats.DocsExamined >= CriticalScan || stats.Count >= 10 || stats.TotalMs >= 10_000
                ? Severity.Critical : Severity.Warning;
            var action = extend == null ? "Create index " + display : $"Extend index {extend.Name} to " + display;
            var tail = $"{plan}: {MongoStats.FormatNumber(stats.DocsExamined)} documents examined to return {MongoStats.FormatNumber(stats.Returned)}"
                + (stats.HasSortStage ? ", then sorted in memory" : "") + ". "
                + (extend == null ? "" : $"Index {extend.Name} {QueryShapes.Display(extend.Key)} starts right but does not cover the whole query. ")
                + why;
            return new(severity, action, tail, suggested, extend?.Name);
        }

        if (stats.HasSortStage)
            return new(Severity.Warning, "Sorted in memory",
                $"{plan} serves the filter, the sort was done in memory. An index in the order of the sort avoids it: {display}. {why}",
                suggested, extend?.Name);

        if (PoorlySelective(stats) is { } s)
            return new(Severity.Warning, $"Examines {s:N0}× more than it returns",
                $"{plan}: {MongoStats.FormatNumber(stats.DocsExamined)} documents read to return {MongoStats.FormatNumber(stats.Returned)}. "
                + $"A better index: {display}. {why}",
                suggested, extend?.Name);

        // The tighter-index hint is shown only when the index list was known.
        return new(Severity.Ok, "Uses " + plan, "Served by " + plan + "." + (existingIndexes == null ? "" : " A tighter index would be " + display + ", but the current one works."), null, extend?.Name);
    }

    /// <summary>
    /// Group key fields of a leading <c>$group</c> stage, as field names, or null
    /// when the key is not a plain field path.
    /// </summary>
    public static List<string>? GroupFields(BsonDocument group)
    {
        // Only a plain "$field" group key is handled. Compound or computed _id values, and null,
        // return null.
        if (group.GetValue("_id", BsonNull.Value) is not BsonString key || !IsFieldPath(key.Value))
            return null;

        // The group key comes first in the suggested index, and accumulator fields follow in
        // first-seen order without duplicates.
        var fields = new List<string> { key.Value[1..] };
        foreach (var element in group.Where(e => e.Name != "_id"))
            CollectFieldPaths(element.Value, fields);
        return fields;
    }

    /// <summary>
    /// "$$" starts a variable such as $$ROOT, not a field path. A bare "$" is too short to be a
    /// field.
    /// </summary>
    private static bool IsFieldPath(string value) => value.Length > 1 && value[0] == '$' && value[1] != '$';

    private static void CollectFieldPaths(BsonValue value, List<string> fields)
    {
        // Recurses through accumulator expressions, so {$sum: "$qty"} or nested operator arrays
        // yield "qty". Literals are ignored.
        switch (value)
        {
            case BsonString s when IsFieldPath(s.Value):
                AddOnce(fields, s.Value[1..]);
                break;
            case BsonDocument d:
                foreach (var e in d) CollectFieldPaths(e.Value, fields);
                break;
            case BsonArray a:
                foreach (var e in a) CollectFieldPaths(e, fields);
                break;
        }
    }

    private static IndexAdvice AdviseGroup(QueryShapeStats stats, List<string> fields,
        IReadOnlyList<BsonDocument>? existingIndexes, string plan)
    {
        var suggested = new BsonDocument(fields.Select(f => new BsonElement(f, 1)));
        var display = QueryShapes.Display(suggested);
        // All group fields must be numeric (ascending or descending) keys. A hashed key cannot
        // cover them, nor can a hidden or partial index.
        var covering = existingIndexes?.FirstOrDefault(spec =>
            spec.GetValue("key", BsonNull.Value) is BsonDocument { ElementCount: > 0 } key
            && fields.All(f => key.Contains(f) && key[f].IsNumeric)
            && !spec.GetValue("hidden", false).ToBoolean() && !spec.Contains("partialFilterExpression"));

        var gathered = stats.DocsExamined > 0
            ? MongoStats.FormatNumber(stats.DocsExamined) + " documents were read to take " + string.Join(", ", fields) + " from each."
            : "Whole documents are read to take " + string.Join(", ", fields) + " from each.";
        const string DoesNotCover = "Covering is not possible when the field holds arrays or the stage needs "
            + "more fields than listed. Confirm with Explain that the plan has no FETCH (PROJECTION_COVERED / IXSCAN only).";

        if (covering is not null)
        {
            var name = covering.GetValue("name", "").ToString()!;
            return new(stats.IsCollectionScan ? Severity.Warning : Severity.Ok,
                stats.IsCollectionScan ? $"Index {name} exists but the $group read the documents" : "Uses " + plan,
                $"The pipeline starts with $group on {string.Join(", ", fields)}. {gathered} "
                + $"Index {name} {QueryShapes.Display(covering["key"].AsBsonDocument)} contains the fields, "
                + $"so the planner could cover the $group from it. {DoesNotCover}", null, name);
        }

        // The group reads documents whenever it scanned or examined any, so that is a warning.
        // Otherwise the advice is informational.
        return new(stats.IsCollectionScan || stats.DocsExamined > 0 ? Severity.Warning : Severity.Info,
            "Index " + display + " could cover the $group",
            $"The pipeline starts with $group on {string.Join(", ", fields)}. There is no filter, so every document counts, "
            + $"but the index alone has the values: with {display} the planner can walk the index instead of reading the documents. "
            + $"{gathered} {DoesNotCover}", suggested, null);
    }

    /// <summary>
    /// Stages that cut the result without calling the filter short: a query ending
    /// in one returns or writes far fewer documents than it examines, so the
    /// examined/returned ratio stops meaning anything.
    /// </summary>
    private static readonly HashSet<string> ReducingStages = new(StringComparer.Ordinal)
    {
        "$group", "$count", "$facet", "$bucket", "$bucketAuto", "$sortByCount", "$out", "$merge",
    };

    /// <summary>The examined/returned ratio, when the ratio is the right thing to show.</summary>
    public static double? PoorlySelective(QueryShapeStats stats)
    {
        // A reducing stage anywhere in the pipeline voids the ratio, not only a final one.
        if (stats.Shape.Pipeline is { } pipeline && pipeline.OfType<BsonDocument>()
                .Any(s => s.ElementCount > 0 && ReducingStages.Contains(s.GetElement(0).Name)))
            return null;

        // Both conditions must hold: at least 100 examined per returned and at least 1000
        // examined. Example: 50,000 examined for 200 returned gives 250, which is reported. 500
        // examined for 1 returned is not reported.
        return stats.ExaminedPerReturned is { } ratio && ratio >= PoorSelectivity && stats.DocsExamined >= 1000
            ? ratio : null;
    }

    /// <summary>Predicates of a filter split into equality ones and range ones.</summary>
    public sealed class Predicates
    {
        /// <summary>Fields tested for equality: plain value, <c>$eq</c>, <c>$in</c>.</summary>
        public List<string> Equality { get; } = new();

        /// <summary>Fields tested with anything else: comparisons, <c>$regex</c>, <c>$exists</c>, <c>$elemMatch</c>...</summary>
        public List<string> Range { get; } = new();

        /// <summary>
        /// A predicate no B-tree index can serve: the remaining fields are then
        /// filtered per matching document on top of the index.
        /// </summary>
        public string? Unsupported { get; set; }
    }

    private static readonly HashSet<string> EqualityOperators = new(StringComparer.Ordinal) { "$eq", "$in" };

    private static readonly HashSet<string> RangeOperators = new(StringComparer.Ordinal)
    {
        "$gt", "$gte", "$lt", "$lte", "$ne", "$nin", "$regex", "$exists", "$elemMatch", "$size",
        "$type", "$mod", "$all", "$not", "$bitsAllSet", "$bitsAnySet", "$bitsAllClear", "$bitsAnyClear",
    };

    /// <summary>Classifies the top-level fields of a filter.</summary>
    public static Predicates Extract(BsonDocument filter)
    {
        var p = new Predicates();
        Extract(filter, p);
        return p;
    }

    private static void Extract(BsonDocument filter, Predicates predicates)
    {
        foreach (var element in filter)
        {
            switch (element.Name)
            {
                // $and branches are flattened into the same lists, and AddOnce keeps fields from
                // repeating.
                case "$and" when element.Value is BsonArray and:
                    foreach (var sub in and.OfType<BsonDocument>())
                        Extract(sub, predicates);
                    break;
                case "$or" or "$nor":
                    // ??= keeps the first unsupported reason found and does not overwrite it with
                    // later ones.
                    predicates.Unsupported ??= element.Name + " needs an index per branch";
                    break;
                case "$where":
                    predicates.Unsupported ??= "$where cannot use an index";
                    break;
                case "$expr":
                    predicates.Unsupported ??= "$expr is evaluated per document";
                    break;
                case "$text":
                    predicates.Unsupported ??= "$text needs a text index";
                    break;
                // Other top-level $ operators, such as $comment, are ignored.
                case var name when !name.StartsWith('$'):
                    if (element.Value is BsonRegularExpression)
                    {
                        AddOnce(predicates.Range, name);
                        break;
                    }

                    // An operator document has only $-prefixed keys. A document with plain keys is
                    // equality on the whole embedded value and falls through to the equality add
                    // below.
                    if (element.Value is BsonDocument ops && ops.ElementCount > 0
                        && ops.Elements.All(e => e.Name.StartsWith('$')))
                    {
                        var names = ops.Elements.Select(e => e.Name).ToList();

                        if (names.Any(n => n == "$near" || n == "$nearSphere" || n == "$geoWithin" || n == "$geoIntersects"))
                        {
                            predicates.Unsupported ??= name + " needs a geospatial index";
                            break;
                        }

                        // Only $eq and $in make equality. Mixing them with any range operator
                        // makes the field a range. A document of only unknown operators is left
                        // out of both lists.
                        if (names.All(EqualityOperators.Contains))
                            AddOnce(predicates.Equality, name);
                        else if (names.Any(n => RangeOperators.Contains(n) || EqualityOperators.Contains(n)))
                            AddOnce(predicates.Range, name);
                        // No recognised operator: not advised.
                        break;
                    }

                    AddOnce(predicates.Equality, name);
                    break;
            }
        }
    }

    private static void AddOnce(List<string> list, string field)
    {
        if (!list.Contains(field, StringComparer.Ordinal))
            list.Add(field);
    }

    /// <summary>
    /// ESR: equality fields first (any order), then the sort fields in their own
    /// order (opposite order if the whole sort walks the other way), then the range
    /// fields. Returns <c>{field: 1}</c> when a single filter field is enough.
    /// </summary>
    public static BsonDocument? Suggest(Predicates predicates, BsonDocument sort)
    {
        var index = new BsonDocument();

        foreach (var field in predicates.Equality)
            index.Add(field, 1);

        // The first sort field goes ascending; the others keep their direction
        // relative to it.
        int direction = 1;
        foreach (var element in sort)
        {
            // Sort fields already in the key (equality fields) are fixed by the filter and add
            // nothing. Non-numeric sort values such as a $meta sort cannot be an index direction.
            if (index.Contains(element.Name) || !element.Value.IsNumeric) continue;
            int d = element.Value.ToDouble() < 0 ? -1 : 1;
            // Direction is fixed when the first sort field is added, which is when the index holds
            // exactly the equality fields. Example: sort {a: -1, b: 1} with no equality gives
            // direction -1, so the key becomes {a: 1, b: -1}. The same index serves the sort
            // walked backwards.
            if (index.ElementCount == predicates.Equality.Count) direction = d;
            index.Add(element.Name, d * direction);
        }

        foreach (var field in predicates.Range)
            if (!index.Contains(field))
                index.Add(field, 1);

        // Null when there is no equality, sort or range field to build a key from.
        return index.ElementCount > 0 ? index : null;
    }

    private static string Explain(Predicates predicates, BsonDocument sort)
    {
        var parts = new List<string>();
        if (predicates.Equality.Count > 0)
            parts.Add("equality on " + string.Join(", ", predicates.Equality) + " first");
        if (sort.ElementCount > 0)
            parts.Add("then the sort (" + string.Join(", ", sort.Select(e => e.Name)) + ')');
        if (predicates.Range.Count > 0)
            parts.Add("then the range on " + string.Join(", ", predicates.Range));
        return parts.Count == 0 ? "" : "Order of the keys (ESR rule): " + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// An existing index of the collection that the planner can serve the query
    /// from, fully or for a leading part of it.
    /// </summary>
    /// <param name="Name">Name of the index.</param>
    /// <param name="Key">Its key pattern.</param>
    /// <param name="Full">
    /// True when every predicate and the sort are served by it (nothing left to add);
    /// false when it only starts right, so it is worth extending with the missing fields.
    /// </param>
    public sealed record CoveringIndex(string Name, BsonDocument Key, bool Full);

    /// <summary>
    /// Among the collection's own index definitions (<c>listIndexes</c> entries),
    /// one the planner can use for the query: same fields in the same order as the
    /// equality and sort predicates, then a subset of the range fields (or a key the
    /// new one would extend by its tail). Usable means not hidden and not partial:
    /// a hidden index is ignored by the planner, a partial filter expression only
    /// covers the matching documents. Equality on a hashed single-field index is
    /// covering as well.
    /// </summary>
    public static CoveringIndex? FindCovering(BsonDocument suggested, Predicates predicates, BsonDocument sort,
        IReadOnlyList<BsonDocument> indexes)
    {
        CoveringIndex? partial = null;

        foreach (var spec in indexes)
        {
            if (spec.GetValue("key", BsonNull.Value) is not BsonDocument { ElementCount: > 0 } keyDoc)
                continue;
            // The planner ignores hidden indexes, and a partial index covers only the documents
            // its filter matches.
            if (spec.GetValue("hidden", false).ToBoolean() || spec.Contains("partialFilterExpression"))
                continue;

            var name = spec.GetValue("name", "").ToString() ?? "";
            var key = keyDoc.ToList();

            // Text, 2d and similar key types cannot serve these predicates.
            if (key.Any(f => !f.Value.IsNumeric && !(f.Value.IsString && f.Value.AsString == "hashed")))
                continue;

            // Keys holding strings other than "hashed" were dropped above, so a string here means
            // hashed. It serves only a lone equality, with no range and no sort, on a single-field
            // key.
            if (key[0].Value.IsString)
            {
                // Single-field hashed index: covers equality on the field.
                if (predicates.Equality.Count != 1 || predicates.Range.Count != 0 || sort.ElementCount != 0 || key.Count != 1) continue;
                if (key[0].Name != predicates.Equality[0]) continue;
                return new(name, keyDoc, true);
            }

            // Equality fields form a prefix of the key, in any order ($eq chaining)
            int i = 0;
            var equality = new HashSet<string>(predicates.Equality, StringComparer.Ordinal);
            // Strips key fields from the front for as long as each is an equality field, so the
            // equality fields may appear in any order. If some are left over, the equality set is
            // not a prefix and the index is skipped.
            while (i < key.Count && equality.Remove(key[i].Name))
                i++;
            if (equality.Count > 0)
            {
                // An index that starts with some of the equality fields can be extended by the rest.
                if (i > 0) partial ??= new(name, keyDoc, false);
                continue;
            }

            // A range alone needs the index to start with its first range field.
            var rangeAlone = i == 0 && predicates.Equality.Count == 0 && sort.ElementCount == 0 && predicates.Range.Count > 0;
            if (rangeAlone)
                if (key[0].Name != predicates.Range[0]) continue;

            var covered = true;
            int pos = 0;

            if (sort.ElementCount > 0)
            {
                // Sort fields that are equality fields are fixed by the filter and
                // left out.
                var others = sort.Where(e => !predicates.Equality.Contains(e.Name, StringComparer.Ordinal)).ToList();

                // The remaining sort fields must follow the key after the equality
                // prefix, all in the index's direction or all reversed.
                int? dir = null;
                // Walks the non-equality sort fields against the key right after the equality
                // prefix. It stops at the first name mismatch, at the end of the key, or when one
                // field's direction relative to the key disagrees with the others.
                for (; pos < others.Count && i + pos < key.Count; pos++)
                {
                    // A hashed field keeps no order, so the sort stops being served there.
                    if (key[i + pos].Value.IsString) break;
                    int sortDir = others[pos].Value.ToDouble() < 0 ? -1 : 1;
                    int indexDir = key[i + pos].Value.ToDouble() < 0 ? -1 : 1;
                    // 1 means this field runs in the index's direction and -1 means it runs
                    // against it. Every field must give the same value, so the whole index can be
                    // walked one way.
                    int reverse = sortDir * indexDir;

                    if (key[i + pos].Name != others[pos].Name) break;
                    if (dir is int d && d != reverse) break;
                    dir = reverse;
                }

                // If the key ran out or broke before all sort fields matched, the sort is not
                // served. The index may still count as partial through i or pos.
                if (pos < others.Count)
                    covered = false;
                else
                    i += others.Count;
            }

            if (covered)
            {
                // Range fields may sit in any order after the equality and sort part, but all of
                // them must be in that tail.
                var rest = key.Skip(i).Select(f => f.Name).ToHashSet(StringComparer.Ordinal);
                covered = predicates.Range.All(rest.Contains);
            }

            if (covered)
                return new(name, keyDoc, true);

            // Only the first index that starts right is kept as partial. A later full match still
            // wins, because it returns at once.
            if (i > 0 || pos > 0 || rangeAlone)
                partial ??= new(name, keyDoc, false);
        }

        return partial;
    }

    /// <summary>
    /// The command form of <paramref name="sample"/> for <c>explain</c>, or null when
    /// the operation has none. An aggregation becomes a cursor request: <c>explain</c>
    /// rejects the <c>explain</c> flag of the stored command.
    /// </summary>
    public static BsonDocument? ExplainCommand(SlowQuerySample sample)
    {
        // Set and Remove act on this new document's top-level elements, so the sample's own
        // command keeps its fields.
        var command = new BsonDocument(sample.Command);
        var first = command.ElementCount > 0 ? command.GetElement(0).Name : "";

        switch (first)
        {
            // Both spellings of findAndModify are accepted as the command name.
            case "find" or "count" or "distinct" or "delete" or "update" or "findAndModify" or "findandmodify":
                break;
            case "aggregate":
                command.Set("cursor", new BsonDocument());
                command.Remove("explain");
                break;
            default:
                return null;
        }

        // The recorded time limit is not carried into explain.
        command.Remove("maxTimeMS");
        // queryPlanner verbosity returns the chosen plan without executing the query.
        return new BsonDocument { ["explain"] = command, ["verbosity"] = "queryPlanner" };
    }

    /// <summary>
    /// Asks the server for the winning plan of the query, without running it: the
    /// command is the one the profiler recorded, with <c>explain</c> in front and an
    /// empty cursor for aggregations.
    /// </summary>
    public static async Task<BsonDocument> ExplainAsync(IMongoClient client, SlowQuerySample sample, CancellationToken ct)
    {
        var command = ExplainCommand(sample)
                      ?? throw new InvalidOperationException("Explain does not take a " + sample.Operation + " command.");

        var response = await client.GetDatabase(sample.Database).RunCommandAsync<BsonDocument>(command, cancellationToken: ct);

        // The plan is the point: the server noise stays out of the view.
        foreach (var noise in new[] { "serverInfo", "serverParameters", "ok", "$clusterTime", "operationTime", "command", "explainVersion" })
            response.Remove(noise);

        return response;
    }
}
