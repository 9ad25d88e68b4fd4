using BririFen.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BririFen.ViewModels.Tabs;

/// <summary>One row in a tool tab's job log: an install, extract,
/// restore or similar operation, with live counters and a duration
/// that settles when the job finishes.</summary>
public sealed partial class JobLogEntry : ObservableObject
{
    /// <summary>
    /// Each field generates a public property. The computed texts below refresh only through the
    /// On...Changed hooks, so a new computed text needs its own notification there.
    /// </summary>
    [ObservableProperty] private JobEntryStatus _status;
    [ObservableProperty] private string _action = "";
    [ObservableProperty] private long _processed;
    [ObservableProperty] private long? _total;
    [ObservableProperty] private long _inserted;
    [ObservableProperty] private long _replaced;
    [ObservableProperty] private long _skipped;
    [ObservableProperty] private long _deleted;
    [ObservableProperty] private long _bytes;
    [ObservableProperty] private string _duration = "";
    [ObservableProperty] private string _message = "";

    /// <summary>What the job operated on -- an archive file, or
    /// <c>server/database</c> for a live restore.</summary>
    public required string Source { get; init; }

    /// <summary>Where the job is going -- the extraction folder, or
    /// <c>server/database</c> for a live restore.</summary>
    public required string Target { get; init; }

    /// <summary>Document count as displayed: <c>123 / 456</c> when the
    /// total is known, otherwise just the running count.</summary>
    public string DocumentsText => Status != JobEntryStatus.Queued
        ? $"{Processed:N0}" + (Total is long t ? $" / {t:N0}" : "")
        : "";

    /// <summary>Human-readable size. Empty until the job reports bytes.</summary>
    public string SizeText => Bytes <= 0 ? "" : MongoStats.FormatBytes(Bytes);

    /// <summary>The message as a single line, for the narrow grid cell --
    /// newlines show as spaces, the full text is one hover away.</summary>
    public string MessageLine => Message.ReplaceLineEndings(" ");

    public bool IsFailed => Status == JobEntryStatus.Failed;

    /// <summary>True once the job is neither waiting, running nor paused.</summary>
    public bool IsFinished =>
        !(Status is JobEntryStatus.Queued or JobEntryStatus.Running or JobEntryStatus.Paused);

    /// <summary>
    /// The generated Status notification covers only Status, so each text computed from it is
    /// raised here. DocumentsText depends on Status because queued rows show blank.
    /// </summary>
    partial void OnStatusChanged(JobEntryStatus value)
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(IsFailed));
        OnPropertyChanged(nameof(IsFinished));
        OnPropertyChanged(nameof(DocumentsText));
    }
    /// <summary>
    /// Processed 1200 with Total 5000 shows "1,200 / 5,000" in an English culture. A null Total
    /// shows "1,200".
    /// </summary>
    partial void OnProcessedChanged(long value) => OnPropertyChanged(nameof(DocumentsText));
    partial void OnTotalChanged(long? value) => OnPropertyChanged(nameof(DocumentsText));
    partial void OnBytesChanged(long value) => OnPropertyChanged(nameof(SizeText));
    /// <summary>
    /// A message "a\nb" displays as "a b".
    /// </summary>
    partial void OnMessageChanged(string value) => OnPropertyChanged(nameof(MessageLine));

    public string StatusText => Status.ToString();
}
