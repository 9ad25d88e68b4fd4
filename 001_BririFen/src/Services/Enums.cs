namespace BririFen.Services;

/// <summary>How a dashboard rates a finding; ordered, so the worst sorts last by value.</summary>
public enum Severity { Ok, Info, Notice, Warning, Critical }

public enum ServerStatusLevel { Checking, NotChecked, Ok, Warning, Unreachable }

/// <summary>
/// How a reader walks a collection: by _id (resumable from the last id), in natural order
/// (capped collections, resumed by skipping), or once (neither can resume).
/// </summary>
public enum ReadOrder { ById, Natural, Once }

/// <summary>A replica set member's role as replSetGetStatus reports it.</summary>
public enum ReplicaRole { Unknown, Primary, Secondary, Arbiter, Down }
