namespace BririFen.Services;

/// <summary>
/// One member asked for its statistics: its host (or "server" for a standalone), its role, and why it
/// did not answer (null when it did). Label is the member as shown in the view.
/// </summary>
public sealed record IndexUsageSource(string Name, ReplicaRole Role, string? Error)
{
    public required string Label { get; init; }
}
