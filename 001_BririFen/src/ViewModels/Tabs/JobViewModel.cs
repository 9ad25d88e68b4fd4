using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using MongoDB.Bson;
using MongoDB.Driver;
using BririFen.Services;

namespace BririFen.ViewModels.Tabs;

/// Common surface of the progress-bearing operations (copy, backup, restore).
public abstract partial class JobViewModel : ObservableObject
{
	protected CancellationTokenSource? Cts;
	private CollisionAction? _applyToAll;

	[ObservableProperty] private bool _isRunning;
	[ObservableProperty] private double _progress;
	[ObservableProperty] private bool _hasErrors;
	[ObservableProperty] private JobLogEntry? _selectedEntry;

	[ObservableProperty] private string _summary = "Preparing…";

	public abstract string Title { get; }
	public abstract string Kind { get; }
	public abstract MaterialIconKind Icon { get; }

	public ObservableCollection<JobLogEntry> Log { get; } = [];
	public ObservableCollection<string> Warnings { get; } = [];
	/// Overall stopwatch for the whole job.
	protected readonly Stopwatch Stopwatch = new();

	/// Connection ids the job reads from or writes to.
	protected abstract IEnumerable<string> ConnectionIds { get; }

	/// <summary>
	/// A non-null default acts as an answer already chosen for every target, so the collision
	/// prompt is never shown.
	/// </summary>
	protected JobViewModel(CollisionAction? defaultAction = null) => _applyToAll = defaultAction;

	public bool HasWarnings => Warnings.Count > 0;

	/// Asks how to handle an existing target. Null cancels the whole job.
	public Func<CopyCollision, Task<CollisionDecision?>>? ResolveCollision { get; set; }

	/// Raised when the job has finished.
	public event Action? Completed;

	/// Whether the write counters (inserted/replaced/skipped) are shown next to the documents.
	public virtual bool ShowWriteCounts => true;

	/// Whether the on-disk size column is shown.
	public virtual bool ShowSize => false;

	/// Whether the deletion counter is shown.
	public virtual bool ShowDeleted => false;

	public void Cancel() => Cts?.Cancel();

	/// <summary>
	/// CanRetry reads IsRunning, so bindings need a change notice whenever the running state flips.
	/// </summary>
	partial void OnIsRunningChanged(bool value) => OnPropertyChanged(nameof(CanRetry));

	// ── Per-entry pause / resume / cancel ────────────────────────────────────

	/// Whether this entry can be paused right now.
	public virtual bool CanPause(JobLogEntry entry) => false;
	/// Whether this entry can be resumed (it is currently paused).
	public virtual bool CanResume(JobLogEntry entry) => false;
	/// Whether this entry can be cancelled.
	public virtual bool CanCancelEntry(JobLogEntry entry) => false;

	public virtual void Pause(JobLogEntry entry) { }
	public virtual void Resume(JobLogEntry entry) { }
	public virtual void CancelEntry(JobLogEntry entry) { }

	/// Whether the job uses the given connection.
	public bool UsesConnection(string connectionId) => ConnectionIds.Contains(connectionId);

	/// Runs the job with its connections leased for the duration of the run.
	public async Task RunAsync()
	{
		// The lease is disposed when ExecuteAsync returns or throws, so the connections stay
		// leased for exactly one run.
		using var lease = MongoClients.Lease(ConnectionIds);
		await ExecuteAsync();
	}

	/// The subclass part: the actual work of the job.
	protected abstract Task ExecuteAsync();

	protected void RaiseCompleted() => Completed?.Invoke();

	/// A caution for the job as a whole, shown in the job window.
	protected void AddWarning(string warning)
	{
		Warnings.Add(warning);
		OnPropertyChanged(nameof(HasWarnings));
	}

	// ── Overall progress ───────────────────────────────────────────────────────

	/// Grand total of expected documents across the job; unset when it is not known up
	/// front, in which case the per-entry totals add up instead.
	protected long? GrandTotal { get; set; }

