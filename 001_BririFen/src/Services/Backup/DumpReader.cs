using System.Threading.Channels;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace BririFen.Services.Backup;

/// <summary>One namespace of a backup: a collection, a view or system data.</summary>
public sealed class DumpNamespace
{
    /// <summary>mongodump names the dump of system.users as "$admin.system.users".</summary>
    public const string DbUsers = "$admin.system.users";

    /// <summary>mongodump names the dump of system.roles as "$admin.system.roles".</summary>
    public const string DbRoles = "$admin.system.roles";

    public const string DbAuthVersion = "$admin.system.version";

    public required string Database { get; init; }
    public required string Collection { get; init; }

    /// <summary>The <c>.metadata.json</c> contents ("options" and "indexes").</summary>
    public BsonDocument Metadata { get; init; } = new();

    /// <summary>The .bson file, or null when the backup has no documents for this namespace.</summary>
    public string? DataFile { get; init; }

    /// <summary>True when the dump file is named ".incomplete" because mongodump failed before its end.</summary>
    public bool Incomplete { get; init; }

    /// <summary>
    /// A missing type means "collection". A non-string type throws.
    /// </summary>
    public string Type => Metadata.GetValue("type", "collection").AsString;

    /// <summary>
    /// Arm order matters because the users, roles and auth-version checks must come before the
    /// "system." catch-all, or admin.system.users would be classed as System.
    /// </summary>
    public DumpNamespaceKind Kind => (Database, Collection) switch
    {
        _ when Database == "admin" && Collection == "system.users" => DumpNamespaceKind.Users,
        _ when Collection == DbUsers => DumpNamespaceKind.Users,
        _ when Database == "admin" && Collection == "system.roles" => DumpNamespaceKind.Roles,
        _ when Collection == DbRoles => DumpNamespaceKind.Roles,
        _ when Collection == DbAuthVersion || Database == "admin" && Collection == "system.version" =>
            DumpNamespaceKind.AuthVersion,
        _ when Collection.StartsWith("system.", StringComparison.Ordinal) || Collection.StartsWith('$') =>
            DumpNamespaceKind.System,
        _ => Type switch
        {
            "view" => DumpNamespaceKind.View,
            "timeseries" => DumpNamespaceKind.TimeSeries,
            _ => DumpNamespaceKind.Collection,
        },
    };

    /// <summary>
    /// Views, time series and system namespaces are not data here.
    /// </summary>
    public bool IsData => Kind == DumpNamespaceKind.Collection;

    /// <summary>
    /// Throws when "options" is present but not a document.
    /// </summary>
    public BsonDocument Options => Metadata.GetValue("options", new BsonDocument()).AsBsonDocument;

    /// <summary>
    /// Index entries that are not documents are skipped.
    /// </summary>
    public IEnumerable<BsonDocument> Indexes =>
        Metadata.GetValue("indexes", new BsonArray()).AsBsonArray.OfType<BsonDocument>();

    public string FullName => Database + "." + Collection;

    public override string ToString() => FullName;
}

public sealed record DumpHeader(string ServerVersion, string ToolVersion);

/// <summary>
/// Reads a mongodump backup, either a folder layout or an archive file.
/// </summary>
public abstract class DumpReader
{
    /// <summary>Where the backup is: a folder or the archive file.</summary>
    public required string Location { get; init; }
    public required DumpFormat Format { get; init; }
    public DumpHeader? Header { get; init; }
    public DateTime Created { get; init; }

    public bool Gzip { get; init; }
    public bool Protected { get; init; }
    public string? Password { get; init; }

    /// <summary>Every namespace found, data and structure.</summary>
    public IReadOnlyList<DumpNamespace> Namespaces { get; init; } = [];

    /// <summary>
    /// Only user namespaces name a database. Names that differ only in case are merged, and the
    /// first spelling met is kept.
    /// </summary>
    public IReadOnlyList<string> Databases =>
        Namespaces.Where(n => n.Kind is DumpNamespaceKind.Collection or DumpNamespaceKind.View
                              or DumpNamespaceKind.TimeSeries)
                  .Select(n => n.Database)
                  .Distinct(StringComparer.OrdinalIgnoreCase)
                  .Order(StringComparer.OrdinalIgnoreCase)
                  .ToList();

    /// <summary>Whether the backup carries users or roles.</summary>
    public bool HasUsers => Namespaces.Any(n => n.Kind is DumpNamespaceKind.Users or DumpNamespaceKind.Roles);

    /// <summary>The share of the backup read so far, or null when it isn't measured.</summary>
    public virtual double? ReadFraction => null;

