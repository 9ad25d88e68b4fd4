using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BririFen.Services;

namespace BririFen.ViewModels.Tabs;

/// <summary>Statistics of a GridFS bucket: summary cards, what takes up the storage space, the largest files and chunk leftovers.</summary>
public partial class BucketStatsViewModel : TabViewModelBase
{
    readonly BucketNode _node;

    public BucketStatsViewModel(BucketNode node)
    {
        _node = node;
        // Every list starts empty instead of null so the view and HasOrphans can read Count before
        // the first load.
        cards = Array.Empty<StatItem>();
        space = Array.Empty<BarItem>();
        largestFiles = Array.Empty<BarItem>();
        types = Array.Empty<BarItem>();
        months = Array.Empty<BarItem>();
        orphans = Array.Empty<BarItem>();
        _largest = new();
    }

    public BucketNode Node => _node;

    /// <summary>The last loaded summary of the bucket.</summary>
    public GridFsSummary? Summary { get; private set; }

    [ObservableProperty]
    IReadOnlyList<StatItem> cards;  //summary cards

    [ObservableProperty]
    IReadOnlyList<BarItem> space;  //what takes up the disk space

    [ObservableProperty]
    IReadOnlyList<BarItem> largestFiles;  //the largest files

    [ObservableProperty]
    IReadOnlyList<BarItem> types;  //the file types

    [ObservableProperty]
    IReadOnlyList<BarItem> months;  //the upload months

    [ObservableProperty]
    IReadOnlyList<BarItem> orphans;  //the largest groups of orphan chunks

    [ObservableProperty]
    string? orphansText;

    [ObservableProperty]
    bool isCheckingOrphans;

    public bool HasOrphans => Orphans.Count > 0;

    /// <summary>
    /// HasOrphans depends on Orphans, so it is raised whenever the list is replaced.
    /// </summary>
    partial void OnOrphansChanged(IReadOnlyList<BarItem> value) => OnPropertyChanged(nameof(HasOrphans));

    /// <summary>The bars of the largest files together with their files.</summary>
    List<(BarItem Bar, GridFsFileInfo File)> _largest;
    CancellationTokenSource? _orphansCts;

    /// <summary>The complete file name of the largest file bar (the bars themselves are cut off: progress bars can't wrap their text).</summary>
    public string? FileNameOf(BarItem item) => _largest.FirstOrDefault(l => l.Bar == item).File?.FileName;

    [RelayCommand]
    Task LoadAsync() => ExecuteAsync(async () =>
    {
        var db = _node.DatabaseNode.Database;
        var summary = await Task.Run(() => GridFsStats.SummaryAsync(db, _node.Name, details: true));
        Summary = summary;

        //the file chunks are compressed by the server as well
        var storage = summary.ChunkStorage + summary.MetadataStorage;
        // Ratio of uncompressed data to storage: 300 MB of data in 100 MB of chunk and metadata
        // storage gives 3.0×; an empty store gives 0 and is shown as hardly compressed.
        var ratio = storage > 0 ? (double)summary.DataBytes / storage : 0.0;
        var lost = summary.UnexplainedChunkBytes;

        Cards = new StatItem[]
        {
            new("Files", MongoStats.FormatNumber(summary.Files),
                summary.FirstUpload is { } first && summary.LastUpload is { } last
                    ? $"uploaded {first:d} – {last:d}" : null),
            new("Size of the files", MongoStats.FormatBytes(summary.FileBytes),
                summary.Files > 0 ? "as uploaded · average " + MongoStats.FormatBytes((double)summary.FileBytes / summary.Files) : "as uploaded"),
            new("Largest file",
                summary.Largest.Count > 0 ? MongoStats.FormatBytes(summary.Largest[0].Length) : "–",
                summary.Largest.Count > 0 ? summary.Largest[0].FileName : null),
            new("On disk", MongoStats.FormatBytes(summary.DiskBytes),
                ratio >= 1.1 ? $"chunks, metadata, indexes · {ratio:0.0}× compressed" : "chunks, metadata, indexes · hardly compressed"),
            new("Reusable space", MongoStats.FormatBytes(summary.FreeBytes),
                summary.FreeBytes > 0 ? "after deletes · compact releases it" : "nothing to release"),
            new("Chunks", MongoStats.FormatNumber(summary.Chunks),
                summary.ChunkSize > 0 ? "chunk size " + MongoStats.FormatBytes(summary.ChunkSize) : null),
            new("Indexes", MongoStats.FormatBytes(summary.IndexBytes), "of .files and .chunks"),
            new("Chunk data without a file",
                lost > 0 ? "≈ " + MongoStats.FormatBytes(lost) : "none",
                lost > 0 ? "estimate · check orphaned chunks" : "chunks match the file sizes"),
        };

        //what takes up the space: each part of the servers' storage estimate counts only its live part (the free part is separate)
        Space = Share(new[]
        {
            ("File chunks", summary.ChunkStorage - MongoStats.Long(summary.ChunksStats, "freeStorageSize")),
            ("File metadata (.files)", summary.MetadataStorage - MongoStats.Long(summary.FilesStats, "freeStorageSize")),
            ("Indexes", summary.IndexBytes),
            ("Reusable", summary.FreeBytes),
        }, summary.DiskBytes);

        //shorten the names of the largest files (the tooltip and <see cref="FileNameOf"/> keep the whole name);
        //the bars are measured against the largest file
        _largest = summary.Largest.Select(f => (Bar(Shorten(f.FileName), f.Length, summary.Largest[0].Length,
            $"{f.FileName}\n{MongoStats.FormatBytes(f.Length)}{(f.UploadDate is { } d ? $" · uploaded {d:g}" : "")}\n_id: {f.Id}"), f)).ToList();
        // The bars are built from _largest so FileNameOf can find a bar by reference; a new load
        // replaces both together.
        LargestFiles = _largest.Select(l => l.Bar).ToList();
        Types = Groups(summary.Types);
        Months = Groups(summary.Months);
        Status = $"Loaded {DateTime.Now:T}";
    });