	/// Document-based progress across the whole job: a finished entry counts its full size and a
	/// running one only what it has actually read.
	protected double DocumentsFraction()
	{
		double done = 0, total = 0;
		foreach (var entry in Log)
		{
			if (GrandTotal is { } grand)
			{
				// With a known grand total, a finished entry counts at least its own total, even
				// if fewer documents were read.
				done += entry.IsFinished ? Math.Max(entry.Total ?? 0, entry.Processed) : entry.Processed;
				continue;
			}
			// A skipped collection counts as a single unit.
			long share = entry.Status == JobEntryStatus.Skipped ? 1 : Math.Max(entry.Total ?? 1, 1);
			total += share;
			done += entry.IsFinished ? share : Math.Min(entry.Processed, share);
		}
		if (GrandTotal is { } probed) total = Math.Max(probed, 1);
		// Capped at 0.99 so the bar never shows complete from document counts alone.
		return total == 0 ? 0 : Math.Min(done / total, 0.99);
	}

	/// Running total of documents — the grand total when known, else the per-entry totals;
	/// a skipped collection contributes nothing.
	protected long TotalDocuments => GrandTotal ?? Log.Where(e => e.Status != JobEntryStatus.Skipped).Sum(e => e.Total ?? 0);

	/// `dbStats.objects` — the document count MongoDB maintains for a whole database. Null
	/// when the command fails (in which case the caller falls back to summing).
	protected static async Task<long?> DatabaseDocumentsAsync(IMongoDatabase db, CancellationToken ct)
	{
		try
		{
			var stats = await db.RunCommandAsync<BsonDocument>(new BsonDocument("dbStats", 1), cancellationToken: ct);
			// A reply without "objects" yields 0 rather than null.
			return stats.GetValue("objects", 0).ToInt64();
		}
		catch (MongoException) { return null; }
	}

	// ── Throttle helper ─────────────────────────────────────────────────────────

	private long _lastUpdate;
	private bool _updateScheduled;

	/// Throttle a callback so the UI is not hammered with updates for large collections.
	protected void Throttle(Action update)
	{
		var now = Environment.TickCount64;
		// An update runs at once only if 250 ms have passed and none is pending.
		if (now - _lastUpdate >= 250 && !_updateScheduled)
		{
			_lastUpdate = now;
			update();
			return;
		}
		// While a delayed update is pending, later callbacks are dropped; the pending one runs the
		// callback that scheduled it.
		if (_updateScheduled) return;
		_ = ThrottleDelayAsync(update);
	}

	private async Task ThrottleDelayAsync(Action update)
	{
		_updateScheduled = true;
		// Waits out the rest of the window, at least 1 ms; e.g. last update 100 ms ago means a 150
		// ms wait.
		var wait = Math.Max(250 - (Environment.TickCount64 - _lastUpdate), 1);
		await Task.Delay(TimeSpan.FromMilliseconds(wait));
		_updateScheduled = false;
		_lastUpdate = Environment.TickCount64;
		// A delayed update is skipped once the job has stopped running.
		if (IsRunning) update();
	}

	// ── Retry ──────────────────────────────────────────────────────────────────

	/// Starts a new job.
	public Action<JobViewModel>? StartJob { get; set; }

	public bool CanRetry => !IsRunning && StartJob is not null && SupportsRetry
		&& Log.Any(e => e.Status is JobEntryStatus.Failed or JobEntryStatus.Cancelled);

	protected virtual bool SupportsRetry => false;

	protected virtual JobViewModel? CreateRetryJob() => null;

	/// Starts the retry job, when there is one.
	public void RetryFailed()
	{
		if (!CanRetry) return;
		// StartJob is non-null here because CanRetry checked it.
		if (CreateRetryJob() is { } retry) StartJob!(retry);
	}

	/// Progress callback that shows a message on the entry while it is running.
	protected static Action<string> ShowRetrying(JobLogEntry entry) =>
		((IProgress<string>)new Progress<string>(message => { if (entry.Status == JobEntryStatus.Running) entry.Message = message ?? ""; })).Report;

	/// Marks every still-active entry cancelled — a cancelled job leaves nothing in progress —
	/// and selects the first failure when there is one.
	protected void FinishLog()
	{
		foreach (var entry in Log.Where(e => !e.IsFinished))
		{
			// Only paused entries get an explanation; other unfinished ones just become Cancelled.
			if (entry.Status == JobEntryStatus.Paused) entry.Message = "Cancelled while paused.";
			entry.Status = JobEntryStatus.Cancelled;
		}
		HasErrors = Log.Any(e => e.Status == JobEntryStatus.Failed);
		// An entry the user already selected is kept.
		SelectedEntry ??= Log.FirstOrDefault(e => e.Status == JobEntryStatus.Failed);
		OnPropertyChanged(nameof(CanRetry));
	}

