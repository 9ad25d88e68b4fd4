using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using ICSharpCode.SharpZipLib.Zip;
using ZipFile = ICSharpCode.SharpZipLib.Zip.ZipFile;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace BririFen.Services.Backup;

/// <summary>
/// A backup made by <c>mongodump --archive</c>, gzipped or not, or such an archive packed as the
/// single file of a ZIP that may be password protected.
/// <para>
/// The archive starts with a magic number and a header document, then one metadata document per
/// namespace up to a terminator (-1 as a length). The data follows as segments: a namespace header
/// document, the namespace's documents and a terminator. Segments of different namespaces are
/// interleaved, and each namespace ends with a header whose EOF is true, followed by a terminator.
/// </para>
/// </summary>
public sealed class ArchiveDumpReader : DumpReader
{
    /// <summary>0x8199e26d, stored little-endian as the first four bytes.</summary>
    private const uint Magic = 0x8199e26d;

    /// <summary>Positions in the stored file, which is read once from start to end.</summary>
    private long _total;
    private long _read;

    public override double? ReadFraction =>
        _total == 0 ? null : Math.Min(1, (double)Interlocked.Read(ref _read) / _total);

    internal static async Task<DumpReader> LoadAsync(string path, string? password, CancellationToken ct)
    {
        await using var source = await Source.OpenAsync(path, password, ct);
        var bson = new BsonStreamReader(source.Data);
        var header = await ReadHeaderAsync(source, bson, ct);

        var namespaces = new List<DumpNamespace>();
        while (await NextAsync(bson, ct) is { } bytes && bytes != BsonStreamReader.Terminator)
        {
            var entry = BsonSerializer.Deserialize<BsonDocument>(bytes);
            // The metadata is the text of a .metadata.json file: options, indexes and type.
            var metadata = entry.GetValue("metadata", "").AsString is { Length: > 0 } json
                ? BsonDocument.Parse(json)
                : new BsonDocument();
            namespaces.Add(new DumpNamespace
            {
                Database = entry["db"].AsString,
                Collection = entry["collection"].AsString,
                Metadata = FolderDumpReader.Normalize(metadata),
            });
        }

        return new ArchiveDumpReader
        {
            Location = path,
            Format = DumpFormat.Archive,
            Gzip = source.Gzip,
            Protected = source.Protected,
            Password = password,
            Header = new DumpHeader(Text(header, "server_version"), Text(header, "tool_version")),
            Created = File.GetLastWriteTime(path),
            Namespaces = namespaces,
        };
    }

    /// <summary>
    /// Reads the archive once. The archive's own order decides which namespaces arrive together, so
    /// a consumer starts when its namespace is first met and every started one runs at the same
    /// time; <paramref name="parallelism"/> cannot bound that without stalling the single stream.
    /// A namespace without its EOF marker gets an <see cref="InvalidDataException"/>.
    /// </summary>
    public override async Task ReadAsync(
        IReadOnlyCollection<DumpNamespace> wanted,
        Func<DumpNamespace, ChannelReader<List<RawBsonDocument>>, Task> consume,
        int parallelism,
        int batchSize,
        CancellationToken ct)
    {
        var byName = wanted.ToDictionary(n => (n.Database, n.Collection));
        var open = new Dictionary<(string, string), Channel<List<RawBsonDocument>>>();
        var finished = new HashSet<(string, string)>();
        var consumers = new List<Task>();
        ExceptionDispatchInfo? failure = null;

        ChannelWriter<List<RawBsonDocument>>? WriterOf((string, string) key)
        {
            if (finished.Contains(key) || !byName.TryGetValue(key, out var ns)) return null;
            if (!open.TryGetValue(key, out var channel))
            {
                open[key] = channel = CreateChannel();
                consumers.Add(Task.Run(() => ConsumeAsync(consume, ns, channel.Reader), CancellationToken.None));
            }
            return channel.Writer;
        }

        try
        {
            await using var source = await Source.OpenAsync(Location, Password, ct);
            _total = source.File.Length;
            var bson = new BsonStreamReader(source.Data);
            await ReadHeaderAsync(source, bson, ct);
            // The metadata was read when the archive was opened.
            while (await NextAsync(bson, ct) != BsonStreamReader.Terminator) { }

            while (await bson.NextAsync(ct) is { } headerBytes)
            {
                if (headerBytes == BsonStreamReader.Terminator)
                    throw new InvalidDataException("The archive is damaged: a terminator stands where a namespace header belongs.");
                var segment = BsonSerializer.Deserialize<BsonDocument>(headerBytes);
                var key = (segment["db"].AsString, segment["collection"].AsString);
                var writer = WriterOf(key);

                if (segment.GetValue("EOF", false).ToBoolean())
                {
                    if (await NextAsync(bson, ct) != BsonStreamReader.Terminator)
                        throw new InvalidDataException("The archive is damaged: no terminator after the end of " + key.Item1 + "." + key.Item2 + ".");
                    if (writer is not null)
                    {
                        writer.TryComplete();
                        finished.Add(key);
                    }
                    continue;
                }

                var batch = new List<RawBsonDocument>();
                var batchBytes = 0L;
                while (await NextAsync(bson, ct) is var bytes && bytes != BsonStreamReader.Terminator)
                {
                    // Namespaces that were not asked for are read past.
                    if (writer is null) continue;
                    batch.Add(new RawBsonDocument(bytes));
                    batchBytes += bytes.Length;
                    // The same flush rule as the folder reader: batchSize documents or 16 MiB.
                    if (batch.Count < batchSize && batchBytes < 16L << 20) continue;
                    await writer.WriteAsync(batch, ct);
                    batch = [];
                    batchBytes = 0;
                    Interlocked.Exchange(ref _read, source.File.Position);
                }
                if (writer is not null && batch.Count > 0)
                    await writer.WriteAsync(batch, ct);
                Interlocked.Exchange(ref _read, source.File.Position);
            }

            // A clean end of the file before a namespace's EOF marker means mongodump stopped early.
            foreach (var ns in wanted.Where(n => !finished.Contains((n.Database, n.Collection))))
                WriterOf((ns.Database, ns.Collection))!.TryComplete(new InvalidDataException(
                    $"The backup of {ns} has no end marker: the archive ends before it was complete."));
        }
        catch (Exception ex)
        {
            // A file cut inside a document ends the stream early; that is a truncated backup too.
            if (ex is EndOfStreamException) ex = new InvalidDataException("The backup is truncated.", ex);
            failure = ExceptionDispatchInfo.Capture(ex);
            // Every consumer still waiting learns of the failure, so none is left blocked.
            foreach (var (key, channel) in open)
                if (!finished.Contains(key)) channel.Writer.TryComplete(ex);
        }

        await Task.WhenAll(consumers);
        failure?.Throw();
        ct.ThrowIfCancellationRequested();
    }

