using System.Collections;
using MongoDB.Bson;

namespace BririFen.Services;

/// <summary>
/// One aggregated query shape: a concrete query with its bound literal values erased,
/// so `{age: 30}` and `{age: 41}` fold into one shape.
/// </summary>
public sealed class QueryShape
{
    public required string Database { get; init; }
    public required string Collection { get; init; }
    public required string Operation { get; init; }

    /// <summary>Non-null when this is an aggregate pipeline; then the pipeline carries
    /// the shape.</summary>
    public BsonArray? Pipeline { get; init; }

    /// <summary>The erased command document.</summary>
    public required BsonDocument Command { get; init; }

    /// <summary>The normalised query predicate; empty when the operation carries no filter.</summary>
    public BsonDocument Filter { get; init; } = [];

    /// <summary>sort: `{field: 1|-1}` only; empty when the query doesn't sort.</summary>
    public BsonDocument Sort { get; init; } = [];

    /// <summary>Namespace as one searchable string.</summary>
    public string Namespace => Database + "." + Collection;

    /// <summary>Stable identity per (namespace, operation, normalised command).</summary>
    public string Key => Namespace + "|" + Operation + "|" + BsonFormat.ToJson(Command, false);

    /// <summary>The one-line display form: operation then its stages,
    /// e.g. `find {level: null} sort {createdAt: -1}`.
    /// A pipeline shows as `aggregate [{$match: {...}}, {$group: ...}]`.</summary>
    public string Text
    {
        get
        {
            var parts = new List<string> { Operation };
            if (Pipeline is not null)
                parts.Add(QueryShapes.Display(Pipeline));
            else
            {
                // These operations always show their filter, even an empty `{}`, so an unfiltered
                // scan stays visible in the text.
                if (Filter.ElementCount > 0 || Operation is "find" or "count" or "update" or "delete")
                    parts.Add(QueryShapes.Display(Filter));
                if (Sort.ElementCount > 0)
                    parts.Add("sort " + QueryShapes.Display(Sort));
                // These fields are shown in this fixed order when the command has them.
                foreach (var name in new[] { "projection", "limit", "key" })
                {
                    if (Command.TryGetValue(name, out var v))
                        parts.Add(name + " " + QueryShapes.Display(v));
                }
            }
            return string.Join(" ", parts);
        }
    }
}

/// <summary>
/// One row of the per-shape breakdown: a normalised query plus its aggregated timing.
/// </summary>
public sealed class QueryShapeStats(QueryShape shape)
{
    public QueryShape Shape { get; } = shape;

    public long Count { get; set; }
    public double TotalMs { get; set; }
    public double MaxMs { get; set; }

    public long DocsExamined { get; set; }
    public long KeysExamined { get; set; }
    public long Returned { get; set; }
    /// <summary>Any pass used a sort stage.</summary>
    public bool HasSortStage { get; set; }
    public bool UsedDisk { get; set; }

    /// <summary>Window the shape actually occurred in.</summary>
    public DateTime? First { get; set; }
    public DateTime? Last { get; set; }

    /// <summary>Captured plan summary, e.g. <c>IXSCAN { createdAt: -1 }</c>.</summary>
    public string? PlanSummary { get; set; }

    /// <summary>
    /// The ?? binds looser than ||, so the key and document counts only decide when no plan summary
    /// was captured.
    /// </summary>
    public bool IsCollectionScan => PlanSummary?.StartsWith("COLLSCAN", StringComparison.Ordinal) ?? false
        // No key ever examined but documents found: a full-collection read.
        || (PlanSummary is null && KeysExamined == 0 && DocsExamined > 0);

    /// <summary>Examined per returned document; null when nothing was returned.</summary>
    public double? ExaminedPerReturned => Returned > 0
        ? (double)DocsExamined / Returned
        : null;

