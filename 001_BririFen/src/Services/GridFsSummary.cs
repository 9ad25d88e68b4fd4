using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace BririFen.Services;

/// <summary>Aggregate picture of a GridFS bucket: the <c>.files</c> metadata plus the
/// <c>.chunks</c> payload, together with the <c>$collStats</c> output of both collections.</summary>
public sealed record GridFsSummary(
    long Files, long FileBytes, long ChunkSize,
    DateTime? FirstUpload, DateTime? LastUpload,
    IReadOnlyList<GridFsFileInfo> Largest,
    IReadOnlyList<GridFsGroup> Types,
    IReadOnlyList<GridFsGroup> Months,
    BsonDocument FilesStats, BsonDocument ChunksStats)
{
    /// <summary>Fixed per-chunk overhead discounted from the chunk payload.</summary>
    public const long ChunkOverhead = 64;

    /// <summary>
    /// Chunk count comes from the chunks collection's reported "count", not from file sizes, so
    /// orphaned chunks still add overhead. With the 64-byte overhead, 1,000 chunks discount 64,000
    /// bytes in UnexplainedChunkBytes. The other storage figures below follow the same pattern:
    /// each one is read from a single named field of the collection statistics. DiskBytes and
    /// UnexplainedChunkBytes build on them, so renaming any of these stat keys changes both. Files
    /// are not counted here.
    /// </summary>
    public long Chunks => MongoStats.Long(ChunksStats, "count");
    /// <summary>Chunk payload exactly as stored.</summary>
    public long ChunkData => MongoStats.Long(ChunksStats, "size");
    /// <summary>What the chunks occupy on disk, before index overhead.</summary>
    public long ChunkStorage => MongoStats.Long(ChunksStats, "storageSize");
    /// <summary>The <c>.files</c> collection's own storage — metadata, no payload.</summary>
    public long MetadataStorage => MongoStats.Long(FilesStats, "storageSize");
    /// <summary>Index size of both collections.</summary>
    public long IndexBytes => MongoStats.Long(FilesStats, "totalIndexSize") + MongoStats.Long(ChunksStats, "totalIndexSize");
    /// <summary>Free storage reported by both collections.</summary>
    public long FreeBytes => MongoStats.Long(FilesStats, "freeStorageSize") + MongoStats.Long(ChunksStats, "freeStorageSize");
    /// <summary>The <c>.files</c> data size plus the chunk payload.</summary>
    public long DataBytes => MongoStats.Long(FilesStats, "size") + ChunkData;

    /// <summary>Bytes the bucket occupies on disk: the chunks as stored, the metadata, and the indexes.</summary>
    public long DiskBytes => ChunkStorage + MetadataStorage + IndexBytes;

    /// <summary>Chunk payload left over once the file bytes and each chunk's fixed overhead are discounted;
    /// never below 0.</summary>
    public long UnexplainedChunkBytes =>
        Math.Max(0, ChunkData - FileBytes - Chunks * ChunkOverhead);
}
