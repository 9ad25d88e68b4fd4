/*
 * Three grouping choices; with no explicit values, Collection is 0 and so the default.
 */
namespace BririFen.Services.Backup;

public enum SizeGrouping
{
    Collection,
    Database,
    NamePattern
}
