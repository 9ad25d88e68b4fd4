using MongoDB.Bson;
using MongoDB.Driver;
using BririFen.Models;

namespace BririFen.Services;

public sealed class QueryAdvisorSession(SavedConnection connection, IMongoClient client) : IDisposable
{
    private readonly IMongoClient _client = client;
    private readonly Dictionary<string, SlowQuerySample> _samples = new(StringComparer.Ordinal);
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<BsonDocument>?> _indexes = new(StringComparer.Ordinal);
    private QuerySource _source;

    // Switching the source discards the samples collected from the previous one.
    public QuerySource Source
    {
        get => _source;
        set
        {
            if (_source == value) return;
            _source = value;
            Clear();
        }
    }

    public string? Database { get; init; }

    // getLog RAM only holds the tail of the log; progress beyond what has scrolled out of it is
    // unrecoverable.
    public DateTime? LogReachesBack { get; private set; }

    public int SampleCount => _samples.Count;

    // Members probed in Source, for provenance: what was asked, what spoke, what didn't and why.
    public List<IndexUsageSource> Members { get; } = new();

    // Settings changes and server restarts make earlier samples misleading.
    public void Clear()
    {
        _samples.Clear();
        _seen.Clear();
        LogReachesBack = null;
    }

    // Invalidates one namespace's cached index list, so an index created or dropped since the last
    // Refresh is judged.
    public void InvalidateIndexes(string ns) => _indexes.Remove(ns);

    public async Task<List<QueryShapeStats>> RefreshAsync(CancellationToken ct)
    {
        var targets = await TargetsAsync(ct);
        // Parallel: a member that hangs for the full per-command timeout would otherwise delay
        // the multi-host samples already in hand by that much.
        var batches = new List<(string Member, List<SlowQuerySample> Samples, DateTime? OldestLine)>();
        var errors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (target, token) =>
        {
            try
            {
                List<SlowQuerySample> fresh;
                DateTime? oldest = null;
                switch (_source)
                {
                    case QuerySource.QueryStats:
                        fresh = await QueryStatsSource.ReadAsync(target.Client, target.Source.Name, token);
                        break;
                    case QuerySource.CurrentOp:
                        fresh = await CurrentOpSource.SampleAsync(target.Client, target.Source.Name, token);
                        break;
                    default:
                        // Each member reads against a private copy of the seen set, so _seen is
                        // locked only to copy and to merge back, never across the await.
                        var seen = new HashSet<string>(StringComparer.Ordinal);
                        lock (_seen) seen.UnionWith(_seen);
                        var batch = await SlowQueryLog.ReadAsync(target.Client, target.Source.Name, seen, token);
                        fresh = batch.Samples;
                        oldest = batch.OldestLine;
                        // Merging back after the read means lines one member already consumed are
                        // skipped on later refreshes; two members read in parallel may both count
                        // the same line in this pass.
                        lock (_seen) _seen.UnionWith(seen);
                        break;
                }
                lock (batches) batches.Add((target.Source.Name, fresh, oldest));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lock (errors) errors[target.Source.Name] = Describe(ex);
            }
        });
        // Runs after the parallel loop, so _samples and LogReachesBack are touched from one thread
        // only and need no lock.
        foreach (var (member, fresh, oldest) in batches)
        {
            // Query statistics report running totals, so a member's previous samples are replaced
            // wholesale rather than merged; the member prefix plus "|" matches only that member's
            // identities.
            if (_source == QuerySource.QueryStats)
                foreach (var key in _samples.Keys.Where(k => k.StartsWith(member + "|", StringComparison.Ordinal)).ToList())
                    _samples.Remove(key); // a gone query must not resurface at accumulated elapsed
            foreach (var s in fresh)
                _samples[s.Identity] = s; // merge per member: kept if that member didn't answer
            // Keeps the oldest log line seen across members and refreshes, so LogReachesBack only
            // ever moves earlier until Clear resets it.
            if (oldest is { } o && !(LogReachesBack is { } old && o >= old))
                LogReachesBack = o;
        }
        // Rebuilt on each refresh from the cached targets; the Down members listed during probing
        // have no target and stay.
        Members.RemoveAll(m => m.Role != ReplicaRole.Down);
        foreach (var (source, _) in targets)
        {
            var error = errors.TryGetValue(source.Name, out var e) ? e : null;
            Members.Add(source with { Error = error });
        }
        // Fails only when every member failed; any single answer yields results, with the rest
        // reported through Members. With no targets nothing is thrown.
        if (errors.Count == targets.Count && targets.Count > 0)
            throw new InvalidOperationException(errors.Values.First());
        if (_source == QuerySource.QueryStats)
            await CheckQueryStatsCollectingAsync(targets, ct);

