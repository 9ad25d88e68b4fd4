/*
 * Gives each tab a suffix that tells apart tabs sharing a header: the server name when they span
 * servers, and the database name when same-server tabs span databases.
 */
using System.Collections.Generic;
using System.Linq;

namespace BririFen.ViewModels;

public static class TabSuffixes
{
    public static IReadOnlyList<string> For(IReadOnlyList<ITabContent> tabs)
    {
        var suffixes = new string[tabs.Count];
        // Carrying each index through the grouping writes every suffix back at its tab's input
        // position.
        foreach (var group in tabs.Select((tab, index) => (tab, index)).GroupBy(t => t.tab.Header))
        {
            var includeServer = group.Select(t => t.tab.Server).Distinct().Count() > 1;
            foreach (var (tab, index) in group)
            {
                var includeDatabase = group
                    .Where(t => t.tab.Server == tab.Server)
                    .Select(t => t.tab.DatabaseName)
                    .Distinct()
                    .Count() > 1;

                // Unneeded, null or empty parts are dropped, so a uniquely headed tab gets an
                // empty suffix.
                suffixes[index] = string.Join(
                    " / ",
                    new[] { includeServer ? tab.Server?.Name : null, includeDatabase ? tab.DatabaseName : null }
                        .Where(p => !string.IsNullOrEmpty(p)));
            }
        }
        return suffixes;
    }
}
