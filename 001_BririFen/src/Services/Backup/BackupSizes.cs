namespace BririFen.Services.Backup;

/// <summary>
/// The documents of one collection of a backup: counted while the backup is read, so the
/// values grow during a scan and may be read from the UI thread meanwhile.
/// </summary>
public sealed class NamespaceSize
{
    private long _documents;
    private long _bytes;
    private long _largest;
    private volatile bool _incomplete;

    public string Database { get; init; } = "";
    public string Collection { get; init; } = "";
    public string Type { get; init; } = "";
    public int Indexes { get; init; }
    public long Documents { get => Interlocked.Read(ref _documents); init => _documents = value; }
    /// <summary>The uncompressed BSON of the documents.</summary>
    public long Bytes { get => Interlocked.Read(ref _bytes); init => _bytes = value; }
    public long LargestDocument { get => Interlocked.Read(ref _largest); init => _largest = value; }
    /// <summary>The dump of this collection was cut short, so its counts are only a part.</summary>
    public bool Incomplete { get => _incomplete; init => _incomplete = value; }
    public string FullName => Database + "." + Collection;

    /// <summary>Counts one batch; only one reader counts a namespace, so the maximum needs no loop.</summary>
    internal void Add(long documents, long bytes, long largest)
    {
        Interlocked.Add(ref _documents, documents);
        Interlocked.Add(ref _bytes, bytes);
        if (largest > Interlocked.Read(ref _largest)) Interlocked.Exchange(ref _largest, largest);
    }

    internal void MarkIncomplete() => _incomplete = true;
}

/// <summary>
/// The sizes of the collections of one backup: listed when the backup is opened, counted by
/// <see cref="ScanAsync"/> or taken from <see cref="BackupSizeCache"/>.
/// </summary>
public sealed class BackupSizes
{
    private volatile bool _scanned;

    public string Location { get; init; } = "";
    public DumpFormat Format { get; init; }
    public bool Gzip { get; init; }
    /// <summary>The size of the backup on the disk: the archive file, or all files of the folder.</summary>
    public long StoredBytes { get; init; }
    public DateTime Modified { get; init; }
    /// <summary>Every document was read, to the end of every collection.</summary>
    public bool Scanned { get => _scanned; init => _scanned = value; }
    public bool FromCache { get; init; }
    public IReadOnlyList<NamespaceSize> Namespaces { get; init; } = [];

    public long Bytes => Namespaces.Sum(n => n.Bytes);
    public long Documents => Namespaces.Sum(n => n.Documents);

    /// <summary>
    /// The size and the last write time (UTC) of the stored backup. For a folder, the files below it
    /// add up and the newest of them and of the folders counts, so a file added, removed or
    /// rewritten changes the result. A path that does not exist throws FileNotFoundException.
    /// </summary>
    public static (long, DateTime) StoredSize(string location)
    {
        if (File.Exists(location))
            return (new FileInfo(location).Length, File.GetLastWriteTimeUtc(location));
        if (!Directory.Exists(location))
            throw new FileNotFoundException("The backup " + location + " does not exist.");

        var root = new DirectoryInfo(location);
        long bytes = 0;
        var modified = root.LastWriteTimeUtc;
        foreach (var info in root.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            if (info is FileInfo file) bytes += file.Length;
            if (info.LastWriteTimeUtc > modified) modified = info.LastWriteTimeUtc;
        }
        return (bytes, modified);
    }

    /// <summary>A result remembered from an earlier scan: complete, and not to be saved again.</summary>
    public static BackupSizes Cached(string location, DumpFormat format, bool gzip, long stored, DateTime modified,
        IEnumerable<NamespaceSize> namespaces) => new()
    {
        Location = location,
        Format = format,
        Gzip = gzip,
        StoredBytes = stored,
        Modified = modified,
        Scanned = true,
        FromCache = true,
        Namespaces = namespaces.ToList(),
    };

    /// <summary>The collections of an opened backup, with nothing counted yet.</summary>
    public static BackupSizes FromReader(DumpReader reader)
    {
        var (stored, modified) = StoredSize(reader.Location);
        return new BackupSizes
        {
            Location = reader.Location,
            Format = reader.Format,
            Gzip = reader.Gzip,
            StoredBytes = stored,
            Modified = modified,
            // Views, time series and system namespaces have no documents of their own to count.
            Namespaces = reader.Namespaces.Where(n => n.IsData).Select(n => new NamespaceSize
            {
                Database = n.Database,
                Collection = n.Collection,
                Type = n.Type,
                Indexes = n.Indexes.Count(),
                Incomplete = n.Incomplete,
            }).ToList(),
        };
    }

    /// <summary>
    /// Reads every document of the backup once and counts them into <see cref="Namespaces"/>.
    /// <paramref name="progress"/> gets the share read, about four times a second and 1 at the end.
    /// A collection whose data cannot be read to its end is marked incomplete and the others are
    /// still counted; a fault of the whole backup (a damaged archive) throws after that.
    /// </summary>
    public async Task ScanAsync(DumpReader reader, Action<double> progress, CancellationToken ct)
    {
        var sizes = Namespaces.ToDictionary(n => n.FullName, StringComparer.Ordinal);
        var wanted = reader.Namespaces.Where(n => sizes.ContainsKey(n.FullName)).ToList();

        async Task Consume(DumpNamespace ns, System.Threading.Channels.ChannelReader<List<MongoDB.Bson.RawBsonDocument>> batches)
        {
            var size = sizes[ns.FullName];
            try
            {
                await foreach (var batch in batches.ReadAllAsync(CancellationToken.None))
                {
                    long bytes = 0, largest = 0;
                    foreach (var document in batch)
                    {
                        bytes += document.Slice.Length;
                        largest = Math.Max(largest, document.Slice.Length);
                        document.Dispose();
                    }
                    size.Add(batch.Count, bytes, largest);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The reader passes a damaged or cut file of this collection through its channel.
                size.MarkIncomplete();
            }
        }

        var read = reader.ReadAsync(wanted, Consume, parallelism: Math.Clamp(Environment.ProcessorCount, 1, 4), batchSize: 1000, ct);
        // A reader that does not measure its progress reports nothing until the end.
        while (await Task.WhenAny(read, Task.Delay(250, CancellationToken.None)) != read)
            if (reader.ReadFraction is { } fraction) progress(fraction);
        await read;

        _scanned = true;
        progress(1);
    }
}
