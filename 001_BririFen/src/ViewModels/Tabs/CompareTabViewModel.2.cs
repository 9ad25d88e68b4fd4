namespace BririFen.ViewModels.Tabs;

/// <summary>
/// Comparison result per record; Pending holds until that record's comparison finishes.
/// </summary>
public enum CompareOutcome
{
    Pending,
    Same,
    Different,
    OnlyLeft,
    OnlyRight,
    Failed
}

public enum SyncMode
{
    SelectedDocuments,
    AllDifferences,
    CopyCollection,
    DropCollection
}
