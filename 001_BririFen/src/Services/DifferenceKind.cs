/*
 * Three kinds of difference; OnlyLeft is 0, so an unset kind reads as OnlyLeft.
 */
namespace BririFen.Services;

public enum DifferenceKind
{
    OnlyLeft,
    OnlyRight,
    Different
}
