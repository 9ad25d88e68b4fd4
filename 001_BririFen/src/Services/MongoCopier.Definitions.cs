using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>Collection definitions: their listCollections entry and their indexes.</summary>
public static partial class MongoCopier
{
    /// <summary>The collection's listCollections entry (type, options), or null when it does not exist.</summary>
    public static async Task<BsonDocument?> GetCollectionInfoAsync(IMongoDatabase db, string name, CancellationToken ct)
    {
        var options = new ListCollectionsOptions { Filter = new BsonDocument("name", name) };
        using var cursor = await db.ListCollectionsAsync(options, ct);
        return await cursor.FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Creates the indexes (listIndexes entries) on the collection in one createIndexes command.
    /// Returns the server's error text, or null when they were created.
    /// </summary>
    public static async Task<string?> CreateIndexesAsync(IMongoDatabase db, string collection,
        IEnumerable<BsonDocument> indexes, CancellationToken ct)
    {
        // The _id index comes with the collection; "ns" (older servers) is not accepted back.
        var specs = indexes.Where(i => i.GetValue("name", "").AsString != "_id_")
            .Select(i => new BsonDocument(i.Where(e => e.Name != "ns")))
            .ToList();
        if (specs.Count == 0) return null;
        try
        {
            await db.RunCommandAsync<BsonDocument>(new BsonDocument
            {
                ["createIndexes"] = collection,
                ["indexes"] = new BsonArray(specs),
            }, cancellationToken: ct);
            return null;
        }
        catch (MongoCommandException ex)
        {
            return MongoClients.DescribeError(ex);
        }
    }
}
