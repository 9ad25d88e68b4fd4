using System.Globalization;

namespace BririFen.Services;

/// <summary>How sizes and durations read in the dashboards.</summary>
public static partial class MongoStats
{
    private static readonly string[] ByteUnits = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>
    /// Bytes in binary steps with one decimal above bytes: "512 B", "1.5 KB", "12.3 GB". A negative
    /// value keeps its minus sign ("-1.5 KB"), which the views rely on for a shrinking size.
    /// </summary>
    public static string FormatBytes(double bytes)
    {
        var size = Math.Abs(bytes);
        var unit = 0;
        while (size >= 1024 && unit < ByteUnits.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        var sign = bytes < 0 ? "-" : "";
        return unit == 0
            ? $"{sign}{size.ToString("0", CultureInfo.CurrentCulture)} B"
            : $"{sign}{size.ToString("0.0", CultureInfo.CurrentCulture)} {ByteUnits[unit]}";
    }

    /// <summary>"850 ms", "4.2 s", "3 min 05 s", "2 h 10 min", "3 d 4 h": the two largest units that matter.</summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero) duration = duration.Negate();
        if (duration.TotalSeconds < 1) return $"{duration.TotalMilliseconds:0} ms";
        if (duration.TotalMinutes < 1) return $"{duration.TotalSeconds:0.#} s";
        if (duration.TotalHours < 1) return $"{(int)duration.TotalMinutes} min {duration.Seconds:00} s";
        if (duration.TotalDays < 1) return $"{(int)duration.TotalHours} h {duration.Minutes:00} min";
        return $"{(int)duration.TotalDays} d {duration.Hours} h";
    }
}
