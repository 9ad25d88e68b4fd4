/*
 * Tests the backup size comparison view and the reader, scan, cache and name-pattern services
 * behind it, on backups built in memory. Folder and Archive write mongodump-style folder dumps and
 * archive streams from (database, collection, count) tuples, and Gzip compresses an archive. Every
 * test document has the same BSON size, so expected byte totals are just document counts times
 * Size. Tests that build controls run through Ui.Run. Every test first calls Ui.NewDataDirectory
 * so it gets a data folder of its own.
 */
using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using BririFen.Services.Backup;
using BririFen.Views;
using ICSharpCode.SharpZipLib.Zip;
using MongoDB.Bson;

namespace BririFen.Tests;

public class BackupSizesTests
{
    [Fact]
    public Task Compares_a_folder_dump_with_an_older_archive_by_collection_database_and_name_pattern() => Ui.Run(async () =>
    {
        var dir = Ui.NewDataDirectory();
        // The newer backup grew orders_2, added orders_3 and dropped legacy. The folder names
        // tmp/x "tmp%2Fx" and has no metadata for it, so the name comes from the file name.
        var newer = Folder(Path.Combine(dir, "newer"), ("shop", "orders_1", 3), ("shop", "orders_2", 5), ("shop", "orders_3", 1), ("shop", "tmp/x", 1), ("crm", "people", 2));
        var older = Path.Combine(dir, "older.archive.gz");
        File.WriteAllBytes(older, Gzip(Archive(("shop", "orders_1", 3), ("shop", "orders_2", 2), ("shop", "legacy", 4), ("shop", "tmp/x", 1), ("crm", "people", 2))));

        var view = new BackupSizesView(newer, older);
        var window = new Window { Content = view };
        window.Show();
        await view.AnalyzeAsync();

        Assert.StartsWith("Done", view.ProgressText);
        var rows = view.Rows.ToDictionary(r => r.Name);
        // The biggest change first, either way; unchanged ones by size.
        Assert.Equal(["shop.legacy", "shop.orders_2", "shop.orders_3", "shop.orders_1", "crm.people", "shop.tmp/x"], view.Rows.Select(r => r.Name));
        // orders_2 holds 2 documents in the older archive and 5 in the folder: Documents is the
        // newer count and DocumentsChange is 5 − 2 = 3.
        Assert.Equal((5, 3L), (rows["shop.orders_2"].Documents, rows["shop.orders_2"].DocumentsChange));
        // Bytes is the newer side's size: 5 documents of 44 bytes.
        Assert.Equal(5 * Size, rows["shop.orders_2"].Bytes);
        Assert.Equal("new", rows["shop.orders_3"].Status);
        // legacy exists only in the older archive, so its change is minus its whole 4 × 44 bytes.
        Assert.Equal(("dropped", -4 * Size), (rows["shop.legacy"].Status, rows["shop.legacy"].BytesChange));
        // tmp/x has 1 document on both sides, so it has no change text and no status, though the
        // folder knew its name only from the file.
        Assert.Equal(("", ""), (rows["shop.tmp/x"].ChangeText, rows["shop.tmp/x"].Status));

        // Setting the grouping box regroups the rows at once, with no new AnalyzeAsync.
        view.GroupingBox.SelectedIndex = (int)SizeGrouping.Database;
        Assert.Equal(["crm", "shop"], view.Rows.Select(r => r.Name).Order());
        var shop = view.Rows.Single(r => r.Name == "shop");
        // Each backup holds four shop collections; the status counts orders_3 as new and legacy as
        // dropped.
        Assert.Equal((4, "4", "1 new · 1 dropped"), (shop.Collections, shop.CollectionsText, shop.Status));

        view.GroupingBox.SelectedIndex = (int)SizeGrouping.NamePattern;
        var orders = view.Rows.Single(r => r.Name == "shop.orders_*");
        // orders_1, orders_2 and orders_3 fold into one row: 3 + 5 + 1 = 9 documents and a change
        // of 0 + 3 + 1 = 4. legacy has no number, so it stays out.
        Assert.Equal((3, 9L, 4L), (orders.Collections, orders.Documents, orders.DocumentsChange));

        // Both results were remembered: analyzing again reads neither backup.
        await view.AnalyzeAsync();
        Assert.Contains("remembered", view.ProgressText);
        window.Close();
    });

    [Fact]
    public Task A_run_replaced_by_a_newer_one_leaves_the_stop_button_and_the_text_to_it() => Ui.Run(async () =>
    {
        var dir = Ui.NewDataDirectory();
        var zip = Path.Combine(dir, "backup.zip");
        using (var output = new ZipOutputStream(File.Create(zip)) { Password = "secret" })
        {
            // Setting AESKeySize encrypts the entry with the stream's password, so the backup
            // can't be read without it.
            output.PutNextEntry(new ZipEntry("backup.archive") { AESKeySize = 256 });
            output.Write(Archive(("app", "users", 4)));
        }
        var view = new BackupSizesView(Folder(Path.Combine(dir, "f"), ("app", "a", 2)));
        var window = new Window { Content = view };
        window.Show();
        // Not awaited: the first run is still going when the second one starts.
        var first = view.AnalyzeAsync();
        // Enter in the path box with the zip: the newer run waits at the zip's password prompt.
        view.GetLogicalDescendants().OfType<TextBox>().First().Text = zip;
        var second = view.AnalyzeAsync();
        await first;
        // The first run has ended, yet the text and the Stop button still show the second run's
        // state. That run owns them now.
        Assert.Equal("Opening the backup…", view.ProgressText);
        Assert.True(Ui.Button(view, "Stop").IsEnabled);
        (await Ui.Until(() => window.OwnedWindows.FirstOrDefault())).Close();
        await second;
        Assert.False(Ui.Button(view, "Stop").IsEnabled);
        window.Close();
    });

