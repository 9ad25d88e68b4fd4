using MongoDB.Bson;
using System.Text;

namespace BririFen.Services;

/// <summary>
/// Normalizes slow-query samples into query shapes - the command structure with literal values
/// replaced by placeholders - so occurrences that differ only in their constants count as one
/// query, in the spirit of MongoDB's Query Insights. The same shape in another database is a
/// separate shape: its value types and index-backed performance differ.
/// </summary>
public static class QueryShapes
{
    private static readonly HashSet<string> QueryCommands = new(StringComparer.Ordinal)
    {
        "find", "aggregate", "count", "distinct", "findAndModify", "findandmodify", "update", "delete",
    };

    private static readonly HashSet<string> LogicalOperators = new(StringComparer.Ordinal) { "$and", "$or", "$nor" };

    private static readonly HashSet<string> KeptOperators = new(StringComparer.Ordinal)
    {
        "$exists", "$type", "$size", "$options", "$mod", "$caseSensitive", "$diacriticSensitive",
    };

    /// <summary>
    /// Whether a sampled command is a query shape worth grouping. Transaction control, cursor and
    /// metadata commands have no filter or pipeline shape.
    /// </summary>
    public static bool IsQueryCommand(string command) => QueryCommands.Contains(command);

    /// <summary>
    /// The shape of a single sample: literals in its filter, pipeline and writes become placeholders;
    /// field names, sort keys, operators and stage structure are kept.
    /// </summary>
    public static QueryShape Of(SlowQuerySample sample)
    {
        var source = sample.Command;
        var filter = new BsonDocument();
        var sort = new BsonDocument();
        BsonArray? pipeline = null;
        var command = new BsonDocument();
        foreach (var element in source)
        {
            // The first matching arm wins. Any string equal to the first element's value, normally
            // the collection name, is kept wherever it appears. Keys with no arm become "?", so
            // unknown options never split shapes by value.
            BsonValue normalized = element.Name switch
            {
                "filter" or "query" or "q" when element.Value is BsonDocument filterDoc => NormalizeFilter(filterDoc),
                "sort" when element.Value is BsonDocument => element.Value,
                "pipeline" when element.Value is BsonArray p => NormalizePipeline(p),
                "updates" or "deletes" when element.Value is BsonArray writes
                    => new BsonArray(writes.Select(NormalizeWrite)),
                "hint" or "projection" or "key" or "collation" => element.Value,
                "update" or "u" => NormalizeExpression(element.Value),
                _ when element.Value.IsString && element.Value == source.GetElement(0).Value => element.Value,
                _ => Placeholder(element.Value),
            };
            command.Add(element.Name, normalized);
        }

        // The loop turns a non-string first value, such as the 1 in aggregate: 1, into "?".
        // Restoring the first element keeps the command name and its target as sampled, while
        // leaving it in its original position.
        command.Set(source.GetElement(0).Name, source.GetElement(0).Value);
        switch (sample.Operation)
        {
            case "aggregate":
                // This reads from the normalized command, not the source, so the derived filter
                // and sort already hold placeholders. A missing or non-array pipeline yields an
                // empty one.
                pipeline = command.GetValue("pipeline", BsonNull.Value) as BsonArray ?? new BsonArray();
                (filter, sort) = LeadingMatchAndSort(pipeline);
                break;
            case "update":
            case "delete":
                var array = command.GetValue(sample.Operation == "update" ? "updates" : "deletes", BsonNull.Value)
                    as BsonArray;
                // Only the first entry of a batched update or delete decides the filter and sort.
                // An empty batch leaves both as empty documents.
                if (array is { Count: > 0 } && array[0] is BsonDocument entry)
                {
                    filter = entry.GetValue("q", BsonNull.Value) as BsonDocument ?? new BsonDocument();
                    sort = entry.GetValue("sort", BsonNull.Value) as BsonDocument ?? new BsonDocument();
                }
                break;
            default:
                // find, count, distinct, and findAndModify's query - which fills the same `filter` key.
                filter = command.GetValue("filter", BsonNull.Value) as BsonDocument
                    ?? command.GetValue("query", BsonNull.Value) as BsonDocument ?? new BsonDocument();
                sort = command.GetValue("sort", BsonNull.Value) as BsonDocument ?? new BsonDocument();
                break;
        }

        // Both spellings that IsQueryCommand accepts are reported as findAndModify.
        var operation = sample.Operation == "findandmodify" ? "findAndModify" : sample.Operation;
        return new QueryShape
        {
            Database = sample.Database,
            Collection = sample.Collection,
            Operation = operation,
            Filter = filter,
            Sort = sort,
            Pipeline = pipeline,
            Command = command,
        };
    }

    /// <summary>Groups samples into their shapes, most expensive distinct shape first.</summary>
    public static List<QueryShapeStats> Group(IEnumerable<SlowQuerySample> samples)
    {
        var groups = new Dictionary<string, QueryShapeStats>(StringComparer.Ordinal);
        foreach (var sample in samples)
        {
            var shape = Of(sample);
            if (!groups.TryGetValue(shape.Key, out var stats))
            {
                groups[shape.Key] = stats = new QueryShapeStats(shape);
            }

            stats.Add(sample);
        }

        // Ties in total time go to the shape seen more often. Without this, equal totals would
        // follow dictionary order.
        return groups.Values.OrderByDescending(g => g.TotalMs).ThenByDescending(g => g.Count).ToList();
    }

