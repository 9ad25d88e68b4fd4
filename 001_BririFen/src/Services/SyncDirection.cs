/*
 * Two direction values; LeftToRight is 0, the default for an unset direction.
 */
namespace BririFen.Services;

public enum SyncDirection
{
    LeftToRight,
    RightToLeft
}