    [Fact]
    public async Task A_password_zip_asks_until_the_password_is_right_and_a_cut_archive_marks_what_it_lost()
    {
        var dir = Ui.NewDataDirectory();
        var zip = Path.Combine(dir, "backup.zip");
        using (var output = new ZipOutputStream(File.Create(zip)) { Password = "secret" })
        {
            output.PutNextEntry(new ZipEntry("backup.archive.gz") { AESKeySize = 256 });
            output.Write(Gzip(Archive(("app", "users", 4))));
        }
        await Assert.ThrowsAsync<BackupPasswordException>(() => DumpReader.OpenAsync(zip));
        await Assert.ThrowsAsync<BackupPasswordException>(() => DumpReader.OpenAsync(zip, "wrong"));
        var reader = await DumpReader.OpenAsync(zip, "secret");
        // Both layers are found inside the zip: the AES protection and the gzip stream. The
        // header's server version is the one Archive wrote.
        Assert.True(reader is ArchiveDumpReader { Protected: true, Gzip: true, Header.ServerVersion: "8.0.0" });
        var sizes = BackupSizes.FromReader(reader);
        await sizes.ScanAsync(reader, _ => { }, CancellationToken.None);
        // 4 documents of 44 bytes each, and the scan counts as complete.
        Assert.Equal((4L, 4 * Size, true), (sizes.Documents, sizes.Bytes, sizes.Scanned));

        // Cut inside the last document of b (its EOF marker is 58 bytes, the terminator 4, and 18 of
        // the document's 44): a had ended before, b had not.
        var whole = Archive(("app", "a", 2), ("app", "b", 3));
        var cut = Path.Combine(dir, "cut.archive");
        File.WriteAllBytes(cut, whole[..^80]);
        reader = await DumpReader.OpenAsync(cut);
        sizes = BackupSizes.FromReader(reader);
        // The scan fails on the cut data, but the per-namespace state it gathered is kept. It
        // follows the header's order, a then b.
        await Assert.ThrowsAsync<InvalidDataException>(() => sizes.ScanAsync(reader, _ => { }, CancellationToken.None));
        Assert.Equal([false, true], sizes.Namespaces.Select(n => n.Incomplete));
        Assert.False(sizes.Scanned);

        // A file that is not an archive.
        await Assert.ThrowsAsync<InvalidDataException>(() => DumpReader.OpenAsync(Path.Combine(Folder(Path.Combine(dir, "f"), ("x", "y", 1)), "x", "y.bson")));
    }

    /// <summary>
    /// The cases show that digit runs, a GUID and a 24-digit hex id each become a *, while the rest
    /// of the name stays as written.
    /// </summary>
    [Theory]
    [InlineData("shop.orders_1042", "shop.orders_*")]
    [InlineData("tenant_7.log_2024_05", "tenant_*.log_*_*")]
    [InlineData("app.cache_3f2504e0-4f89-11d3-9a0c-0305e82c3301", "app.cache_*")]
    [InlineData("app.run_65a1f0c2b7e4d3a2c1b0a9f8.steps", "app.run_*.steps")]
    [InlineData("app.deadbeefcafe", "app.deadbeefcafe")]   // hex letters alone are a word, not an id
    public void Name_patterns_replace_numbers_guids_and_hex_ids(string name, string pattern) =>
        Assert.Equal(pattern, BackupSizeComparison.NamePattern(name));

