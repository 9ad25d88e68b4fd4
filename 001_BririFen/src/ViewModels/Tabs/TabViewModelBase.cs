using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BririFen.ViewModels.Tabs;

/// <summary>One row of a small read-only report grid.</summary>
public record StatItem(string Label, string Value, string? Detail = null);

/// <summary>
/// Base for the small read-only tabs: it holds the busy, error and status state,
/// the load wrapper and the bar-chart conversion.
/// </summary>
public abstract partial class TabViewModelBase : ObservableObject
{
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _error;
    /// <summary>A one-line status message.</summary>
    [ObservableProperty] private string? _status;

    /// <summary>
    /// Cancellation sets Status rather than Error, and other exceptions become Error instead of
    /// being rethrown.
    /// </summary>
    protected async Task ExecuteAsync(System.Func<Task> action)
    {
        IsBusy = true;
        Error = null;
        try { await action(); }
        catch (System.OperationCanceledException) { Status = "Cancelled."; }
        catch (System.Exception ex) { Error = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>Turns a list of numeric rows into proportional bar-chart rows, scaling the
    /// largest value to a full-width bar.</summary>
    protected static List<BarItem> ToBars<T>(IEnumerable<T> items, System.Func<T, string> label,
        System.Func<T, double> value, System.Func<double, string> format)
    {
        // Materialized so that items is enumerated only once.
        var list = items.ToList();
        // Max throws on an empty sequence, hence the guard. When max is zero or below, every
        // fraction is 0. Values 5 and 20 give 0.25 and 1.0.
        double max = list.Count == 0 ? 0 : list.Max(value);
        return list.Select(i => new BarItem(label(i), format(value(i)),
            max > 0 ? value(i) / max : 0, null)).ToList();
    }
}
