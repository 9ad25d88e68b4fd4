/*
 * Builds a status (level, one-line summary, detail lines) for a saved connection from the driver's
 * cluster description, plus a version lookup through ReplicaSetInspector. Get keeps one probe task
 * per connection id, tagged with a settings fingerprint so that an edited connection is probed
 * again. CheckAsync reuses an already open client or builds a short-lived one without credentials.
 * It then waits for the description to settle, fetches the version and hands everything to
 * Summarize. At most eight probes run at once.
 */
namespace BririFen.Services;
using MongoDB.Driver;
using MongoDB.Driver.Core.Servers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BririFen.Models;
using BririFen.Services;
/// <summary>Roles, counts and version of a deployment, as reported by the driver's monitoring (no queries).</summary>
public static class ServerStatusProbe
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan SettleTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan VersionTimeout = TimeSpan.FromSeconds(4);
    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Caps concurrent probes at eight; further callers wait in CheckAsync before any client is
    /// created.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(8);
    /// <summary>
    /// Each entry holds the fingerprint at probe time, the UTC start time and the task, so
    /// freshness counts from when the probe started, not when it finished.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Fingerprint, DateTime At, Task<ServerStatus> Task)> Cache = new();
    /// <summary>Status for a connection, cached; probes an independent client when not connected.</summary>
    public static Task<ServerStatus> Get(SavedConnection connection)
    {
        var fp = Fingerprint(connection);
        // An entry is reused only if the fingerprint matches and the task is either still running
        // or started less than two minutes ago. For example, a probe started at t=0 is reused at
        // t=1:59 and replaced at t=2:00.
        if (Cache.TryGetValue(connection.Id, out var hit) && hit.Fingerprint == fp
            && (!hit.Task.IsCompleted || DateTime.UtcNow - hit.At < CacheTime))
            return hit.Task;
        var task = CheckAsync(connection.Clone());
        // The entry is overwritten without a check, so two callers that both miss start two probes
        // and the later write stays cached.
        Cache[connection.Id] = (fp, DateTime.UtcNow, task);
        return task;
    }
    /// <summary>Drop cached statuses (on disconnect/completion), except in-flight probes.</summary>
    public static void Invalidate()
    {
        // Only finished entries are removed, so running probes keep being shared with later
        // callers.
        foreach (var (key, e) in Cache)
            if (e.Task.IsCompleted) Cache.TryRemove(key, out _);
    }
    private static string Fingerprint(SavedConnection c)
        => MongoClients.Fingerprint(c);
    private static async Task<ServerStatus> CheckAsync(SavedConnection connection)
    {
        // The wait comes before the try, so the finally block releases only a slot that was
        // actually acquired.
        await Gate.WaitAsync();
        // Any exception, including from building settings, becomes a NotChecked status with the
        // described error, so the cached task completes normally.
        try
        {
            // The existing client is borrowed, not disposed, unlike the independent one below.
            var client = MongoClients.TryGetExisting(connection.Id);
            if (client != null) return await CheckAsync(connection, client);
            if (connection.UsesSsh) // a probe can't open a tunnel; reuse the driver's own SSH tunnel when connected
                return new ServerStatus(ServerStatusLevel.NotChecked, "via SSH",
                    new[] { "Checked while connected (the SSH tunnel is open)" });
            var settings = MongoClients.CreateSettings(connection, ConnectTimeout);
            settings.HeartbeatTimeout = ConnectTimeout;
            settings.Credential = null; // the probe needs the handshake only, not a server response to authenticate
            using var independent = new MongoClient(settings);
            return await CheckAsync(connection, independent);
        }
        catch (Exception ex) { return new ServerStatus(ServerStatusLevel.NotChecked, "not checked", new[] { MongoClients.DescribeError(ex) }); }
        finally { Gate.Release(); }
    }
    private static async Task<ServerStatus> CheckAsync(SavedConnection connection, IMongoClient client)
    {
        // Polls every 100 ms for up to five seconds, then summarizes whatever description exists
        // by then.
        var deadline = DateTime.UtcNow + SettleTimeout;
        while (!IsSettled(client.Cluster.Description) && DateTime.UtcNow < deadline) await Task.Delay(100);
        var cluster = client.Cluster.Description;
        string? version = null;
        // The version is fetched only when some server is data-bearing, a mongos or load balanced;
        // otherwise it stays null.
        if (cluster.Servers.Any(s => s.IsDataBearing || s.Type is ServerType.ShardRouter or ServerType.LoadBalanced))
        {
            try
            {
                using var cts = new CancellationTokenSource(VersionTimeout);
                version = await ReplicaSetInspector.ServerVersionAsync(client, cts.Token);
            }
            catch (Exception)
            {
                // A failed version lookup is ignored, except for load-balanced clusters. IsSettled
                // accepts those at once, so this lookup is the only sign that the server answered.
                if (cluster.Type == MongoDB.Driver.Core.Clusters.ClusterType.LoadBalanced)
                    return new ServerStatus(ServerStatusLevel.Unreachable, "unreachable", new[] { "The load balancer did not answer" });
            }
        }
        return Summarize(connection, cluster, version);
    }
    /// <summary>The driver's verdict is ready, settling an initial connection needs a handshake per server.</summary>
    private static bool IsSettled(MongoDB.Driver.Core.Clusters.ClusterDescription cluster)
    {
        if (cluster.Type == MongoDB.Driver.Core.Clusters.ClusterType.LoadBalanced) return true; // single handshake
        // An empty server list never counts as settled, so discovery that finds no hosts waits out
        // the full deadline.
        return cluster.Servers.Count > 0 && cluster.Servers.All(s => s.Type != ServerType.Unknown || s.HeartbeatException != null);
    }
    private static ServerStatus Summarize(SavedConnection connection, MongoDB.Driver.Core.Clusters.ClusterDescription cluster, string? version)
    {
        var servers = cluster.Servers;
        var details = servers.Count == 0
            ? (IReadOnlyList<string>)new[] { "No server found. Check the host name (DNS)" }
            : MongoClients.DescribeServers(cluster, "\n").Split('\n');
        // All() is true on an empty list, so finding no servers yields Unreachable with the DNS
        // hint detail.
        if (cluster.Type != MongoDB.Driver.Core.Clusters.ClusterType.LoadBalanced && servers.All(s => s.Type == ServerType.Unknown))
            return new ServerStatus(ServerStatusLevel.Unreachable, "unreachable", details);
        var parts = new List<string>();
        var level = ServerStatusLevel.Ok;
        switch (cluster.Type)
        {
            case MongoDB.Driver.Core.Clusters.ClusterType.ReplicaSet:
                // Uses the set name from the first server reporting a config, else the text
                // "replica set".
                parts.Add(servers.Select(s => s.ReplicaSetConfig?.Name).FirstOrDefault(n => n != null) ?? "replica set");
                bool direct = MongoUrl.Create(connection.ConnectionString).DirectConnection;
                if (direct && servers.Count == 1)
                {
                    parts.Add(Role(servers[0]));
                    if (servers[0].Type is not (ServerType.ReplicaSetPrimary or ServerType.ReplicaSetSecondary or ServerType.ReplicaSetArbiter))
                        level = ServerStatusLevel.Warning;
                }
                else
                {
                    // With three members (primary, secondary, unknown) the summary reads "<name> ·
                    // 2/3" at Warning; without a primary, "no primary" comes before the count.
                    var healthy = servers.Count(s => s.Type is ServerType.ReplicaSetPrimary or ServerType.ReplicaSetSecondary or ServerType.ReplicaSetArbiter);
                    if (!servers.Any(s => s.Type == ServerType.ReplicaSetPrimary)) parts.Add("no primary");
                    parts.Add($"{healthy}/{servers.Count}");
                    if (parts.Contains("no primary") || healthy < servers.Count) level = ServerStatusLevel.Warning;
                }
                break;
            case MongoDB.Driver.Core.Clusters.ClusterType.Sharded:
                int up = servers.Count(s => s.Type == ServerType.ShardRouter);
                parts.Add("sharded");
                // Two routers both up gives "2 mongos"; one of two gives "1/2 mongos" and Warning.
                parts.Add(up == servers.Count ? $"{up} mongos" : $"{up}/{servers.Count} mongos");
                if (up < servers.Count) level = ServerStatusLevel.Warning;
                break;
            case MongoDB.Driver.Core.Clusters.ClusterType.LoadBalanced:
                parts.Add("load balanced");
                break;
            case MongoDB.Driver.Core.Clusters.ClusterType.Standalone:
                parts.Add("standalone");
                break;
            // Any other cluster type, such as one still being discovered, is reported as not
            // ready.
            default:
                parts.Add("not ready");
                level = ServerStatusLevel.Warning;
                break;
        }
        if (version != null)
        {
            // A version text "newer than X" shows as ">X" in the summary, and its full text is
            // appended to the details.
            var newer = Regex.Match(version, @"^newer than (\S+)");
            parts.Add(newer.Success ? ">" + newer.Groups[1].Value : version);
            if (newer.Success) details = details.Concat(new[] { "MongoDB " + version }).ToArray();
        }
        return new ServerStatus(level, string.Join(" · ", parts), details);
    }
    /// <summary>
    /// Any type other than primary, secondary or arbiter is shown as "not ready".
    /// </summary>
    private static string Role(MongoDB.Driver.Core.Servers.ServerDescription server) => server.Type switch
    {
        ServerType.ReplicaSetPrimary => "primary",
        ServerType.ReplicaSetSecondary => "secondary",
        ServerType.ReplicaSetArbiter => "arbiter",
        _ => "not ready",
    };
}
