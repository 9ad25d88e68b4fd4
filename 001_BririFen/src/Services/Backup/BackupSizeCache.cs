using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BririFen.Services.Backup;

/// <summary>BackupSizeCache — memorises one size scan per backup. The stored file's path, size and modification time
/// form the key, so the same backup short-circuits later opens; a replaced or freshly completed archive changes
/// them and stops resolving to the old entry. Unreadable housekeeping is a miss rather than an alert.
/// Evictions keep the most recently touched entries.</summary>
public static class BackupSizeCache
{
    private const int Version = 1;
    private const int MaxEntries = 200;

    private static string Directory => Path.Combine(AppPaths.DataDirectory, "BackupSizes");

    private static string FileOf(string location, long stored, DateTime modified)
    {
        // Case is folded so paths differing only in letter case share one entry. Size and ticks
        // make a replaced or rewritten archive miss. The first 24 hex digits keep 96 bits of the
        // hash.
        string key = $"{Path.GetFullPath(location).ToUpperInvariant()}|{stored}|{modified.Ticks}";
        return Path.Combine(Directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant()[..24] + ".json");
    }

    public static BackupSizes? TryLoad(string location)
    {
        try
        {
            (long stored, DateTime modified) = BackupSizes.StoredSize(location);
            string file = FileOf(location, stored, modified);
            if (!File.Exists(file)) return null;
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(file));
            // Bump Version whenever Entry or Item change shape, so older files are ignored.
            if (entry is null || entry.Version != Version) return null;
            // Save evicts by last write time, so touching a hit keeps a often reopened backup
            // among the newest 200 instead of letting it age out from its first save.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow);   //  recency for the eviction
            // An unknown format name makes Enum.Parse throw ArgumentException, which the filter
            // below turns into a miss.
            return BackupSizes.Cached(location, Enum.Parse<DumpFormat>(entry.Format), entry.Gzip, stored, modified,
                entry.Namespaces.Select(n => new NamespaceSize { Database = n.Database, Collection = n.Collection, Type = n.Type,
                    Indexes = n.Indexes, Documents = n.Documents, Bytes = n.Bytes, LargestDocument = n.LargestDocument }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;   //  a broken cache entry is a miss, never an alert
        }
    }

    /// <summary>Persists a freshly completed scan; a partial one (failed or cancelled) is never remembered.</summary>
    public static void Save(BackupSizes sizes)
    {
        // A result loaded from the cache is not rewritten.
        if (!sizes.Scanned || sizes.FromCache || sizes.Namespaces.Any(n => n.Incomplete)) return;
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var entry = new Entry(Version, Path.GetFullPath(sizes.Location), sizes.Format.ToString(), sizes.Gzip,
                sizes.StoredBytes, sizes.Modified,
                sizes.Namespaces.Select(n => new Item(n.Database, n.Collection, n.Type, n.Indexes, n.Documents, n.Bytes, n.LargestDocument)).ToList());
            File.WriteAllText(FileOf(sizes.Location, sizes.StoredBytes, sizes.Modified), JsonSerializer.Serialize(entry));
            // Runs after the write so the new entry counts among the kept 200; with 201 files, the
            // oldest one is deleted.
            foreach (FileInfo stale in new DirectoryInfo(Directory).EnumerateFiles("*.json")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(MaxEntries))
                stale.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            //  a cache that will not write costs only a rescan next time
        }
    }

    private sealed record Entry(int Version, string Location, string Format, bool Gzip, long Stored,
        DateTime Modified, List<Item> Namespaces);

    private sealed record Item(string Database, string Collection, string Type, int Indexes, long Documents, long Bytes, long LargestDocument);
}
