namespace BririFen.Services.Backup;

/// <summary>How a backup is stored: a folder made by <c>mongodump --out</c>, or one archive file.</summary>
public enum DumpFormat { Folder, Archive }

/// <summary>What a namespace of a backup holds; only Collection is data for the sizes.</summary>
public enum DumpNamespaceKind { Collection, View, TimeSeries, System, Users, Roles, AuthVersion }

/// <summary>Names as mongodump writes them into file names.</summary>
public static class DumpNames
{
    /// <summary>
    /// mongodump percent-encodes a name for the file system ("my/coll" is written as "my%2Fcoll",
    /// "my coll" as "my%20coll"), so the file name is decoded back. A '+' stays a '+', and a '%'
    /// not followed by two hex digits - a dump older than the encoding - is kept as it is.
    /// </summary>
    public static string Unescape(string name) => Uri.UnescapeDataString(name);
}

/// <summary>The archive is password protected and no password, or a wrong one, was given.</summary>
public class BackupPasswordException(string message) : Exception(message);
