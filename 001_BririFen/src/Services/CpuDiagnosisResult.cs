using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Services;

/// <summary>One heavy collection, with the time and number of operations mostly taken by the collection itself.</summary>
public sealed record CollectionLoad(string Namespace, double TimeMs, long Ops, string MainKind, double Share);

/// <summary>
/// Grouping of queries from Current Ops. One row usually corresponds to one automatic task
/// or one service query that runs many times.
/// </summary>
public sealed class RunningShape
{
    /// <summary>
    /// Namespace, operation, plan and app name, together with Shape, identify the group that
    /// matching Current Ops rows are counted into.
    /// </summary>
    public string Namespace { get; init; } = "";
    public string Operation { get; init; } = "";
    public string Plan { get; init; } = "";
    public string App { get; init; } = "";
    /// <summary>How many matching rows were found during the short sample.</summary>
    public int Seen { get; set; }
    /// <summary>How long this query has existed so far, in seconds.</summary>
    public double MaxSeconds { get; set; }
    /// <summary>How many matching rows were observed on average in one observation.</summary>
    public double Concurrency { get; set; }
    /// <summary>Modified query: concrete values are hidden.</summary>
    public string Example { get; set; } = "";
    public string Shape { get; set; } = "";
}

/// <summary>
/// Filled during one short check; Findings and Notes accumulate and are never cleared here, so
/// reuse a new instance per check.
/// </summary>
public sealed class CpuDiagnosisResult
{
    public DateTime MeasuredAt { get; set; }
    public double Seconds { get; set; }
    /// <summary>
    /// Null when the server does not report the core count; MongodCores is then not comparable to
    /// the machine size.
    /// </summary>
    public int? Cores { get; set; }

    /// <summary>CPU use of the database process, in logical cores.</summary>
    public double? MongodCores { get; set; }
    /// <summary>Whether the whole machine was busy at that moment, from 0 to 100 percent.</summary>
    public double? MachineBusy { get; set; }
    /// <summary>
    /// Share of machine time from 0 to 100 percent, like MachineBusy; null when the server does not
    /// report it.
    /// </summary>
    public double? MachineSteal { get; set; }
    public double? MachineIoWait { get; set; }
    /// <summary>
    /// Per-second rate over the measured Seconds window, not a running total; the counters below
    /// follow the same rule.
    /// </summary>
    public double OpsPerSecond { get; set; }
    public double KeysExamined { get; set; }
    public double DocsExamined { get; set; }
    public double DocsReturned { get; set; }
    public double DocsWritten { get; set; }
    public double CollectionScans { get; set; }
    public double InMemorySorts { get; set; }
    public double NewConnections { get; set; }
    public double Connections { get; set; }
    public double AppEvictions { get; set; }
    public double TtlDeleted { get; set; }
    /// <summary>
    /// Number of Current Ops observations taken; AverageActive averages active operations over
    /// these samples.
    /// </summary>
    public int Samples { get; set; }
    public double AverageActive { get; set; }
    public List<CollectionLoad> Collections { get; } = new();
    /// <summary>Query shapes found in Current Ops. Dynamic values are not included.</summary>
    public List<RunningShape> Running { get; } = new();
    public List<(Severity Severity, string Text)> Findings { get; } = new();
    public List<string> Notes { get; } = new();
}