    /// <summary>
    /// Merges shape groups that share a database plus collection and a suggested index key: for an
    /// unindexed field every filter value is its own shape, but they are one index decision.
    /// </summary>
    public static List<QueryShapeStats> GroupBySuggestedIndex(IEnumerable<QueryShapeStats> shapes)
    {
        var result = new List<QueryShapeStats>();
        var merged = new Dictionary<string, QueryShapeStats>(StringComparer.Ordinal);
        foreach (var stats in shapes)
        {
            var key = stats.Advice?.SuggestedKey;
            if (key == null)
            {
                // Shapes with no suggested index pass through unmerged.
                result.Add(stats);
                continue;
            }

            // Keys are compared by their rendered text, so two suggestions that render identically
            // in the same namespace merge.
            var groupKey = $"{stats.Shape.Namespace}|{Display(key)}";
            if (!merged.TryGetValue(groupKey, out var target))
            {
                // The merged group takes the first member's shape as its title. It is added to the
                // result once, at that member's position.
                target = new QueryShapeStats(stats.Shape);
                merged[groupKey] = target;
                result.Add(target);
            }

            target.Merge(stats);
        }

        return result.OrderByDescending(g => g.TotalMs).ThenByDescending(g => g.Count).ToList();
    }

    /// <summary>
    /// Literals become the placeholder <c>?</c> (the lists of <c>$in</c>, <c>$nin</c> and <c>$all</c>
    /// collapse to <c>[?]</c>); field names, logical operators and a few structural operators are
    /// kept. Regular expressions are treated as literals: only their leading anchored prefix would be
    /// index-friendly, and that is not recoverable from the shape alone.
    /// </summary>
    public static BsonDocument NormalizeFilter(BsonDocument filter)
    {
        var result = new BsonDocument();
        foreach (var element in filter)
        {
            var name = element.Name;
            var value = element.Value;
            if (LogicalOperators.Contains(name) && value is BsonArray clauses)
            {
                result.Add(name, new BsonArray(clauses.Select(clause => clause is BsonDocument doc
                    ? NormalizeFilter(doc)
                    : Placeholder(clause))));
            }
            else if (name == "$expr")
            {
                result.Add(name, NormalizeExpression(value));
            }
            else if (name.StartsWith('$'))
            {
                // Top-level operators outside KeptOperators, such as $text or $where, keep their
                // name but lose their argument.
                result.Add(name, KeptOperators.Contains(name) ? value : Placeholder(value));
            }
            else if (value is BsonRegularExpression)
            {
                // This stays distinct from "?" so that a regex match and a string equality on the
                // same field are different shapes.
                result.Add(name, new BsonDocument("$regex", "?"));
            }
            else if (value is BsonDocument op && op.ElementCount > 0 && op.Elements.All(e => e.Name.StartsWith('$')))
            {
                result.Add(name, NormalizeOperators(op));
            }
            else
            {
                result.Add(name, Placeholder(value));
            }
        }

        return result;
    }

    private static BsonDocument NormalizeOperators(BsonDocument operators)
    {
        var result = new BsonDocument();
        foreach (var element in operators)
        {
            BsonValue value = element.Name switch
            {
                // $not takes a predicate document - operator form, or a bare regular expression.
                "$not" when element.Value is BsonDocument inner => NormalizeOperators(inner),
                "$elemMatch" when element.Value is BsonDocument match
                    => match.ElementCount > 0 && match.Elements.All(e => e.Name.StartsWith('$'))
                        ? NormalizeOperators(match)
                        : NormalizeFilter(match),
                "$in" or "$nin" or "$all" => new BsonArray { "?" },
                _ => KeptOperators.Contains(element.Name) ? element.Value : Placeholder(element.Value),
            };
            result.Add(element.Name, value);
        }

        return result;
    }

    private static BsonArray NormalizePipeline(BsonArray pipeline)
    {
        var result = new BsonArray();
        foreach (var value in pipeline)
        {
            // A stage that is not a document, or is empty, cannot be classified and becomes "?".
            if (value is not BsonDocument { ElementCount: > 0 } doc)
            {
                result.Add(Placeholder(value));
                continue;
            }

            // Only a stage's first key is read; any further keys in the same stage document are
            // dropped.
            var stage = doc.GetElement(0);
            var stageValue = stage.Value;
            var normalized = stage.Name switch
            {
                "$match" when stageValue is BsonDocument match => NormalizeFilter(match),
                "$unset" or "$count" or "$sort" or "$project" or "$unwind" or "$sortByCount" => stageValue,
                "$limit" or "$skip" or "$sample" => Placeholder(stageValue),
                "$lookup" when stageValue is BsonDocument lookup => NormalizeLookup(lookup),
                _ => NormalizeExpression(stageValue),
            };
            result.Add(new BsonDocument(stage.Name, normalized));
        }

        return result;
    }

