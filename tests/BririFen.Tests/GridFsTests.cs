/*
 * Tests the GridFS statistics and files features against a live database reached through
 * StandIn.Client. Each test uploads files whose sizes, dates and content types are chosen so the
 * expected groups, totals and labels can be worked out by hand. The UI tests run inside Ui.Run,
 * open a MainWindow over a settings file written first, and use Until to wait for asynchronous
 * loads. The other tests call GridFsStats, GridFsSummary and MongoStats directly. UploadAsync
 * rewrites uploadDate after each upload, so each date, or its absence, is set by the test.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;
using BririFen.Views;
using Material.Icons;
using Material.Icons.Avalonia;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using static BririFen.Tests.Ui;

namespace BririFen.Tests;

public class GridFsTests
{
    [Fact]
    public Task Statistics_from_the_explorer_group_the_files_find_orphans_and_show_a_file() => Ui.Run(async () =>
    {
        // Fixes the number format so that byte sizes such as 7.8 KB use a dot whatever the
        // machine's culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var dbName = StandIn.NewDatabaseName();
        var db = StandIn.Client.GetDatabase(dbName);
        // The bucket name gives the collection names media.files and media.chunks, and the orphan
        // chunks below are written straight into the latter.
        var bucket = new GridFSBucket(db, new GridFSBucketOptions { BucketName = "media", ChunkSizeBytes = 1024 });
        // The sizes 5000, 3000, 1000 and 500 are all distinct, so the largest-files ranking and
        // the per-type totals each have one expected order; each file's type comes from a
        // different place.
        var photo = await UploadAsync(bucket, "photo.jpg", 5000, new DateTime(2024, 3, 2), new BsonDocument("contentType", "image/jpeg"));
        await UploadAsync(bucket, "report.PDF", 3000, new DateTime(2024, 3, 9));
        await UploadAsync(bucket, "scan", 1000, new DateTime(2024, 5, 1), new BsonDocument("metadata", new BsonDocument("contentType", "image/png")));
        // With no date, UploadAsync stores the string unknown, so this file forms the no date
        // month group.
        await UploadAsync(bucket, "notes", 500, null);
        // Three 1024-byte chunks whose files_id matches no files document: the orphans that
        // CheckOrphansAsync must report, 3 × 1024 = 3.0 KB.
        var orphan = ObjectId.GenerateNewId();
        await db.GetCollection<BsonDocument>("media.chunks").InsertManyAsync(Enumerable.Range(0, 3).Select(n =>
            new BsonDocument { ["files_id"] = orphan, ["n"] = n, ["data"] = new BsonBinaryData(new byte[1024]) }));

        // The connection is saved and then read back through a second repository on the same path,
        // so the window starts from the stored settings.
        var path = Path.Combine(Ui.NewDataDirectory(), "settings.json");
        var repository = new ConnectionRepository(path);
        repository.Connections.Add(StandIn.Connection());
        repository.Save();
        var window = new MainWindow(new ConnectionRepository(path));
        window.Show();
        var server = window.Explorer.OfType<ServerNode>().Single();
        server.IsExpanded = true;
        // Expanding each node lets its children load, and Until waits until the lambda yields the
        // wanted child.
        var database = await Until(() => server.Children.OfType<DatabaseNode>().FirstOrDefault(d => d.Name == dbName));
        database.IsExpanded = true;
        var node = await Until(() => database.Children.OfType<BucketNode>().FirstOrDefault());
        // Selecting the bucket gives the ribbon command its target.
        window.ExplorerList.SelectedItem = node;
        Click(Button(window.RibbonPanel, "Bucket statistics"));

        var view = await Until(() => window.ActiveTab as BucketStatsView);
        var vm = (BucketStatsViewModel)view.DataContext!;
        // Waits for a loaded summary with no load still running, so the charts below are read in
        // their final state.
        await Until(() => vm.Summary is not null && !vm.IsBusy ? vm : null);
        Assert.Null(vm.Error);
        Assert.Equal(("Files", "4"), (vm.Cards[0].Label, vm.Cards[0].Value));
        // Type: contentType, then metadata.contentType, then the lowercased extension, else unknown.
        Assert.Equal(["image/jpeg", ".pdf", "image/png", "unknown"], vm.Types.Select(b => b.Label));
        // 2024-03 joins photo.jpg and report.PDF: 5000 + 3000 = 8000 B, and 8000 / 1024 gives 7.8
        // KB; the undated notes file alone makes the no date group of 500 B.
        Assert.Equal(["no date", "2024-03", "2024-05"], vm.Months.Select(b => b.Label));
        Assert.Equal(["500 B", "7.8 KB", "1000 B"], vm.Months.Select(b => b.Value));
        Assert.Equal(["photo.jpg", "report.PDF", "scan", "notes"], vm.LargestFiles.Select(b => b.Label));
        // Each fraction is the file's length over the largest one, 5000: 3000/5000 = 0.6,
        // 1000/5000 = 0.2 and 500/5000 = 0.1.
        Assert.Equal([1.0, 0.6, 0.2, 0.1], vm.LargestFiles.Select(b => Math.Round(b.Fraction, 2)));
        Assert.Equal("File chunks", vm.Space[0].Label);

        await vm.CheckOrphansAsync();
        // The orphan's label starts with its files_id, followed by a space and further text.
        Assert.Equal([orphan.ToString()], vm.Orphans.Select(o => o.Label.Split(' ')[0]));
        Assert.StartsWith("1 files_id without a file: 3 chunks, 3.0 KB.", vm.OrphansText);

        // "Show in files" on the largest bar opens the files tab with that file selected.
        var action = Assert.Single(view.LargestChart.ItemActions!(vm.LargestFiles[0]));
        await action.Run();
        var files = await Until(() => window.ActiveTab as BucketView);
        var selected = await Until(() => files.SelectedFile);
        // The cast makes both arguments BsonValue, so Assert.Equal compares them as one type.
        Assert.Equal((BsonValue)photo, selected.Id);
        window.Close();
    });

    [Fact]
    public async Task Summary_keeps_the_latest_twelve_months_and_reads_details_only_when_asked()
    {
        var db = StandIn.Client.GetDatabase(StandIn.NewDatabaseName());
        var bucket = new GridFSBucket(db, new GridFSBucketOptions { BucketName = "fs" });
        await UploadAsync(bucket, "undated", 10, null);
        // Months 1 to 12 fall in 2023; for month 13, 13 / 13 = 1 gives 2024 and 13 % 13 = 0 gives
        // January, so 13 consecutive months each hold one file of month bytes.
        for (var month = 1; month <= 13; month++)
            await UploadAsync(bucket, $"m{month}", month, new DateTime(2023 + month / 13, month % 13 == 0 ? 1 : month, 15));

        var full = await GridFsStats.SummaryAsync(db, "fs", details: true);
        Assert.Equal(14, full.Files);
        // The 10 bytes of the undated file plus 1 + 2 + … + 13 = 91 make 101 in all.
        Assert.Equal(10 + Enumerable.Range(1, 13).Sum(), full.FileBytes);
        // Thirteen dated months are one too many, so 2023-01 is dropped and the list runs from
        // 2023-02 to 2024-01; the undated file gets no entry here.
        Assert.Equal(Enumerable.Range(2, 12).Select(m => m <= 12 ? $"2023-{m:00}" : "2024-01"), full.Months.Select(g => g.Name));
        // m13 has 13 bytes, more than the 10 of the undated file.
        Assert.Equal("m13", full.Largest[0].FileName);

        // Without details the count and byte total still match, but the lists stay empty.
        var totals = await GridFsStats.SummaryAsync(db, "fs", details: false);
        Assert.Equal((14L, full.FileBytes), (totals.Files, totals.FileBytes));
        Assert.Empty(totals.Largest);
        Assert.Empty(totals.Types);
        Assert.Empty(totals.Months);
    }

    [Fact]
    public Task Files_tab_pages_and_filters_names_literally() => Ui.Run(async () =>
    {
        var dbName = StandIn.NewDatabaseName();
        var files = StandIn.Client.GetDatabase(dbName).GetCollection<BsonDocument>("fs.files");
        // The names f000 to f100 plus two .txt names make 103 files, all of zero length.
        await files.InsertManyAsync(Enumerable.Range(0, 101).Select(i => new BsonDocument { ["filename"] = $"f{i:000}", ["length"] = 0L })
            .Append(new BsonDocument { ["filename"] = "A+B.txt", ["length"] = 0L }).Append(new BsonDocument { ["filename"] = "AAB.txt", ["length"] = 0L }));
        var node = new BucketNode(new DatabaseNode(new ServerNode(StandIn.Connection()), dbName), "fs");
        var window = new MainWindow(new ConnectionRepository(Path.Combine(Ui.NewDataDirectory(), "settings.json")));
        window.Show();

        var view = new BucketView(node, window);
        window.OpenTab(view);
        // The first page holds 100 rows, and in ordinal order + and uppercase letters sort before
        // a lowercase f, so the two .txt names come first.
        await Until(() => view.Rows.Count == 100 ? view : null);
        Assert.Equal(["A+B.txt", "AAB.txt", "f000"], view.Rows.Take(3).Select(r => r.FileName));
        // The next-page button has no text, so it is found by its chevron icon.
        var next = view.GetLogicalDescendants().OfType<Button>().First(b => b.Content is MaterialIcon { Kind: MaterialIconKind.ChevronRight });
        Click(next);
        // 103 rows less the 100 of the first page leave three rows for the second.
        await Until(() => view.Rows.Count == 3 ? view : null);
        Assert.Equal(["f098", "f099", "f100"], view.Rows.Select(r => r.FileName));

        // The file name given is a filter of its own: "+" is no pattern and the case does not count.
        var filtered = new BucketView(node, window, "a+b.TXT");
        window.OpenTab(filtered);
        await Until(() => filtered.Rows.Count > 0 ? filtered : null);
        // AAB.txt is left out, although a+b.TXT read as a case-insensitive regular expression
        // would match it.
        Assert.Equal(["A+B.txt"], filtered.Rows.Select(r => r.FileName));
        window.Close();
    });

    [Fact]
    public void Summary_derives_disk_free_and_unexplained_bytes_from_both_collections()
    {
        // The fields mix int, long and double values, and the summary must read each one as a
        // number.
        var files = new BsonDocument { ["size"] = 300, ["storageSize"] = 200, ["totalIndexSize"] = 60, ["freeStorageSize"] = 10 };
        var chunks = new BsonDocument { ["count"] = 10, ["size"] = 5000L, ["storageSize"] = 4000.0, ["totalIndexSize"] = 100, ["freeStorageSize"] = 50 };
        // Local factory that varies only the file byte total; the other arguments are fixed and
        // both stats documents are shared.
        GridFsSummary Summary(long fileBytes) => new(1, fileBytes, 1024, null, null, [], [], [], files, chunks);

        var summary = Summary(3000);
        // Disk is both storage sizes plus both index sizes, 200 + 4000 + 60 + 100 = 4360; index is
        // 60 + 100 = 160; free is 10 + 50 = 60; data is 300 + 5000 = 5300.
        Assert.Equal((4360L, 160L, 60L, 5300L), (summary.DiskBytes, summary.IndexBytes, summary.FreeBytes, summary.DataBytes));
        // 5000 of chunk data less 3000 of files less 10 chunks × 64 bytes of overhead.
        Assert.Equal(1360, summary.UnexplainedChunkBytes);
        // 5000 − 4800 − 640 = −440, which is reported as 0 rather than as a negative number.
        Assert.Equal(0, Summary(4800).UnexplainedChunkBytes);
    }

    [Theory]
    [InlineData("a", 5.0, 5L)]
    [InlineData("b.c", 2.5, 2L)]
    [InlineData("b.d.e", 7.0, 7L)]
    [InlineData("b.text", 0.0, 0L)]
    [InlineData("b.missing.e", 0.0, 0L)]
    [InlineData("a.e", 0.0, 0L)]
    public void Numbers_are_read_along_dotted_paths(string path, double asDouble, long asLong)
    {
        // Holds a number at a, a double and a nested long under b, and a string that looks
        // numeric.
        var doc = BsonDocument.Parse("{ a: 5, b: { c: 2.5, d: { e: NumberLong(7) }, text: '12' } }");
        // Double and Long follow the path one dotted segment at a time. A string, a missing
        // segment or a path into a number gives 0, and Long of 2.5 gives 2.
        Assert.Equal((asDouble, asLong), (MongoStats.Double(doc, path), MongoStats.Long(doc, path)));
    }

    [Theory]
    [InlineData(0, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    [InlineData(157286400, "150 MB")]
    [InlineData(-2048, "-2.0 KB")]
    public void Bytes_are_shown_in_binary_units(double bytes, string text)
    {
        // The invariant culture keeps the decimal point, so 1.5 KB compares as text.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // 1536 / 1024 = 1.5 KB and 157286400 / 1024² = 150 MB; 1023 stays in bytes, and a negative
        // size keeps its sign.
        Assert.Equal(text, MongoStats.FormatBytes(bytes));
    }

    [Theory]
    [InlineData(45.4, "45 s")]
    [InlineData(200, "3 m 20 s")]
    [InlineData(9418, "2 h 37 m")]
    [InlineData(190800, "2 d 5 h")]
    public void Durations_show_their_two_largest_units(double seconds, string text)
    {
        // 9418 s is 2 h 36 m 58 s, shown as 2 h 37 m, so the smaller unit is rounded; 190800 s is
        // 2 d plus 18000 s, that is 2 d 5 h.
        Assert.Equal(text, MongoStats.FormatDuration(TimeSpan.FromSeconds(seconds)));
    }

    /// <summary>
    /// Byte i is i cast to byte, so the contents repeat every 256; only the length matters to these
    /// tests.
    /// </summary>
    static byte[] Bytes(int length) => Enumerable.Range(0, length).Select(i => (byte)i).ToArray();

    /// <summary>Uploads the bytes, then sets the upload date (a string when none) and the extra fields.</summary>
    static async Task<ObjectId> UploadAsync(GridFSBucket bucket, string name, int length, DateTime? uploaded, BsonDocument? set = null)
    {
        var id = await bucket.UploadFromBytesAsync(name, Bytes(length));
        // Falls back to an empty document so that uploadDate can always be added.
        set ??= [];
        // A date is marked UTC so it is stored as given, with no shift from local time; with no
        // date, the string unknown is stored in place of a date.
        set["uploadDate"] = uploaded is { } date ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : "unknown";
        // $set replaces uploadDate and adds or replaces the extra fields on the files document
        // just written.
        await bucket.Database.GetCollection<BsonDocument>(bucket.Options.BucketName + ".files")
            .UpdateOneAsync(new BsonDocument("_id", id), new BsonDocument("$set", set));
        return id;
    }
}
