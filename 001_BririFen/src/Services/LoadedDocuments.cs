using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// Turns RawBsonDocuments from a driver cursor into BsonDocuments, plus a
/// cursor drain helper.
///
/// For:  small docs are fully materialized, so the app gets a BsonDocument
///       it can mutate freely. Large docs get their top-level elements
///       copied into a new BsonDocument; nested values stay as they come
///       from the raw document.
///
/// ToListAsync: drains a cursor into BsonDocuments, converting each one
///       with For. Built on MoveNextAsync; the cursor is disposed when done.
/// </summary>
public static class LoadedDocuments
{
    /// <summary>Raw size in bytes from which a document is no longer fully
    /// materialized. Below this we pay for full materialization; above, we
    /// only copy the top-level elements.</summary>
    public const int LazyFromBytes = 256 * 1024; // 256 KB

    /// <summary>Drain a RawBsonDocument cursor into BsonDocuments, converting
    /// each raw doc with <see cref="For"/>. The cursor is disposed at the
    /// end.</summary>
    public static async Task<List<BsonDocument>> ToListAsync(
        IAsyncCursor<RawBsonDocument> cursor,
        CancellationToken ct)
    {
        var docs = new List<BsonDocument>();
        using (cursor)
        {
            // An empty cursor yields an empty list. If ct is cancelled, the exception propagates,
            // the partial list is dropped, and the cursor is still disposed.
            while (await cursor.MoveNextAsync(ct))
            {
                // AddRange enumerates the lazy Select at once, so every document in this batch is
                // converted before the next MoveNextAsync replaces Current.
                docs.AddRange(cursor.Current.Select(For));
            }
        }
        return docs;
    }

    /// <summary>
    /// A null raw throws when Slice is read.
    /// </summary>
    public static BsonDocument For(RawBsonDocument raw)
    {
        BsonDocument materialized;
        // Strict less-than: a document of exactly 262144 bytes (256 * 1024) takes the top-level
        // copy path.
        if (raw.Slice.Length < LazyFromBytes)
        {
            // Small enough that full materialization is cheap, and the app may
            // mutate the result. The raw document is disposed afterwards.
            using (raw)
            {
                materialized = raw.Materialize(BsonBinaryReaderSettings.Defaults);
            }
        }
        else
        {
            // Large doc: copy the top-level elements only, keeping duplicate
            // names as they are.
            var doc = new BsonDocument(allowDuplicateNames: true);
            doc.AddRange(raw.Elements);
            return doc;
        }
        return materialized;
    }
}
