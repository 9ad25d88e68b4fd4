namespace BririFen.ViewModels.Tabs;

/// <summary>A target that already exists, as the collision prompt shows it; ExistingDocuments is null when it could not be counted.</summary>
public sealed record CopyCollision(string Source, string Target, bool IsView, long? ExistingDocuments, int RemainingCollisions);

/// <summary>The answer to a collision: the action and whether every later collision of the job gets it too.</summary>
public sealed record CollisionDecision(CollisionAction Action, bool ApplyToAll);
