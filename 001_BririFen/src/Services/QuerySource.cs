/*
 * Three source choices; Log is 0, so an unset source reads as Log.
 */
namespace BririFen.Services;

public enum QuerySource
{
    Log,
    QueryStats,
    CurrentOp
}