	// ── Collision resolution ──────────────────────────────────────────────────

	/// Asks what to do about an existing target and records the one-time "apply to all"
	/// default. Null means the whole job was cancelled.
	protected async Task<CollisionAction?> DecideCollisionAsync(JobLogEntry entry, bool isView, IMongoCollection<BsonDocument> target, int remaining, CancellationToken ct)
	{
		// Once "apply to all" is chosen, or a constructor default is set, every later target gets
		// that action without asking.
		if (_applyToAll is { } preset) return preset;
		Summary = "Target exists: " + entry.Target;
		long? count = null;
		// Only a real collection has a count to show; a view cannot be counted directly.
		if (!isView)
		{
			// A failed or timed-out count leaves the count null; the prompt is still shown.
			try { count = await Task.Run(() => target.EstimatedDocumentCountAsync(cancellationToken: ct), ct); }
			catch (Exception ex) when (ex is MongoException or TimeoutException) { }
		}
		// With no handler, the target gets AddNew and nothing is remembered for later targets.
		var decision = ResolveCollision is null ? new CollisionDecision(CollisionAction.AddNew, false)
			: await ResolveCollision(new CopyCollision(entry.Source, entry.Target, isView, count, remaining));
		// A null answer cancels the shared token, stopping the whole job.
		if (decision is null) { Cts?.Cancel(); return null; }
		if (decision.ApplyToAll) _applyToAll = decision.Action;
		return decision.Action;
	}

	// ── Export ──────────────────────────────────────────────────────────────────

	public string ToText()
	{
		var sb = new StringBuilder();
		sb.AppendLine(Title);
		sb.AppendLine(Summary);
		sb.AppendLine();
		// Header and rows test the same flags, so the columns stay aligned.
		sb.AppendLine("Status\tSource\tTarget\tAction\tDocuments"
			+ (ShowSize ? "\tSize" : "")
			+ (ShowWriteCounts ? "\tInserted\tReplaced\tSkipped" : "")
			+ (ShowDeleted ? "\tDeleted" : "") + "\tTime\tMessage");
		foreach (var entry in Log)
		{
			sb.AppendLine($"{entry.Status}\t{entry.Source}\t{entry.Target}\t{entry.Action}\t{entry.DocumentsText}"
				+ (ShowSize ? "\t" + entry.SizeText : "")
				+ (ShowWriteCounts ? $"\t{entry.Inserted}\t{entry.Replaced}\t{entry.Skipped}" : "")
				+ (ShowDeleted ? $"\t{entry.Deleted}" : "")
				+ "\t" + entry.Duration + "\t" + entry.MessageLine);
		}

		if (Warnings.Count > 0)
		{
			sb.AppendLine();
			sb.AppendLine("Warnings");
			foreach (var w in Warnings) sb.AppendLine(w);
		}
		return sb.ToString();
	}

	// ── Error description ──────────────────────────────────────────────────────

	/// A bulk write that the server rejected lists the reason per document; anything else
	/// still describes itself through MongoClients.
	protected static string DescribeError(Exception ex)
	{
		if (ex is not MongoBulkWriteException bulk) return MongoClients.DescribeError(ex);

		var lines = new List<string>();
		if (bulk.WriteErrors.Count > 0)
		{
			lines.Add($"{bulk.WriteErrors.Count:N0} document{(bulk.WriteErrors.Count == 1 ? "" : "s")} could not be written:");
			// At most five errors are listed; e.g. 12 errors show five lines and "… and 7 more".
			lines.AddRange(bulk.WriteErrors.Take(5).Select(e => $"• (code {e.Code}) {e.Message}"));
			if (bulk.WriteErrors.Count > 5) lines.Add($"• … and {bulk.WriteErrors.Count - 5:N0} more");
		}
		if (bulk.WriteConcernError is { } concern)
			lines.Add($"Write concern error (code {concern.Code}): {concern.Message}");
		// With neither write nor write concern errors, the exception's own message is used.
		return lines.Count > 0 ? string.Join(Environment.NewLine, lines) : ex.Message;
	}

	// ── Duration formatting ─────────────────────────────────────────────────────

	protected static string FormatDuration(TimeSpan span) =>
		span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes} min {span.Seconds} s" : $"{span.TotalSeconds:0.0} s";

	protected static string Plural(int count, string word) => $"{count:N0} {word}{(count == 1 ? "" : "s")}";
}
