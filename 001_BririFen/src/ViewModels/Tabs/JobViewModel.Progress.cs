using BririFen.Services;

namespace BririFen.ViewModels.Tabs;

public abstract partial class JobViewModel
{
    /// <summary>
    /// A copy's progress written into its log entry while the entry runs; a paused or cancelled
    /// entry keeps the counts it had. <paramref name="update"/> refreshes the job's progress.
    /// </summary>
    protected static IProgress<CopyProgress> EntryProgress(JobLogEntry entry, Action update) => new Progress<CopyProgress>(p =>
    {
        if (entry.Status != JobEntryStatus.Running) return;
        entry.Processed = p.Processed;
        entry.Total = p.Total;
        entry.Inserted = p.Inserted;
        entry.Replaced = p.Replaced;
        update();
    });
}