    private static async Task<BsonDocument> ReadHeaderAsync(Source source, BsonStreamReader bson, CancellationToken ct)
    {
        // The magic number would read as a negative BSON length, so it is read before the documents.
        var magic = new byte[4];
        var read = await source.Data.ReadAtLeastAsync(magic, 4, throwOnEndOfStream: false, ct);
        if (read < 4 || BitConverter.ToUInt32(magic) != Magic)
        {
            // The ZIP's older encryption checks only one byte of the password, so a wrong password
            // can get this far and show as bytes that are not an archive.
            if (source.Protected)
                throw new BackupPasswordException("The password of the backup is not correct.");
            throw new InvalidDataException("The file is not a mongodump archive (it does not start with the archive's magic number).");
        }
        var header = await NextAsync(bson, ct);
        if (header == BsonStreamReader.Terminator)
            throw new InvalidDataException("The archive has no header.");
        return BsonSerializer.Deserialize<BsonDocument>(header);
    }

    /// <summary>The next document or terminator; the end of the file is an error inside the archive.</summary>
    private static async Task<byte[]> NextAsync(BsonStreamReader bson, CancellationToken ct) =>
        await bson.NextAsync(ct) ?? throw new InvalidDataException("The backup is truncated.");

    private static string Text(BsonDocument document, string name) =>
        document.GetValue(name, "") is BsonString s ? s.Value : "";

    /// <summary>The archive's bytes, unpacked from gzip or from the ZIP, over the stored file.</summary>
    private sealed class Source : IAsyncDisposable
    {
        public required FileStream File { get; init; }
        public required Stream Data { get; init; }
        public ZipFile? Zip { get; init; }
        public bool Gzip { get; init; }
        public bool Protected { get; init; }

        public static async Task<Source> OpenAsync(string path, string? password, CancellationToken ct)
        {
            var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 20, useAsync: true);
            try
            {
                var head = new byte[4];
                var length = await file.ReadAtLeastAsync(head, 4, throwOnEndOfStream: false, ct);
                file.Position = 0;
                // "PK\x03\x04" starts a ZIP, 0x1f 0x8b a gzip stream; anything else is read as the archive itself.
                if (length == 4 && head is [0x50, 0x4b, 0x03, 0x04])
                    return OpenZip(file, password);
                if (length >= 2 && head is [0x1f, 0x8b, ..])
                    return new Source { File = file, Data = new GZipStream(file, CompressionMode.Decompress), Gzip = true };
                return new Source { File = file, Data = file };
            }
            catch
            {
                await file.DisposeAsync();
                throw;
            }
        }

        private static Source OpenZip(FileStream file, string? password)
        {
            var zip = new ZipFile(file, leaveOpen: true);
            try
            {
                var entry = zip.Cast<ZipEntry>().FirstOrDefault(e => e.IsFile)
                            ?? throw new InvalidDataException("The ZIP file holds no backup.");
                if (entry.IsCrypted && string.IsNullOrEmpty(password))
                    throw new BackupPasswordException("The backup is protected by a password.");
                zip.Password = password;

                // The packed archive may itself be gzipped; the entry is opened twice to look first.
                bool gzip;
                try
                {
                    using (var peek = zip.GetInputStream(entry))
                        gzip = peek.ReadByte() == 0x1f && peek.ReadByte() == 0x8b;
                    Stream data = zip.GetInputStream(entry);
                    if (gzip) data = new GZipStream(data, CompressionMode.Decompress);
                    return new Source { File = file, Data = data, Zip = zip, Gzip = gzip, Protected = entry.IsCrypted };
                }
                catch (ZipException) when (entry.IsCrypted)
                {
                    throw new BackupPasswordException("The password of the backup is not correct.");
                }
            }
            catch
            {
                zip.Close();
                throw;
            }
        }

        public async ValueTask DisposeAsync()
        {
            await Data.DisposeAsync();
            Zip?.Close();
            await File.DisposeAsync();
        }
    }
}