    public static async Task<DumpReader> OpenAsync(string path, string? password = null, CancellationToken ct = default)
    {
        // A folder is checked first. A path that is neither a folder nor a file throws.
        if (Directory.Exists(path))
            return await FolderDumpReader.LoadAsync(path, ct);

        if (File.Exists(path))
            return await ArchiveDumpReader.LoadAsync(path, password, ct);

        throw new FileNotFoundException("The backup " + path + " does not exist.");
    }

    /// <summary>
    /// Streams the documents of the requested namespaces, up to <paramref name="parallelism"/>
    /// of them at once.
    /// <para>
    /// For each namespace, its document batches of up to <paramref name="batchSize"/> documents
    /// are written to a bounded channel that <paramref name="consume"/> reads. Returns once every
    /// requested namespace is read.
    /// </para>
    /// </summary>
    public abstract Task ReadAsync(
        IReadOnlyCollection<DumpNamespace> wanted,
        Func<DumpNamespace, ChannelReader<List<RawBsonDocument>>, Task> consume,
        int parallelism,
        int batchSize,
        CancellationToken ct);

    /// <summary>Runs the consumer and drains a channel even when it threw, so the producer is
    /// never left blocked on a full channel.</summary>
    protected static async Task ConsumeAsync(
        Func<DumpNamespace, ChannelReader<List<RawBsonDocument>>, Task> consume,
        DumpNamespace ns,
        ChannelReader<List<RawBsonDocument>> reader)
    {
        try
        {
            await consume(ns, reader);
        }
        finally
        {
            try
            {
                // Reads until the producer completes the channel, so the producer keeps reading
                // the rest of the file meanwhile. A fault passed to TryComplete surfaces here and
                // is dropped. An exception from consume still propagates after this.
                await foreach (var _ in reader.ReadAllAsync())
                {
                    // Dropped: the consumer gave up on this namespace.
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Capacity 2 with the default wait mode means at most two batches are queued plus the one
    /// being filled, which bounds memory per namespace.
    /// </summary>
    protected static Channel<List<RawBsonDocument>> CreateChannel() =>
        Channel.CreateBounded<List<RawBsonDocument>>(new BoundedChannelOptions(2)
        {
            SingleWriter = true,
            SingleReader = false,
        });
}

/// <summary>BSON helpers for backups.</summary>
internal static class DumpBson
{
    public static readonly JsonWriterSettings MetadataJson = new()
    {
        OutputMode = JsonOutputMode.Shell,
        Indent = false,
    };

    /// <summary>Raw bytes of one document. The document's own buffer is shared when it holds
    /// the whole document; otherwise the bytes are copied.</summary>
    public static ArraySegment<byte> Bytes(RawBsonDocument doc)
    {
        // When the backing segment covers the whole document, the result aliases the document's
        // buffer, so writing to it changes the document.
        var slice = doc.Slice;
        var backing = slice.AccessBackingBytes(0);
        if (backing.Count >= slice.Length)
            return new ArraySegment<byte>(backing.Array!, backing.Offset, slice.Length);

        var bytes = new byte[slice.Length];
        slice.GetBytes(0, bytes, 0, bytes.Length);
        return bytes;
    }
}

/// <summary>
/// Splits a BSON stream into its documents, one at a time. Each length prefix is checked
/// before the document is read.
/// </summary>
internal sealed class BsonStreamReader(Stream stream)
{
    /// <summary>Returned for a length of -1.</summary>
    public static readonly byte[] Terminator = [];

    /// <summary>
    /// Reused for every prefix, so one instance must not be read concurrently.
    /// </summary>
    private readonly byte[] _length = new byte[4];

    /// <returns>The next document's bytes (<see cref="Terminator"/> on a length of -1),
    /// or null at a clean end of stream.</returns>
    public async Task<byte[]?> NextAsync(CancellationToken ct)
    {
        // 0 bytes is a clean end between documents. 1 to 3 bytes means the stream was cut inside a
        // length prefix.
        var read = await stream.ReadAtLeastAsync(_length, 4, throwOnEndOfStream: false, ct);
        if (read == 0)
            return null;
        if (read < 4)
            throw new InvalidDataException("The backup is truncated.");

        var length = BitConverter.ToInt32(_length);
        if (length == -1)
            return Terminator;
        // 5 is the smallest document: the 4-byte length plus the terminating zero byte. 64 << 20 =
        // 67,108,864 bytes caps what a garbled prefix can allocate.
        if (length < 5 || length > 64 << 20)
            throw new InvalidDataException(
                $"Invalid BSON document length {length}. The file is not a backup or it is damaged.");

        var bytes = new byte[length];
        // The returned bytes keep the length prefix, so they form a whole BSON document.
        Array.Copy(_length, bytes, 4);
        // A stream cut inside the body throws EndOfStreamException, not InvalidDataException.
        await stream.ReadExactlyAsync(bytes.AsMemory(4), ct);
        return bytes;
    }
}
