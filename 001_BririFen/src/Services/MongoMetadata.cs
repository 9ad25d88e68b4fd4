using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>
/// Database and collection discovery that stays within the connecting client's
/// own privileges: only what the user may access is listed.
/// </summary>
public static class MongoMetadata
{
    // Metadata commands (listDatabases, listCollections) follow the database's
    // configured read preference, the primary when none is set.
    private static ReadPreference ReadPreferenceOf(IMongoDatabase db) =>
        db.Settings.ReadPreference ?? ReadPreference.Primary;

    /// <summary>
    /// listDatabases — all databases on the server the client may access
    /// (authorizedDatabases).
    /// </summary>
    public static async Task<BsonArray> ListDatabasesAsync(
        IMongoClient client, bool nameOnly, CancellationToken ct = default)
    {
        // listDatabases is accepted only on the admin database, so the command always goes there
        // whatever database the client defaults to.
        var admin = client.GetDatabase("admin");
        var command = new BsonDocument
        {
            ["listDatabases"] = 1,
            ["nameOnly"] = nameOnly,
            ["authorizedDatabases"] = true,
        };
        // Code 2 is retried once, and only when the message names authorizedDatabases; any other
        // failure, and a failure of the second attempt, reaches the caller.
        try
        {
            var result = await admin.RunCommandAsync<BsonDocument>(command,
                ReadPreferenceOf(admin), ct);
            return result["databases"].AsBsonArray;
        }
        catch (MongoCommandException ex) when (ex.Code == 2 &&
            ex.Message.Contains("authorizedDatabases"))
        {
            // Servers that do not know the parameter reject it.
            command.Remove("authorizedDatabases");
            var result = await admin.RunCommandAsync<BsonDocument>(command,
                ReadPreferenceOf(admin), ct);
            return result["databases"].AsBsonArray;
        }
    }