        IEnumerable<SlowQuerySample> scope = _samples.Values;
        if (Database != null)
            scope = scope.Where(s => s.Database == Database);
        var stats = QueryShapes.Group(scope);
        // A namespace may be gone by now (dropped is the most common reason to mine); absence is a
        // valid answer, so a list that cannot be read collects nothing rather than failing.
        await LoadIndexesAsync(stats.Select(g => g.Shape.Namespace).Distinct(StringComparer.Ordinal), ct);
        foreach (var group in stats)
            group.Advice = IndexAdvisor.Advise(group, _indexes.GetValueOrDefault(group.Shape.Namespace));
        return stats;
    }

    // Null: unknown (permissions). internalQueryStatsRateLimit=0 means the collecting was switched
    // off — from then on $queryStats sees nothing.
    public bool? QueryStatsCollecting { get; private set; }

    private async Task CheckQueryStatsCollectingAsync(List<(IndexUsageSource Source, IMongoClient Client)> targets, CancellationToken ct)
    {
        try
        {
            // Asks the first member that answered this refresh; if none did, the default tuple has
            // a null Client and the check is skipped, leaving the previous value.
            var target = targets.FirstOrDefault(t => Members.Any(m => m.Name == t.Source.Name && m.Error == null));
            if (target.Client == null) return;
            var reply = await target.Client.GetDatabase("admin")
                .RunCommandAsync<BsonDocument>(
                    new BsonDocument { { "getParameter", 1 }, { "internalQueryStatsRateLimit", 1 } }, cancellationToken: ct);
            // A missing parameter reads as -1 and so counts as collecting; only an explicit 0
            // means switched off.
            QueryStatsCollecting = reply.GetValue("internalQueryStatsRateLimit", -1).ToInt64() != 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            QueryStatsCollecting = null;
        }
    }

    public async Task<BsonDocument> ExplainAsync(QueryShapeStats stats, CancellationToken ct)
    {
        var example = stats.Example ?? throw new InvalidOperationException("No example of the query.");
        // Explaining on a secondary where one exists keeps the extra query load off the primary.
        return await IndexAdvisor.ExplainAsync(_client.WithReadPreference(ReadPreference.SecondaryPreferred), example, ct);
    }

    public IReadOnlyList<BsonDocument>? IndexesOf(string ns) => _indexes.GetValueOrDefault(ns);

    // Per-member clients kept for later-member probes — owned, released on Dispose. Probe once
    // per session: the member set stays valid for the dialog's lifetime.
    private readonly List<IDisposable> _owned = new();
    // Cached for the session: re-probing every refresh would stall it for a down member's whole
    // connect timeout.
    private List<(IndexUsageSource Source, IMongoClient Client)>? _targets;

    // Replica set → one target per queryable member (Down ones still listed, probe skipped).
    // Standalone → just the user's own connection, which we must not dispose.
    private async Task<List<(IndexUsageSource Source, IMongoClient Client)>> TargetsAsync(CancellationToken ct)
    {
        // Once probed, the member list and its clients stay for the session, even if the topology
        // changes.
        if (_targets != null)
            return _targets;
        var targets = new List<(IndexUsageSource, IMongoClient)>();
        var rs = await ReplicaSetInspector.ReadAsync(_client, ct);
        // A one-member set is treated like a standalone and queried through the user's own client.
        if (rs is { Members.Count: > 1 } replicaSet)
        {
            // Arbiters hold no data and are never probed.
            foreach (var m in replicaSet.Members.Where(m => m.Role != ReplicaRole.Arbiter))
            {
                var source = new IndexUsageSource(m.Host, m.Role, null) { Label = IndexUsage.Label(m.Host, m.Role) };
                if (m.Role == ReplicaRole.Down)
                {
                    // Listed, but no connection attempt — it is not there (anymore).
                    Members.Add(source with { Error = "not reachable" });
                    continue;
                }
                // Each member gets its own direct client with a short connect timeout, so one
                // unreachable host cannot hold the others up for the driver's default timeout.
                var c = MongoClients.Create(ReplicaSetInspector.DirectProbe(connection, m.Host), ConnectTimeout);
                _owned.Add(c);
                targets.Add((source, c));
            }
            return _targets = targets;
        }
        // The user's own client is not added to _owned, so Dispose leaves it open.
        targets.Add((new IndexUsageSource("server", ReplicaRole.Unknown, null) { Label = "server" }, _client));
        return _targets = targets;
    }

    private async Task LoadIndexesAsync(IEnumerable<string> namespaces, CancellationToken ct)
    {
        foreach (var ns in namespaces)
        {
            // A null entry from an earlier failure also counts as cached; only InvalidateIndexes
            // makes it be read again.
            if (_indexes.ContainsKey(ns)) continue;
            // A namespace without a dot makes ns[..dot] throw outside the try; the collection part
            // keeps every dot after the first.
            var dot = ns.IndexOf('.'); // namespaces are db.collection
            try
            {
                var cursor = await _client.GetDatabase(ns[..dot])
                    .GetCollection<BsonDocument>(ns[(dot + 1)..])
                    .WithReadPreference(ReadPreference.PrimaryPreferred)
                    .Indexes.ListAsync(ct);
                _indexes[ns] = await cursor.ToListAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _indexes[ns] = null; // unreadable or namespace gone — shapes on it get no recommendations
            }
        }
    }

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    public static string Describe(Exception ex) => ex switch
    {
        MongoCommandException { Code: 13 } => "not allowed for this user (the clusterMonitor role is needed)",
        MongoCommandException { Code: 16436 or 40324 } => "not supported by this server (MongoDB 8.0 or newer)",
        MongoCommandException c when c.Message.Contains("Unrecognized pipeline stage", StringComparison.Ordinal)
            => "not supported by this server (MongoDB 8.0 or newer)",
        MongoCommandException c when c.Message.Contains("$queryStats", StringComparison.Ordinal) && c.Message.Contains("not", StringComparison.Ordinal)
            => "not available on this server (MongoDB 8.0 or newer; on 7.x only Atlas)",
        _ => MongoClients.DescribeError(ex)
    };

    public void Dispose()
    {
        foreach (var c in _owned) c.Dispose();
        _owned.Clear();
    }
}
