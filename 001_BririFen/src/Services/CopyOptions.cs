using MongoDB.Bson;

namespace BririFen.Services;

/// <summary>Outcome counters from one copy, plus any warnings worth showing afterwards.</summary>
public record CopyResult(long Inserted, long Replaced, long Skipped)
{
    /// <summary>
    /// This is not a constructor parameter, so warnings are added to the list after construction,
    /// as operator + does.
    /// </summary>
    public List<string> Warnings { get; } = [];
    public bool CopiedByServer { get; init; }

    /// <summary>
    /// Inserted always shows, even at zero. Replaced and skipped show only when nonzero, e.g.
    /// "Inserted: 1,200, skipped (already exist): 5".
    /// </summary>
    public string Summary => $"Inserted: {Inserted:N0}"
                             + (Replaced > 0 ? $", replaced: {Replaced:N0}" : "")
                             + (Skipped > 0 ? $", skipped (already exist): {Skipped:N0}" : "");

    /// <summary>
    /// Adds two results field by field, e.g. (10, 2, 0) + (5, 0, 3) gives (15, 2, 3). The sum is a
    /// new record with its own warning list, so neither operand changes.
    /// </summary>
    public static CopyResult operator +(CopyResult a, CopyResult b)
    {
        // The sum counts as server-copied if either part was.
        var result = new CopyResult(a.Inserted + b.Inserted, a.Replaced + b.Replaced, a.Skipped + b.Skipped)
        {
            CopiedByServer = a.CopiedByServer || b.CopiedByServer
        };
        // Warnings from a come before those from b, so adding results in run order keeps the
        // warnings in that order.
        result.Warnings.AddRange(a.Warnings);
        result.Warnings.AddRange(b.Warnings);
        return result;
    }
}

/// <summary>Everything that varies by use: copy, clone, import, pull, seeding with progress.</summary>
public class CopyOptions
{
    /// <summary>Selects which source documents are copied. Empty means all of them.</summary>
    public BsonDocument Filter { get; init; } = [];
    /// <summary>Whether to copy the source collection's indexes.</summary>
    public bool CopyIndexes { get; init; } = true;
    /// <summary>Drop the target collection before copying.</summary>
    public bool DropTarget { get; init; }
    /// <summary>The target is known empty, so don't bother checking for existing documents.</summary>
    public bool TargetIsNew { get; init; }
    public ExistingDocuments ExistingDocuments { get; init; }
    public int BatchSize { get; init; } = 1000;
    /// <summary>Upper bound on one batch, leaving headroom under MongoDB's 48 MB message limit.</summary>
    public int MaxBatchBytes { get; init; } = 16 * 1024 * 1024;
    public int ReadParallelism { get; init; } = 4;
    public int WriteParallelism { get; init; } = 3;
    /// <summary>Indexes to create on the target, for when we copied less than the whole source collection.</summary>
    public IReadOnlyList<BsonDocument>? Indexes { get; init; }
    /// <summary>The source database's version and wire protocol, for deciding whether server-side copy is possible.</summary>
    public BsonDocument? SourceInfo { get; init; }
    /// <summary>Caps the write pool shared by copies running concurrently.</summary>
    public SemaphoreSlim? WriteLimiter { get; init; }
    /// <summary>Both databases on the same server, so whole-collection copy can be the server's job.</summary>
    public bool SameServer { get; init; }
    /// <summary>Known total document count, for progress. Null when we can't say.</summary>
    public long? Total { get; init; }
    /// <summary>Tell the caller a batch failed and is being retried, so it can log it.</summary>
    public Action<string>? Retrying { get; init; }
}
