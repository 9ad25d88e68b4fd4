using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MongoDB.Bson;
using MongoDB.Driver;
using BririFen.Models;
using BririFen.Services;

namespace BririFen.ViewModels.Tabs;

/// <summary>One side of a comparison: a connection, database and collection.</summary>
public sealed record CompareSide(SavedConnection Connection, string Database, string? Collection)
{
    /// <summary>
    /// When Collection is null, the display shows just the connection and database.
    /// </summary>
    public string Display => Connection.Name + " / " + Database + (Collection is null ? "" : "." + Collection);

    /// <summary>The collection name, or, for a whole-database comparison, <paramref name="name"/>.</summary>
    public string CollectionFor(string name) => Collection ?? name;

    /// <summary>The same connection and database, on the named collection.</summary>
    public CompareSide For(string name) => this with { Collection = CollectionFor(name) };

    public IMongoDatabase GetDatabase() => MongoClients.Get(Connection).GetDatabase(Database);

    public IMongoCollection<BsonDocument> GetCollection(string name) =>
        GetDatabase().GetCollection<BsonDocument>(CollectionFor(name));
}

/// <summary>A pair of collections to compare - or, when the collection is null, a pair of databases collection by collection.</summary>
public sealed record CompareRequest(
    CompareSide Left,
    CompareSide Right,
    BsonDocument? Filter = null,
    IReadOnlySet<string>? IgnoredFields = null)
{
    /// <summary>
    /// Only the left side is checked, so both sides are expected to be set the same way.
    /// </summary>
    public bool IsDatabase => Left.Collection is null;

    /// <summary>
    /// A missing filter becomes an empty document, which matches every document. A missing ignore
    /// set becomes an empty set with ordinal matching.
    /// </summary>
    public CompareOptions Options(Action<string>? retrying = null) => new()
    {
        Filter = Filter ?? new(),
        IgnoredFields = IgnoredFields ?? new HashSet<string>(StringComparer.Ordinal),
        Retrying = retrying
    };
}

/// <summary>One collection's entry in a (possibly database-wide) comparison.</summary>
public sealed partial class CompareItem : ObservableObject
{
    public required string Name { get; init; }
    public required JobLogEntry Entry { get; init; }

    /// <summary>Counts set by the comparison.</summary>
    [ObservableProperty] private CompareOutcome _outcome;
    [ObservableProperty] private long _onlyLeft;
    [ObservableProperty] private long _onlyRight;
    [ObservableProperty] private long _different;
    [ObservableProperty] private long _same;

    /// <summary>The document differences found so far, capped at the limit passed to AddDifferences - the counts
    /// keep the exact totals.</summary>
    private readonly List<DocumentDifference> _differences = [];
    private readonly object _sync = new();

    [ObservableProperty] private string _note = "";

    public bool LeftExists { get; init; }
    public bool RightExists { get; init; }
    public bool IsView { get; init; }

    public bool HasCounts => Outcome is CompareOutcome.Same or CompareOutcome.Different;
    public long Differences => OnlyLeft + OnlyRight + Different;
    public string OnlyLeftText => CountText(OnlyLeft);
    public string OnlyRightText => CountText(OnlyRight);
    public string DifferentText => CountText(Different);
    public string SameText => CountText(Same);

    /// <summary>
    /// While a comparison is running, a zero count shows as "0". Before any counts exist it shows
    /// as blank, unless the count is already above zero.
    /// </summary>
    private string CountText(long count) =>
        HasCounts || Entry.Status == JobEntryStatus.Running || count > 0 ? count.ToString("N0") : "";
    public int ListedCount
    {
        get { lock (_sync) return _differences.Count; }
    }

    /// <summary>
    /// Both sides shrink on a sync, so truncation stays correct. For example, with 500 differences
    /// counted and 100 listed, syncing 100 leaves 400 counted against 0 listed, which is still
    /// truncated.
    /// </summary>
    public bool IsTruncated => Differences > ListedCount;

    public event Action? DifferencesChanged;

    /// <summary>A copy of the differences listed so far.</summary>
    public IReadOnlyList<DocumentDifference> SnapshotDifferences()
    {
        lock (_sync) return [.. _differences];
    }

    internal void AddDifferences(IReadOnlyList<DocumentDifference> found, int maxListed)
    {
        lock (_sync)
        {
            // More than the cap are still counted in the collection counts - only the list is capped.

            int room = maxListed - _differences.Count;
            // Once the list holds maxListed entries, later batches are dropped. The event is not
            // raised for a dropped batch.
            if (room <= 0) return;
            _differences.AddRange(found.Take(room));
        }
        // The event is raised outside the lock, so a handler that calls SnapshotDifferences or
        // ListedCount does not run while the lock is held.
        DifferencesChanged?.Invoke();
    }

    /// <summary>Takes out the documents just synced and lowers their counts.</summary>
    public void RemoveSynced(IReadOnlyList<DocumentDifference> synced)
    {
        // Differences are matched by their id key, not by object reference, so a synced list built
        // apart from this item still removes the listed entries.
        var ids = synced.Select(d => MongoComparer.IdKey(d.Id!)).ToHashSet();
        lock (_sync) _differences.RemoveAll(d => ids.Contains(MongoComparer.IdKey(d.Id!)));
        // Each count is clamped at zero. Without the clamp, syncing a document twice, or one that
        // was never counted, would drive a count negative.
        OnlyLeft = Math.Max(OnlyLeft - synced.Count(d => d.Kind == DifferenceKind.OnlyLeft), 0);
        OnlyRight = Math.Max(OnlyRight - synced.Count(d => d.Kind == DifferenceKind.OnlyRight), 0);
        Different = Math.Max(Different - synced.Count(d => d.Kind == DifferenceKind.Different), 0);

        // Documents that differed are now alike, so they count as the same.

        Same += synced.Count(d => d.Kind == DifferenceKind.Different);
        // Only an item that had counts is promoted to Same. A pending or failed item stays as it
        // is even when every count reaches zero.
        if (Differences == 0 && HasCounts) Outcome = CompareOutcome.Same;
        // The count texts and totals are computed properties, so setting the counts alone does not
        // notify them. This call raises their change events.
        RefreshCounts();
        DifferencesChanged?.Invoke();
    }

    internal void Clear()
    {
        lock (_sync) _differences.Clear();
        DifferencesChanged?.Invoke();
    }

    internal void RefreshCounts()
    {
        OnPropertyChanged(nameof(Differences));
        OnPropertyChanged(nameof(ListedCount));
        OnPropertyChanged(nameof(IsTruncated));
        OnPropertyChanged(nameof(HasCounts));
        OnPropertyChanged(nameof(OutcomeText));
        OnPropertyChanged(nameof(OnlyLeftText));
        OnPropertyChanged(nameof(OnlyRightText));
        OnPropertyChanged(nameof(DifferentText));
        OnPropertyChanged(nameof(SameText));
    }

    partial void OnOutcomeChanged(CompareOutcome value) => RefreshCounts();

    public string OutcomeText => Outcome switch
    {
        CompareOutcome.Pending => "",
        CompareOutcome.Same => "Same",
        CompareOutcome.Different => "Different",
        CompareOutcome.OnlyLeft => "Only left",
        CompareOutcome.OnlyRight => "Only right",
        _ => "Failed"
    };
}
