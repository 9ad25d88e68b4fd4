namespace BririFen.Services;

/// <summary>How a replica set member is named where its index usage or load is shown.</summary>
public static class IndexUsage
{
    /// <summary>One letter for the role, a space, then the host: "P db1.example:27017".</summary>
    public static string Label(string host, ReplicaRole role) => role switch
    {
        ReplicaRole.Primary => "P",
        ReplicaRole.Secondary => "S",
        ReplicaRole.Arbiter => "A",
        ReplicaRole.Down => "D",
        _ => "?",
    } + " " + host;
}
