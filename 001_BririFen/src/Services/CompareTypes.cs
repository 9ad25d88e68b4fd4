using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// A field that has a different value in the two documents.
/// </summary>
public sealed record FieldDifference(string Path, BsonValue Left, BsonValue Right);

/// <summary>
/// One differing document. <see cref="Fields"/> lists the differing field paths (at most
/// <see cref="MaxListedFields"/>); <see cref="FieldCount"/> is the actual number.
/// </summary>
public sealed class DocumentDifference
{
    /// <summary>
    /// Upper bound for the Fields list; FieldCount keeps the full number.
    /// </summary>
    public const int MaxListedFields = 20;

    public DocumentDifference(DifferenceKind kind, BsonValue id, IReadOnlyList<string> fields, int fieldCount)
    {
        Kind = kind;
        Id = id;
        Fields = fields;
        FieldCount = fieldCount;
    }

    public DifferenceKind Kind { get; }
    public BsonValue Id { get; }
    public IReadOnlyList<string> Fields { get; }
    public int FieldCount { get; }

    /// <summary>
    /// Any kind other than the two one-sided ones is shown as different.
    /// </summary>
    public string KindText => Kind switch
    {
        DifferenceKind.OnlyLeft => "Only left",
        DifferenceKind.OnlyRight => "Only right",
        _ => "Different",
    };

    /// <summary>
    /// The id is shown through BsonFormat.Display with 200 as its second argument.
    /// </summary>
    public string IdText => BsonFormat.Display(Id, 200);

    /// <summary>
    /// Fields may hold fewer entries than FieldCount; the suffix reports the rest, e.g. 20 listed
    /// of 23 gives " (+3 more)". An empty list yields an empty string even when FieldCount is above
    /// zero.
    /// </summary>
    public string FieldsText => Fields.Count == 0
        ? ""
        : string.Join(", ", Fields) + (FieldCount > Fields.Count ? $" (+{FieldCount - Fields.Count} more)" : "");
}

public sealed class CompareOptions
{
    public BsonDocument Filter { get; init; } = new();
    /// <summary>Top-level fields ignored in the comparison.</summary>
    public IReadOnlySet<string> IgnoredFields { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>Documents per side and batch.</summary>
    public int BatchSize { get; init; } = 5000;
    /// <summary>Approximate limit of BSON bytes per batch.</summary>
    public int MaxBatchBytes { get; init; } = 16 * 1024 * 1024;
    /// <summary>Number of parallel reads per side.</summary>
    public int ReadParallelism { get; init; } = 4;
    /// <summary>Called before a retry, with the retry reason.</summary>
    public Action<string>? Retrying { get; init; }
}

/// <summary>
/// Progress of a compare/sync run. <see cref="Total"/> may be null.
/// </summary>
public record CompareProgress(
    long Read,
    long? Total,
    long OnlyLeft,
    long OnlyRight,
    long Different,
    long Same);

public sealed record CompareResult(long OnlyLeft, long OnlyRight, long Different, long Same)
{
    public long Differences => OnlyLeft + OnlyRight + Different;
    /// <summary>
    /// Same is not part of Differences, so a run with only identical documents gets the short
    /// summary.
    /// </summary>
    public string Summary => Differences == 0
        ? $"Same: {Same:N0} documents, no difference"
        : $"Only left: {OnlyLeft:N0}, only right: {OnlyRight:N0}, different: {Different:N0}, same: {Same:N0}";
}

public sealed record SyncResult(long Inserted, long Replaced, long Deleted, long NotFound)
{
    /// <summary>
    /// Adds each count separately, so totals from several sync batches can be folded into one
    /// result.
    /// </summary>
    public static SyncResult operator +(SyncResult a, SyncResult b) => new(
        a.Inserted + b.Inserted, a.Replaced + b.Replaced, a.Deleted + b.Deleted, a.NotFound + b.NotFound);
}
