using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>A database user and the roles granted to it, each as (role, database).</summary>
public sealed record MongoUser(string Name, IReadOnlyList<(string Role, string Db)> Roles);

/// <summary>The users of a database, through the usersInfo, createUser and dropUser commands.</summary>
public static class MongoUsers
{
    /// <summary>The built-in roles a user can be given, database roles first.</summary>
    public static IReadOnlyList<string> BuiltInRoles { get; } =
    [
        "read", "readWrite", "dbAdmin", "dbOwner", "userAdmin",
        "readAnyDatabase", "readWriteAnyDatabase", "userAdminAnyDatabase", "dbAdminAnyDatabase",
        "clusterMonitor", "clusterManager", "clusterAdmin", "hostManager", "backup", "restore", "root",
    ];

    // Roles the server defines only on the admin database: granted on any other database they
    // name a role that does not exist.
    static readonly HashSet<string> AdminOnly = new(StringComparer.Ordinal)
    {
        "readAnyDatabase", "readWriteAnyDatabase", "userAdminAnyDatabase", "dbAdminAnyDatabase",
        "clusterMonitor", "clusterManager", "clusterAdmin", "hostManager", "backup", "restore", "root",
        "__system", "searchCoordinator", "directShardOperations",
    };

    public static bool IsAdminOnly(string role) => AdminOnly.Contains(role);

    /// <summary>The users defined on the database, sorted by name.</summary>
    public static async Task<List<MongoUser>> ListAsync(IMongoDatabase db, CancellationToken ct = default)
    {
        var reply = await db.RunCommandAsync<BsonDocument>(new BsonDocument("usersInfo", 1), cancellationToken: ct);
        return reply["users"].AsBsonArray.Select(u => u.AsBsonDocument)
            .Select(u => new MongoUser(u["user"].AsString,
                u.GetValue("roles", new BsonArray()).AsBsonArray
                    .Select(r => (r["role"].AsString, r["db"].AsString)).ToList()))
            .OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static Task CreateUserAsync(IMongoDatabase db, string user, string password,
        IEnumerable<(string Role, string Db)> roles, CancellationToken ct = default)
    {
        var command = new BsonDocument
        {
            ["createUser"] = user,
            ["pwd"] = password,
            ["roles"] = new BsonArray(roles.Select(r => new BsonDocument { ["role"] = r.Role, ["db"] = r.Db })),
        };
        return db.RunCommandAsync<BsonDocument>(command, cancellationToken: ct);
    }

    public static Task DropUserAsync(IMongoDatabase db, string user)
        => db.RunCommandAsync<BsonDocument>(new BsonDocument("dropUser", user));
}
