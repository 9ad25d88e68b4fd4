/*
 * Loads a mongodump folder backup and streams its documents. LoadAsync finds the database
 * directories, or treats the folder itself as one database, and pairs each collection's data and
 * metadata files by base name. It also reads an optional prelude for the header and builds the
 * namespace list. ReadAsync runs a pool of workers over a shared queue of the wanted namespaces.
 * Each worker starts a consumer on a fresh bounded channel, fills it with batches from the data
 * file, completes it with or without an error, and waits for the consumer before taking the next
 * namespace.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;
using MongoDB.Bson;

namespace BririFen.Services.Backup;

/// <summary>
/// A backup laid out like a <c>mongodump --out</c> output: one directory per database,
/// one <c>.bson</c> and one <c>.metadata.json</c> file per collection.
/// </summary>
public sealed class FolderDumpReader : DumpReader
{
    /// <summary>
    /// Matching ignores case and also sees past a trailing ".incomplete", so
    /// "users.bson.gz.incomplete" strips to "users".
    /// </summary>
    private static readonly string[] DataExtensions = [".bson", ".bson.gz"];
    private static readonly string[] MetadataExtensions = [".metadata.json", ".metadata.json.gz"];

    /// <summary>
    /// Both set once per ReadAsync call. _read is added to by several workers at once, hence
    /// Interlocked.
    /// </summary>
    private long _total;
    private long _read;

    /// <summary>
    /// This is null before any ReadAsync call, or when the wanted data files total zero bytes.
    /// Example: 30 of 120 bytes read gives 0.25; the result is capped at 1.
    /// </summary>
    public override double? ReadFraction =>
        _total == 0 ? null : Math.Min(1, (double)Interlocked.Read(ref _read) / _total);

    internal static async Task<DumpReader> LoadAsync(string path, CancellationToken ct)
    {
        // Only immediate subdirectories holding .bson or .metadata.json files count as databases;
        // a directory whose only such file is oplog.bson does not.
        var databaseDirs = Directory.EnumerateDirectories(path).Where(HasDumpFiles).ToList();

        // The folder itself holds the files of a single database.
        if (databaseDirs.Count == 0 && HasDumpFiles(path))
            databaseDirs = [path];

        if (databaseDirs.Count == 0)
            throw new InvalidDataException(
                "No mongodump backup was found in the folder (no .bson or .metadata.json files).");

        var namespaces = new List<DumpNamespace>();
        var gzip = false;

        foreach (var dir in databaseDirs)
        {
            // Trimming the ending separator lets a path ending in a separator still yield its last
            // name, which is unescaped into the database name.
            var database = DumpNames.Unescape(Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)));

            var files = Directory.EnumerateFiles(dir).ToList();

            // Keying by base name merges a collection's data and metadata files into one entry
            // whatever order they are listed in. Ordinal sorting gives a stable namespace order
            // within each database.
            var pairs = new SortedDictionary<string, (string? data, string? metadata, bool incomplete)>(
                StringComparer.Ordinal);
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                // Example: "orders.bson.incomplete" becomes "orders.bson" with incomplete set, and
                // either file of a pair being incomplete marks the whole pair.
                var incomplete = name.EndsWith(".incomplete", StringComparison.OrdinalIgnoreCase);
                if (incomplete)
                    name = name[..^".incomplete".Length];

                if (Strip(name, MetadataExtensions) is { } metadataBase)
                {
                    pairs[metadataBase] = (pairs.GetValueOrDefault(metadataBase).data, file,
                                           pairs.GetValueOrDefault(metadataBase).incomplete || incomplete);
                }
                else if (Strip(name, DataExtensions) is { } dataBase)
                {
                    pairs[dataBase] = (file, pairs.GetValueOrDefault(dataBase).metadata,
                                       pairs.GetValueOrDefault(dataBase).incomplete || incomplete);
                }
                else
                {
                    // Files that are neither data nor metadata are skipped and do not affect the
                    // gzip flag.
                    continue;
                }

                // The backup counts as gzipped as soon as any one dump file is compressed.
                gzip |= name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
            }

            foreach (var (baseName, (data, metadataFile, incomplete)) in pairs)
            {
                // Without a metadata file the document is empty, so the kind falls back to
                // collection unless the name says otherwise.
                var metadata = metadataFile is null
                    ? new BsonDocument()
                    : Normalize(BsonDocument.Parse(await ReadTextAsync(metadataFile, ct)));

                namespaces.Add(new DumpNamespace
                {
                    Database = database,
                    Collection = metadata.GetValue("collectionName", DumpNames.Unescape(baseName)).AsString,
                    Metadata = metadata,
                    DataFile = data,
                    Incomplete = incomplete,
                });
            }
        }

        // The prelude is searched in the root folder first, then in the first database directory,
        // plain before gzipped; the first file that exists wins.
        var preludeFile = new[] { path, databaseDirs[0] }
            .SelectMany(d => new[]
            {
                Path.Combine(d, "prelude.json"),
                Path.Combine(d, "prelude.json.gz"),
            })
            .FirstOrDefault(File.Exists);

        DumpHeader? header = null;
        if (preludeFile != null)
        {
            // Only JSON errors are swallowed, and a missing property yields an empty string.
            try
            {
                using var json = JsonDocument.Parse(await ReadTextAsync(preludeFile, ct));
                header = new DumpHeader(GetPropertyString(json, "ServerVersion"), GetPropertyString(json, "ToolVersion"));
            }
            catch (JsonException)
            {
                // The prelude is informational only.
            }
        }

        return new FolderDumpReader
        {
            Location = path,
            Format = DumpFormat.Folder,
            Gzip = gzip,
            Header = header,
            Created = preludeFile is not null
                ? File.GetLastWriteTime(preludeFile)
                : Directory.GetLastWriteTime(path),
            Namespaces = namespaces,
        };
    }

    public override async Task ReadAsync(
        IReadOnlyCollection<DumpNamespace> wanted,
        Func<DumpNamespace, ChannelReader<List<RawBsonDocument>>, Task> consume,
        int parallelism,
        int batchSize,
        CancellationToken ct)
    {
        // These are on-disk sizes, compressed ones for .gz files, matching the raw file positions
        // that ProduceAsync adds to _read.
        _total = wanted.Where(n => n.DataFile != null).Sum(n => new FileInfo(n.DataFile!).Length);
        Interlocked.Exchange(ref _read, 0);

        var queue = new System.Collections.Concurrent.ConcurrentQueue<DumpNamespace>(wanted);
        // Parallelism is clamped to the namespace count and to at least one worker: 8 with 3
        // namespaces starts 3 workers, and 0 starts 1.
        var workers = Enumerable.Range(0, Math.Max(1, Math.Min(parallelism, wanted.Count)))
            .Select(_ => Task.Run(async () =>
            {
                // Cancellation stops workers from taking new namespaces; a namespace in progress
                // ends through the token inside ProduceAsync.
                while (!ct.IsCancellationRequested && queue.TryDequeue(out var ns))
                {
                    var channel = CreateChannel();
                    // The consumer starts before production so that the two-slot channel can
                    // drain. It runs with no token so that the draining in ConsumeAsync always
                    // happens and the producer cannot stay blocked.
                    var consumer = Task.Run(() => ConsumeAsync(consume, ns, channel.Reader), CancellationToken.None);
                    try
                    {
                        // The error goes to the consumer through the channel, which then receives
                        // no partial data.
                        if (ns.Incomplete)
                            throw new InvalidDataException(
                                $"The backup of {ns} failed before its end. Only part of the documents is in the backup, nothing is restored.");

                        if (ns.DataFile != null)
                            await ProduceAsync(ns.DataFile, channel.Writer, batchSize, ct);

                        channel.Writer.TryComplete();
                    }
                    catch (Exception ex)
                    {
                        // Production failures, cancellation included, reach the consumer through
                        // the channel, and the worker moves on to the next namespace.
                        channel.Writer.TryComplete(ex);
                    }

                    // An exception from the consumer ends this worker and surfaces from ReadAsync
                    // through WhenAll.
                    await consumer;
                }
            }, CancellationToken.None));

        await Task.WhenAll(workers);
        // Cancellation is raised only here, because producers passed it into their channels rather
        // than throwing it.
        ct.ThrowIfCancellationRequested();
    }

    private async Task ProduceAsync(
        string path, ChannelWriter<List<RawBsonDocument>> writer, int batchSize, CancellationToken ct)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                              bufferSize: 1 << 20, useAsync: true);
        await using Stream stream = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? new GZipStream(file, CompressionMode.Decompress)
            : file;

        var reader = new BsonStreamReader(stream);
        var batch = new List<RawBsonDocument>();
        var batchBytes = 0L;
        var position = 0L;

        while (await reader.NextAsync(ct) is { } bytes)
        {
            // A length of -1 marks the end of a section in an archive and has no place in a plain
            // .bson file.
            if (bytes == BsonStreamReader.Terminator)
                throw new InvalidDataException(
                    "Invalid document length in " + Path.GetFileName(path) + ". The file is damaged.");

            batch.Add(new RawBsonDocument(bytes));
            batchBytes += bytes.Length;

            // A batch is flushed at batchSize documents or 16 MiB, whichever comes first. With
            // batchSize 1000 and 20 KiB documents, the flush comes at document 820.
            if (batch.Count < batchSize && batchBytes < 16L << 20)
                continue;

            // WriteAsync waits while two batches are queued, which bounds memory.
            await writer.WriteAsync(batch, ct);
            // A new list is used because the one just sent now belongs to the consumer.
            batch = [];
            batchBytes = 0;

            // Progress uses the underlying file's position, so it counts compressed bytes and
            // includes read-ahead buffering.
            Interlocked.Add(ref _read, file.Position - position);
            position = file.Position;
        }

        if (batch.Count > 0)
            await writer.WriteAsync(batch, ct);

        // This adds whatever was read since the last flush, including the whole file when no batch
        // filled.
        Interlocked.Add(ref _read, file.Position - position);
    }

    /// <summary>Marks metadata without a "type" whose options have a "viewOn" as a view.</summary>
    internal static BsonDocument Normalize(BsonDocument metadata)
    {
        // This applies only when "type" is absent and "options" is a document. For example,
        // options {viewOn: "orders"} gains type "view".
        if (!metadata.Contains("type")
            && metadata.GetValue("options", new BsonDocument()) is BsonDocument options
            && options.Contains("viewOn"))
            metadata["type"] = "view";

        return metadata;
    }

    private static bool HasDumpFiles(string dir) =>
        Directory.EnumerateFiles(dir).Select(Path.GetFileName)
            .Any(n => n != "oplog.bson"
                      && (Strip(n!, DataExtensions) ?? Strip(n!, MetadataExtensions)) != null);

    /// <summary>The file name without one of the given extensions, or null when it has none of them.</summary>
    private static string? Strip(string name, string[] extensions)
    {
        if (name.EndsWith(".incomplete", StringComparison.OrdinalIgnoreCase))
            name = name[..^".incomplete".Length];

        foreach (var extension in extensions)
        {
            // The length check keeps a file named exactly ".bson" from yielding an empty base
            // name.
            if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && name.Length > extension.Length)
                return name[..^extension.Length];
        }

        return null;
    }

    private static async Task<string> ReadTextAsync(string path, CancellationToken ct)
    {
        // Decompression is decided on the name without ".incomplete", so
        // "x.metadata.json.gz.incomplete" is still unzipped.
        var name = path.EndsWith(".incomplete", StringComparison.OrdinalIgnoreCase)
            ? path[..^".incomplete".Length]
            : path;

        await using var file = File.OpenRead(path);
        await using Stream stream = name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? new GZipStream(file, CompressionMode.Decompress)
            : file;
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return await reader.ReadToEndAsync(ct);
    }

    /// <summary>
    /// A property that is missing or not a string gives an empty string.
    /// </summary>
    internal static string GetPropertyString(JsonDocument json, string name) =>
        json.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
}