    /// <summary>Looks for chunks whose files_id has no file document.</summary>
    public async Task CheckOrphansAsync()
    {
        // Without a loaded summary the chunk size is unknown, so the check does nothing until a
        // load has completed.
        if (Summary is not { } summary) { return; }
        _orphansCts?.Cancel();
        // The field is replaced before the old run finishes, so the old run's finally sees a
        // different source and leaves the field alone; only the run that still owns it clears it.
        var cts = _orphansCts = new CancellationTokenSource();
        IsCheckingOrphans = true;
        OrphansText = "Checking the chunks…";
        try
        {
            var db = _node.DatabaseNode.Database;
            // Progress reports on the context it was created on, so the text is updated from the
            // UI thread while the search runs on the pool.
            var progress = new Progress<long>(n => OrphansText = "Checked " + MongoStats.FormatNumber(n) + " files_id of the chunks…");
            // The token is passed both to the search and to Task.Run, so a stop before the work
            // starts also ends in OperationCanceledException and shows "Stopped.".
            var all = await Task.Run(() => GridFsStats.FindOrphansAsync(db, _node.Name, summary.ChunkSize, progress, cts.Token), cts.Token);
            // Only the 15 largest groups get bars, assuming the search returns them largest first;
            // the counts and sums in the text below still cover every group found.
            var top = all.Take(15).ToList();
            // Each bar is measured against the first group, so with 4 MB first and 1 MB later the
            // later bar fills 0.25.
            Orphans = top.Select(o => Bar(o.Created is { } created ? $"{o.FilesId} ({created:g})" : o.FilesId!.ToString(), o.Bytes, top[0].Bytes,
                $"files_id: {o.FilesId}\n{MongoStats.FormatNumber(o.Chunks)} chunks · {MongoStats.FormatBytes(o.Bytes)}")).ToList();
            OrphansText = all.Count > 0
                ? $"{MongoStats.FormatNumber(all.Count)} files_id without a file: {MongoStats.FormatNumber(all.Sum(o => o.Chunks))} chunks, {MongoStats.FormatBytes(all.Sum(o => o.Bytes))}. "
                  + "Left by interrupted uploads or by deletes of the file document only; a file being uploaded right now is listed too."
                : "No orphaned chunks: every chunk belongs to a file.";
        }
        // A run replaced by a newer check leaves the text and the checking flag to it.
        catch (OperationCanceledException) { if (_orphansCts == cts) OrphansText = "Stopped."; }
        catch (Exception ex) { OrphansText = MongoClients.DescribeError(ex); }
        finally { if (_orphansCts == cts) { _orphansCts = null; IsCheckingOrphans = false; } cts.Dispose(); }
    }

    /// <summary>Stops the chunks check.</summary>
    public void StopOrphans() => _orphansCts?.Cancel();

    /// <summary>
    /// Names over 48 characters keep 22 characters on each side of the ellipsis, 45 in all, so each
    /// end of the name stays visible.
    /// </summary>
    static string Shorten(string name) => name.Length <= 48 ? name : name[..22] + "…" + name[^22..];

    /// <summary>A bar measured against a maximum (0..1).</summary>
    static BarItem Bar(string label, double value, double max, string toolTip)
        => new(label, MongoStats.FormatBytes(value), max > 0 ? value / max : 0, toolTip);

    /// <summary>A group list: one bar per group, measured against the largest.</summary>
    static List<BarItem> Groups(IReadOnlyList<GridFsGroup> groups)
    {
        // Max throws on an empty sequence, so an empty group list is checked first and gives no
        // bars.
        var max = groups.Count == 0 ? 0 : groups.Max(g => g.Bytes);
        return groups.Select(g => Bar(g.Name, g.Bytes, max, $"{g.Name}\n{MongoStats.FormatNumber(g.Files)} file{(g.Files == 1 ? "" : "s")} · {MongoStats.FormatBytes(g.Bytes)}")).ToList();
    }

    /// <summary>Parts of a total, measured against the largest and against the total.</summary>
    static List<BarItem> Share(IReadOnlyList<(string Name, long Bytes)> parts, long total)
    {
        // Max runs before the filter, so all four parts are needed here; a list where every part
        // is zero or negative yields a non-positive max and no bars.
        var max = parts.Max(p => p.Bytes);
        // Parts of zero or below are dropped, which also hides a live part that came out negative
        // after its free space was taken off.
        return parts.Where(p => p.Bytes > 0)
            .Select(p => Bar(p.Name, p.Bytes, max, p.Name + ": " + MongoStats.FormatBytes(p.Bytes) +
                (total > 0 ? $" ({(double)p.Bytes / total:P1} of the bucket)" : ""))).ToList();
    }
}
