using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// Empties a collection without deleting its documents one by one. It creates an empty collection with
/// the same options and index definitions under a temporary name. It then renames the temporary collection
/// over the original with <c>renameCollection</c> and <c>dropTarget</c>. If any step fails, the temporary
/// collection is dropped and the original is left untouched.
/// </summary>
public static class CollectionEmptier
{
    /// <summary>
    /// Document count from which emptying by swap is preferred over deleting documents.
    /// </summary>
    public const long SwapFrom = 100_000;

    /// <summary>
    /// Why a collection cannot be emptied with <see cref="EmptyBySwapAsync"/>, or null if it can.
    /// </summary>
    public static async Task<string?> CannotSwapAsync(IMongoDatabase db, string name, CancellationToken ct = default)
    {
        if (name.StartsWith("system.", StringComparison.Ordinal))
        {
            return "a system collection";
        }

        var info = await MongoCopier.GetCollectionInfoAsync(db, name, ct);
        if (info is null)
        {
            return "the collection does not exist";
        }

        // A missing type field counts as an ordinary collection.
        var type = info.GetValue("type", "collection").AsString;
        if (type != "collection")
        {
            return type switch
            {
                "view" => "a view",
                "timeseries" => "a time series collection",
                _ => $"a {type} collection",
            };
        }

        if (Options(info).Contains("encryptedFields"))
        {
            return "an encrypted collection";
        }

        var hello = await db.Client.GetDatabase("admin").RunCommandAsync<BsonDocument>(new BsonDocument("hello", 1), cancellationToken: ct);
        if (hello.GetValue("msg", "").ToString() == "isdbgrid")
        {
            // Connected through mongos: the collection is in a sharded cluster.
            return "a collection in a sharded cluster";
        }

        return null;
    }

    /// <summary>
    /// Empty the collection by copying its definition and indexes into a temporary collection, then
    /// renaming the temporary over the original. Returns the number of indexes on the emptied collection.
    /// Throws if the copy fails - in that case the original collection is unchanged.
    /// </summary>
    public static async Task<int> EmptyBySwapAsync(IMongoDatabase db, string name, CancellationToken ct = default)
    {
        // Checked again because the collection may have gone since CannotSwapAsync.
        var info = await MongoCopier.GetCollectionInfoAsync(db, name, ct)
                   ?? throw new InvalidOperationException($"The collection {name} does not exist.");

        // Read the index definitions before touching anything.
        var indexes = await (await db.GetCollection<BsonDocument>(name).Indexes.ListAsync(ct)).ToListAsync(ct);
        // The eight hex digits of a new GUID keep repeated runs apart, for example "orders"
        // becomes "orders.empty-3f9a1c2b".
        var temp = name + ".empty-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // The empty copy is created with the original's options.
            await db.RunCommandAsync<BsonDocument>(
                new BsonDocument("create", temp).AddRange(Options(info)), cancellationToken: ct);
            var error = await MongoCopier.CreateIndexesAsync(db, temp, indexes, ct);
            if (error is not null)
            {
                throw new InvalidOperationException(error);
            }

            // Index-for-index, not count-for-count: every original index name must exist on the copy.
            var created = await (await db.GetCollection<BsonDocument>(temp).Indexes.ListAsync(ct)).ToListAsync(ct);
            // Except compares names only and ignores extras, so indexes present only on the copy,
            // such as the default _id index, never cause a failure.
            var missing = indexes.Select(i => i["name"].AsString).Except(created.Select(i => i["name"].AsString)).ToList();
            if (missing.Count > 0)
            {
                throw new InvalidOperationException(
                    $"The empty copy is missing the indexes {string.Join(", ", missing)}.");
            }

            // dropTarget lets the server drop the original and adopt its name in one command.
            var database = db.DatabaseNamespace.DatabaseName;
            // renameCollection runs against admin and takes full "database.collection" names, so
            // both sides are prefixed with the database name.
            await db.Client.GetDatabase("admin").RunCommandAsync<BsonDocument>(new BsonDocument
            {
                ["renameCollection"] = $"{database}.{temp}",
                ["to"] = $"{database}.{name}",
                ["dropTarget"] = true,
            }, cancellationToken: ct);

            // Counted on the copy before the rename, which the renamed collection keeps.
            return created.Count;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The copy may not exist if create failed. A failing drop must not replace the error
            // being reported.
            try
            {
                await db.DropCollectionAsync(temp, CancellationToken.None);
            }
            catch (MongoException)
            {
                // Best effort - the temporary collection is otherwise simply left on its own.
            }

            // The original exception stays as the inner exception. Rename is the last step, so a
            // failure anywhere leaves the original in place.
            throw new InvalidOperationException("The collection was not emptied, nothing was deleted. " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Without an options field, create receives no extra settings.
    /// </summary>
    private static BsonDocument Options(BsonDocument info)
        => info.GetValue("options", new BsonDocument()).AsBsonDocument;
}
