using BririFen.Models;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>One replica set member as replSetGetStatus lists it.</summary>
public sealed record ReplicaMember(string Host, ReplicaRole Role);

public sealed record ReplicaSetInfo(IReadOnlyList<ReplicaMember> Members);

/// <summary>Reads a replica set's members and a server's version, and builds direct clients to one member.</summary>
public static class ReplicaSetInspector
{
    // A probe fails fast so one unreachable member cannot hold up the others.
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LongLivedTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The members with their roles; null when the server is no replica set member (standalone, mongos)
    /// or may not run replSetGetStatus.</summary>
    public static async Task<ReplicaSetInfo?> ReadAsync(IMongoClient client, CancellationToken ct)
    {
        BsonDocument status;
        try
        {
            status = await client.GetDatabase("admin")
                .RunCommandAsync<BsonDocument>(new BsonDocument("replSetGetStatus", 1), cancellationToken: ct);
        }
        catch (MongoCommandException)
        {
            // NoReplicationEnabled on a standalone, CommandNotFound on mongos, Unauthorized without clusterMonitor.
            return null;
        }
        var members = status.GetValue("members", new BsonArray()).AsBsonArray
            .OfType<BsonDocument>()
            .Select(m => new ReplicaMember(m.GetValue("name", "").AsString, RoleOf(m)))
            .ToList();
        return new ReplicaSetInfo(members);
    }

    // Member states: 1 PRIMARY, 2 SECONDARY, 7 ARBITER, 8 DOWN; a member with health 0 is down whatever its state.
    private static ReplicaRole RoleOf(BsonDocument member)
    {
        if (member.TryGetValue("health", out var health) && health.IsNumeric && health.ToDouble() == 0)
            return ReplicaRole.Down;
        return member.GetValue("state", -1).ToInt32() switch
        {
            1 => ReplicaRole.Primary,
            2 => ReplicaRole.Secondary,
            7 => ReplicaRole.Arbiter,
            8 => ReplicaRole.Down,
            _ => ReplicaRole.Unknown,
        };
    }

    /// <summary>
    /// Settings for a client straight to one member (host:port), with the connection's credentials and TLS.
    /// A probe fails within seconds; a long-lived client (one a tab keeps watching with) waits as long as
    /// the connection's own client.
    /// </summary>
    public static MongoClientSettings DirectProbe(SavedConnection connection, string host, bool longLived = false)
    {
        var settings = MongoClients.CreateSettings(connection, longLived ? LongLivedTimeout : ProbeTimeout);
        // An SRV string would look up the whole seed list again; one member is named directly.
        settings.Scheme = MongoDB.Driver.Core.Configuration.ConnectionStringScheme.MongoDB;
        settings.Servers = [MongoServerAddress.Parse(host)];
        settings.ReplicaSetName = null;
        settings.DirectConnection = true;
        return settings;
    }

    /// <summary>The server's version as buildInfo reports it, e.g. "8.0.4"; null when it names none.</summary>
    public static async Task<string?> ServerVersionAsync(IMongoClient client, CancellationToken ct)
    {
        var info = await client.GetDatabase("admin")
            .RunCommandAsync<BsonDocument>(new BsonDocument("buildInfo", 1), cancellationToken: ct);
        return info.GetValue("version", BsonNull.Value) is BsonString version ? version.Value : null;
    }
}
