using BririFen.ViewModels;

namespace BririFen.Services;

/// <summary>The nodes a dashboard can look at one by one.</summary>
public static class ReplicaNodes
{
    /// <summary>
    /// Each reachable data-bearing member of a replica set by host, labelled with its role; for a
    /// standalone, mongos or one-member set a single entry with an empty name, which stands for
    /// the connection's own client.
    /// </summary>
    public static async Task<List<(string Name, string Label)>> LabelledAsync(ServerNode server)
    {
        ReplicaSetInfo? set;
        try { set = await ReplicaSetInspector.ReadAsync(server.Client, CancellationToken.None); }
        catch (Exception) { set = null; } // unreachable now: the own client reports the error when used
        if (set is not { Members.Count: > 1 })
            return [("", "server")];
        // Arbiters hold no data and down members cannot answer, so neither is offered.
        return set.Members
            .Where(m => m.Role is not (ReplicaRole.Arbiter or ReplicaRole.Down))
            .Select(m => (m.Host, IndexUsage.Label(m.Host, m.Role)))
            .ToList();
    }
}
