namespace BririFen.Services;

/// <summary>
/// Kind of difference found between two records in the compared collections.
/// </summary>
public enum DifferenceKind
{
    OnlyLeft,
    OnlyRight,
    Different
}

public enum QuerySource
{
    Log,
    QueryStats,
    CurrentOp
}

public enum SyncDirection
{
    LeftToRight,
    RightToLeft
}