    /// <summary>
    /// Database names, sorted case-insensitively. When listDatabases fails,
    /// the fallback is the known default database, so its own collections
    /// can still be browsed.
    /// </summary>
    public static async Task<List<string>> ListDatabaseNamesAsync(
        IMongoClient client, string? defaultDatabase, CancellationToken ct = default)
    {
        try
        {
            var dbs = await ListDatabasesAsync(client, true, ct);
            // Name-only listing, so each entry carries just its name; the order is
            // case-insensitive, so "Alpha" and "beta" sort as a reader expects.
            return dbs.Select(d => d["name"].AsString)
                .Order(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (MongoCommandException) when (defaultDatabase is not null)
        {
            // Without a default database the command failure propagates, so the caller is never
            // handed an empty list that looks like success.
            return [defaultDatabase];
        }
    }

    /// <summary>
    /// listCollections restricted to what the client may access
    /// (authorizedCollections).
    /// </summary>
    public static async Task<List<CollectionEntry>> ListCollectionsAsync(
        IMongoDatabase db, CancellationToken ct = default)
    {
        // When the cursor is lost while further batches are fetched, the list
        // is re-read from scratch, at most three attempts in total.
        for (var attempt = 1; ; attempt++)
        {
            // Only CursorNotFound is retried, and only on attempts 1 and 2; the third one's
            // failure and every other exception propagate at once.
            try
            {
                return await ListCollectionsOnceAsync(db, ct);
            }
            catch (MongoCommandException ex) when (ex.Code == 43 && attempt < 3) // CursorNotFound
            {
            }
        }
    }

    /// <summary>
    /// A single listCollections attempt across getMore batches.
    /// </summary>
    private static async Task<List<CollectionEntry>> ListCollectionsOnceAsync(
        IMongoDatabase db, CancellationToken ct)
    {
        var result = new List<CollectionEntry>();
        var readPreference = ReadPreferenceOf(db);
        // The large batch size lets most databases arrive entirely in firstBatch, which leaves
        // fewer getMore rounds for the cursor to be lost in.
        var command = new BsonDocument
        {
            ["listCollections"] = 1,
            ["nameOnly"] = true,
            ["authorizedCollections"] = true,
            ["cursor"] = new BsonDocument("batchSize", 100000),
        };
        var response = await db.RunCommandAsync<BsonDocument>(command, readPreference, ct);
        var cursor = response["cursor"].AsBsonDocument;
        Merge(cursor["firstBatch"].AsBsonArray, result);
        var cursorId = cursor["id"].ToInt64();
        var ns = cursor["ns"].AsString;
        // ns is "<database>.<collection>", so the collection part starts one past the database
        // name; for db "shop" and ns "shop.$cmd.listCollections", dot is 5 and the slice is
        // "$cmd.listCollections".
        var dot = db.DatabaseNamespace.DatabaseName.Length + 1;
        var cursorCollection = ns[dot..];
        // A cursor id of 0 means the server has no further batches; a nonzero id is passed to each
        // getMore in turn.
        while (cursorId != 0)
        {
            var more = new BsonDocument
            {
                ["getMore"] = cursorId,
                ["collection"] = cursorCollection,
            };
            response = await db.RunCommandAsync<BsonDocument>(more, readPreference, ct);
            cursor = response["cursor"].AsBsonDocument;
            Merge(cursor["nextBatch"].AsBsonArray, result);
            cursorId = cursor["id"].ToInt64();
        }
        // User collections and views first, system.* last, each alphabetically.
        result.Sort((a, b) => CompareCollectionNames(a.Name, b.Name));
        return result;
    }

    /// <summary>
    /// GridFS buckets from the collection names alone: a <c>&lt;bucket&gt;.files</c>
    /// collection is a bucket only when the matching <c>&lt;bucket&gt;.chunks</c>
    /// collection exists.
    /// </summary>
    public static List<string> FindBuckets(IEnumerable<CollectionEntry> collections)
    {
        // The set is ordinal, so "Fs.files" does not pair with "fs.chunks" and names differing
        // only in case stay distinct.
        var names = collections.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
        // "photos.files" together with "photos.chunks" yields "photos"; "fs.files" without
        // "fs.chunks" yields nothing.
        return names
            .Where(n => n.EndsWith(".files", StringComparison.Ordinal) &&
                names.Contains(n[..^".files".Length] + ".chunks"))
            .Select(n => n[..^".files".Length])
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void Merge(BsonArray batch, List<CollectionEntry> result)
    {
        // Entries lacking a type field are listed as ordinary collections.
        foreach (var doc in batch)
            result.Add(new CollectionEntry(doc["name"].AsString,
                doc.AsBsonDocument.GetValue("type", "collection").AsString));
    }

    /// <summary>
    /// Orders collection names: user collections first, the system
    /// collections (system.*) below them. Case-insensitive within each group.
    /// </summary>
    public static int CompareCollectionNames(string a, string b)
    {
        // The prefix test is ordinal, so "System.x" sorts among the user collections.
        var aSystem = a.StartsWith("system.", StringComparison.Ordinal);
        var bSystem = b.StartsWith("system.", StringComparison.Ordinal);
        return aSystem == bSystem
            ? StringComparer.OrdinalIgnoreCase.Compare(a, b)
            : aSystem ? 1 : -1;
    }

    /// <summary>
    /// Runs a command given as text on the database. Any command document is
    /// accepted as extended JSON; a trailing semicolon is ignored. The command
    /// runs on the primary, inside the session when one is given.
    /// </summary>
    public static async Task<BsonDocument> RunCommandTextAsync(
        IMongoDatabase db, string text, CancellationToken ct = default,
        IClientSessionHandle? session = null)
    {
        // Trimming whitespace first lets "{ ping: 1 }; " lose its semicolon; TrimEnd removes every
        // trailing semicolon, not just one.
        var document = BsonDocument.Parse(text.Trim().TrimEnd(';'));
        return session is null
            ? await db.RunCommandAsync<BsonDocument>(document, ReadPreference.Primary, ct)
            : await db.RunCommandAsync<BsonDocument>(session, document,
                ReadPreference.Primary, ct);
    }
}
