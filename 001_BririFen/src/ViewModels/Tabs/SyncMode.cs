/*
 * Four sync modes; SelectedDocuments is 0, so it is the default of an unset mode.
 */
namespace BririFen.ViewModels.Tabs;

public enum SyncMode
{
    SelectedDocuments,
    AllDifferences,
    CopyCollection,
    DropCollection
}