    [Fact]
    public async Task The_cache_holds_only_complete_scans_and_misses_once_the_backup_changes()
    {
        var dir = Ui.NewDataDirectory();
        var archive = Path.Combine(dir, "b.archive");
        File.WriteAllBytes(archive, Archive(("app", "a", 2)));
        var reader = await DumpReader.OpenAsync(archive);
        var sizes = BackupSizes.FromReader(reader);

        BackupSizeCache.Save(sizes);   // not scanned yet
        // An unscanned result is not remembered, so TryLoad finds nothing.
        Assert.Null(BackupSizeCache.TryLoad(archive));

        await sizes.ScanAsync(reader, _ => { }, CancellationToken.None);
        BackupSizeCache.Save(sizes);
        var known = BackupSizeCache.TryLoad(archive);
        // A result read back is flagged FromCache and keeps its counts and format.
        Assert.True(known is { FromCache: true, Scanned: true, Documents: 2, Format: DumpFormat.Archive });

        // The same path with other contents (size and time change) is a different backup.
        File.WriteAllBytes(archive, Archive(("app", "a", 3)));
        // The time is moved forward so the change shows even if the rewrite fell within the same
        // clock tick; the size differs too, 3 documents against 2.
        File.SetLastWriteTimeUtc(archive, DateTime.UtcNow.AddMinutes(1));
        Assert.Null(BackupSizeCache.TryLoad(archive));

        // A dump that mongodump left incomplete is read to its end but never remembered.
        var folder = Folder(Path.Combine(dir, "f"), ("app", "a", 2));
        // The .incomplete suffix is how the folder marks a collection file that mongodump didn't
        // finish.
        File.Move(Path.Combine(folder, "app", "a.bson"), Path.Combine(folder, "app", "a.bson.incomplete"));
        reader = await DumpReader.OpenAsync(folder);
        sizes = BackupSizes.FromReader(reader);
        await sizes.ScanAsync(reader, _ => { }, CancellationToken.None);
        // The incomplete namespace is listed with 0 documents, yet the scan as a whole counts as
        // done.
        Assert.True(sizes is { Scanned: true, Namespaces: [{ Incomplete: true, Documents: 0 }] });
        BackupSizeCache.Save(sizes);
        Assert.Null(BackupSizeCache.TryLoad(folder));
    }

    // ------------------------------------------------------------------ test backups

    /// <summary>Every test document has this BSON size: {_id: int, pad: 20 characters}.</summary>
    const long Size = 4 + 1 + 4 + 4 + 1 + 4 + 4 + 21 + 1;

    /// <summary>
    /// Always 44 bytes whatever i is: 4 + 1 + 4 + 4 + 1 + 4 + 4 + 21 + 1, since an int32 _id has a
    /// fixed width.
    /// </summary>
    static byte[] Document(int i) => new BsonDocument { { "_id", i }, { "pad", new string('x', 20) } }.ToBson();

    /// <summary>
    /// One _id index as JSON text, the same for every collection. It goes into the folder's
    /// metadata files and into the archive's header entries.
    /// </summary>
    static string Metadata(string collection) =>
        new BsonDocument { { "indexes", new BsonArray { new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } } }, { "type", "collection" } }.ToJson();

    /// <summary>A mongodump --out folder; names are percent-encoded, and a '/' name has no metadata file.</summary>
    static string Folder(string root, params (string Db, string Collection, int Count)[] collections)
    {
        foreach (var (db, collection, count) in collections)
        {
            // Uri.EscapeDataString turns '/' into %2F, so tmp/x is stored as the file tmp%2Fx.
            var name = Path.Combine(Directory.CreateDirectory(Path.Combine(root, db)).FullName, Uri.EscapeDataString(collection));
            // The .bson file is the collection's documents written back to back.
            File.WriteAllBytes(name + ".bson", Enumerable.Range(0, count).SelectMany(Document).ToArray());
            if (!collection.Contains('/')) File.WriteAllText(name + ".metadata.json", Metadata(collection));
        }
        return root;
    }

    /// <summary>A mongodump --archive: magic, header, metadata, terminator, then interleaved segments and EOF markers.</summary>
    static byte[] Archive(params (string Db, string Collection, int Count)[] collections)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // BinaryWriter writes this uint little-endian, as four bytes.
        writer.Write(0x8199e26du);
        writer.Write(new BsonDocument { { "concurrent_collections", 4 }, { "version", "0.1" }, { "server_version", "8.0.0" }, { "tool_version", "100.9.0" } }.ToBson());
        // One metadata entry per collection, in the order given; the reader later lists namespaces
        // in this order.
        foreach (var (db, collection, _) in collections)
            writer.Write(new BsonDocument { { "db", db }, { "collection", collection }, { "metadata", Metadata(collection) }, { "size", 0 } }.ToBson());
        // An int32 −1 writes four 0xFF bytes, the terminator that ends the metadata section.
        writer.Write(-1);
        // One document per segment, taking the collections in turn so their data interleaves, and
        // each collection's EOF marker right after its last document.
        for (var i = 0; i < collections.Max(c => c.Count); i++)
            foreach (var (db, collection, count) in collections.Where(c => c.Count > i))
            {
                writer.Write(new BsonDocument { { "db", db }, { "collection", collection }, { "EOF", false }, { "CRC", 0L } }.ToBson());
                writer.Write(Document(i));
                writer.Write(-1);
                // A collection gets its EOF marker only after its last document, where i equals
                // count − 1. For a = 2 and b = 3 the writes run a, b, a, a EOF, b, b, b EOF. So
                // the archive ends with b's EOF marker and terminator.
                if (i < count - 1) continue;
                writer.Write(new BsonDocument { { "db", db }, { "collection", collection }, { "EOF", true }, { "CRC", 0L } }.ToBson());
                writer.Write(-1);
            }
        return stream.ToArray();
    }

    static byte[] Gzip(byte[] bytes)
    {
        var output = new MemoryStream();
        // Disposing the GZipStream before ToArray flushes the gzip trailer into output, so the
        // bytes form a complete stream.
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(bytes);
        return output.ToArray();
    }
}