    /// <summary>Occurrences per cluster member.</summary>
    public Dictionary<string, long> PerMember { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The slowest concrete occurrence, as context for the aggregate.</summary>
    public SlowQuerySample? Example { get; set; }

    /// <summary>
    /// With no occurrences the average is 0 rather than a division by zero.
    /// </summary>
    public double AverageMs => Count == 0 ? 0 : TotalMs / Count;

    public IndexAdvice? Advice { get; set; }

    /// <summary>The shapes folded into this row.</summary>
    public List<QueryShapeStats> Merged { get; } = [];
    public IEnumerable<QueryShape> MergedShapes => Merged.Select(m => m.Shape);

    /// <summary>Numbers only. The identity (Shape) is left as the primary's.</summary>
    public void Merge(QueryShapeStats other)
    {
        Count += other.Count; TotalMs += other.TotalMs; MaxMs = Math.Max(MaxMs, other.MaxMs);
        DocsExamined += other.DocsExamined; KeysExamined += other.KeysExamined; Returned += other.Returned;
        HasSortStage |= other.HasSortStage; UsedDisk |= other.UsedDisk;
        if (other.First is { } f) First = First is null || f < First ? f : First;
        if (other.Last is { } l) Last = Last is null || l > Last ? l : Last;
        foreach (var (k, v) in other.PerMember) PerMember[k] = PerMember.GetValueOrDefault(k) + v;
        // A COLLSCAN summary replaces any other, and a later non-COLLSCAN one never displaces it.
        // Otherwise the first summary seen is kept.
        if (other.PlanSummary is { } p && (PlanSummary is null || p.StartsWith("COLLSCAN", StringComparison.Ordinal)))
            PlanSummary = p;
        if (other.Example is { } ex && (Example is null || Worst(ex) > Worst(Example))) Example = ex;
        // A higher-severity advice replaces the current one, so a merged row shows its most urgent
        // advice.
        if (other.Advice is { } a && (Advice is null || a.Severity > Advice.Severity)) Advice = a;
        // Merged holds only leaf rows. A row that already absorbed others passes on its members
        // rather than itself, so nesting never forms.
        if (other.Merged.Count > 0) Merged.AddRange(other.Merged);
        else Merged.Add(other);
    }

    /// <summary>A sample's worst time: its MaxMs when it reports one, else its duration.</summary>
    static double Worst(SlowQuerySample sample) => sample.MaxMs > 0 ? sample.MaxMs : sample.DurationMs;

    public void Add(SlowQuerySample sample)
    {
        Count += sample.Count;
        TotalMs += sample.DurationMs;
        // A sample may stand for several occurrences, so the worst time is its own MaxMs when it
        // reports one, else its duration. For example, Count 3, DurationMs 90, MaxMs 50 adds 90 to
        // TotalMs and gives a worst of 50.
        MaxMs = Math.Max(MaxMs, Worst(sample));
        DocsExamined += sample.DocsExamined;
        KeysExamined += sample.KeysExamined;
        Returned += sample.Returned;
        HasSortStage |= sample.HasSortStage;
        UsedDisk |= sample.UsedDisk;
        // The earliest and latest sample times bound the window; the first sample sets both.
        First = First is { } f && f < sample.Time ? f : sample.Time;
        Last = Last is { } l && l > sample.Time ? l : sample.Time;
        // Member names are compared case-insensitively, so differently cased names of one member
        // share a count.
        PerMember[sample.Member] = PerMember.GetValueOrDefault(sample.Member) + sample.Count;
        // Same rule as Merge: a collection scan wins over any plan recorded earlier, so the row
        // flags its worst plan.
        if (sample.PlanSummary is { } p && (PlanSummary is null || p.StartsWith("COLLSCAN", StringComparison.Ordinal)))
            PlanSummary = p;
        // The first sample always becomes the example. After that, only a strictly slower one
        // replaces it, by the same worst time.
        if (Example is null || Worst(sample) > Worst(Example))
            Example = sample;
    }
}