    private static BsonDocument NormalizeLookup(BsonDocument lookup)
    {
        var result = new BsonDocument();
        foreach (var element in lookup)
        {
            var value = element.Name switch
            {
                "from" or "localField" or "foreignField" or "as" => element.Value,
                "pipeline" when element.Value is BsonArray p => NormalizePipeline(p),
                _ => NormalizeExpression(element.Value),
            };
            result.Add(element.Name, value);
        }

        return result;
    }

    private static BsonValue NormalizeWrite(BsonValue write) => write is not BsonDocument doc
        ? Placeholder(write)
        : new BsonDocument(doc.Select(element => new BsonElement(
            element.Name,
            element.Name switch
            {
                "q" when element.Value is BsonDocument filter => NormalizeFilter(filter),
                "u" => NormalizeExpression(element.Value),
                "sort" or "hint" or "multi" or "upsert" or "collation" => element.Value,
                _ => Placeholder(element.Value),
            })));

    /// <summary>Expression positions: documents are kept for their operators, scalars are placeholders.</summary>
    public static BsonValue NormalizeExpression(BsonValue value) => value switch
    {
        BsonDocument doc => new BsonDocument(doc.Select(e => new BsonElement(e.Name, NormalizeExpression(e.Value)))),
        BsonArray arr => new BsonArray(arr.Select(NormalizeExpression)),
        BsonString { Value: var field } when field.StartsWith('$') => field, // a field reference, not a literal
        _ => Placeholder(value),
    };

    /// <summary>
    /// Leaves already-normalized values normalized. An array of placeholders stays an array, [?],
    /// instead of flattening to "?".
    /// </summary>
    private static BsonValue Placeholder(BsonValue value) => value switch
    {
        BsonString { Value: var text } when text.StartsWith('?') => "?", // already normal
        BsonArray arr when arr.Count > 0 && arr.All(v => v is BsonString { Value: var s } && s.StartsWith('?'))
            => new BsonArray { "?" },
        _ => "?",
    };

    /// <summary>
    /// The pipeline's leading run of <c>$match</c> and <c>$sort</c> stages, folded into 0-2
    /// effective match and sort expressions. Normalized; either document may be empty.
    /// </summary>
    private static (BsonDocument filter, BsonDocument sort) LeadingMatchAndSort(BsonArray pipeline)
    {
        var filter = new BsonDocument();
        var sort = new BsonDocument();
        var sawMatch = false;
        foreach (var value in pipeline)
        {
            if (value is not BsonDocument { ElementCount: > 0 } stage)
            {
                // A malformed stage ends the leading run.
                break;
            }

            var name = stage.GetElement(0).Name;
            // Only the first $match is used, and only if no $sort precedes it. A second $match, or
            // a $match after the sort, reaches the final else and ends the scan.
            if (name == "$match" && !sawMatch && sort.ElementCount == 0
                && stage[0] is BsonDocument match)
            {
                filter = match;
                sawMatch = true;
            }
            else if (name == "$sort" && sort.ElementCount == 0 && stage[0] is BsonDocument keys)
            {
                sort = keys;
            }
            else if (name is "$limit" or "$skip" or "$project")
            {
                // A later $match or $sort works on the cut or reshaped stream, which no index
                // serves, so the leading run ends here.
                break;
            }
            else
            {
                break;
            }
        }

        return (filter, sort);
    }

    /// <summary>The mongosh-style rendering that shape columns and query-shape titles use.</summary>
    public static string Display(BsonValue value)
    {
        var text = new StringBuilder();
        Write(text, value);
        return text.ToString();
    }

    private static void Write(StringBuilder text, BsonValue value)
    {
        switch (value)
        {
            case BsonDocument doc:
                text.Append('{');
                var first = true;
                foreach (var element in doc)
                {
                    if (!first)
                    {
                        text.Append(", ");
                    }

                    first = false;
                    // Names that are not identifiers are quoted as JSON strings: a-b is written
                    // "a-b", while the dotted path a.b is written bare. An empty name is quoted.
                    text.Append(IsIdentifier(element.Name) ? element.Name : BsonFormat.ToJson(new BsonString(element.Name), false));
                    text.Append(": ");
                    Write(text, element.Value);
                }

                text.Append('}');
                break;
            case BsonArray arr:
                text.Append('[');
                for (var i = 0; i < arr.Count; i++)
                {
                    if (i > 0)
                    {
                        text.Append(", ");
                    }

                    Write(text, arr[i]);
                }

                text.Append(']');
                break;
            // Placeholders are written bare, giving {a: ?} rather than {a: "?"}.
            case BsonString { Value: "?" }:
                text.Append('?');
                break;
            default:
                text.Append(BsonFormat.ToJson(value, false));
                break;
        }
    }

    /// <summary>
    /// '$' and '.' count as identifier characters, so operators and dotted paths render unquoted.
    /// </summary>
    private static bool IsIdentifier(string name) => name.Length > 0
        && (char.IsLetter(name[0]) || name[0] is '$' or '_')
        && name.All(c => char.IsLetterOrDigit(c) || c is '$' or '.' or '_');
}
