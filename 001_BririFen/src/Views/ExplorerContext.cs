using System.Text.RegularExpressions;

namespace BririFen.Views;

/// <summary>
/// The text filter of an explorer-like list: case-insensitive, '*' stands for any run of
/// characters, and without a '*' the text may stand anywhere in the name.
/// </summary>
public sealed class ExplorerContext
{
    /// <summary>Null while the filter is empty: everything shows.</summary>
    public Func<string, bool>? Matcher { get; private set; }

    public void SetFilter(string text)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            Matcher = null;
            return;
        }
        var pattern = Regex.Escape(text).Replace("\\*", ".*");
        var regex = new Regex(text.Contains('*') ? "^" + pattern + "$" : pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        Matcher = regex.IsMatch;
    }
}
