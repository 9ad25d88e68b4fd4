/*
 * Six outcome states; Pending is 0, so an unset outcome starts as Pending.
 */
namespace BririFen.ViewModels.Tabs;

public enum CompareOutcome
{
    Pending,
    Same,
    Different,
    OnlyLeft,
    OnlyRight,
    Failed
}
