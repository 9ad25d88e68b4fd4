using System.Globalization;
using MongoDB.Bson;

namespace BririFen.Services.Csv;

/// <summary>The text of a CSV cell read as a <see cref="CsvFieldType"/>, and the type a column's samples suggest.</summary>
public static class CsvTypes
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// The narrowest type every non-empty sample reads as; String when there is none or one fits
    /// nothing else. Decimal is never guessed: a number with a point reads as Double.
    /// </summary>
    public static CsvFieldType Infer(IEnumerable<string> samples)
    {
        var values = samples.Where(s => s.Length > 0).ToList();
        if (values.Count == 0) return CsvFieldType.String;
        foreach (var type in new[] { CsvFieldType.Int32, CsvFieldType.Int64, CsvFieldType.Double,
                     CsvFieldType.Boolean, CsvFieldType.ObjectId, CsvFieldType.Date })
        {
            if (values.All(v => TryConvert(v, type, out _))) return type;
        }
        return CsvFieldType.String;
    }

    /// <summary>The cell as the type; a text that does not read as it throws a FormatException saying why.</summary>
    public static BsonValue Convert(string text, CsvFieldType type) =>
        TryConvert(text, type, out var value) ? value
            : throw new FormatException($"\"{text}\" does not read as {type}");

    public static bool TryConvert(string text, CsvFieldType type, out BsonValue value)
    {
        value = BsonNull.Value;
        var t = text.Trim();
        switch (type)
        {
            case CsvFieldType.String:
                value = text;
                return true;
            case CsvFieldType.Int32 when int.TryParse(t, NumberStyles.Integer, Invariant, out var i):
                value = i;
                return true;
            case CsvFieldType.Int64 when long.TryParse(t, NumberStyles.Integer, Invariant, out var l):
                value = l;
                return true;
            case CsvFieldType.Double when double.TryParse(t, NumberStyles.Float, Invariant, out var d):
                value = d;
                return true;
            case CsvFieldType.Decimal when Decimal128.TryParse(t, out var m):
                value = m;
                return true;
            case CsvFieldType.Boolean when bool.TryParse(t, out var b):
                value = b;
                return true;
            case CsvFieldType.ObjectId when ObjectId.TryParse(t, out var id):
                value = id;
                return true;
            // Only a text with a date in it: a bare number would otherwise read as a year.
            case CsvFieldType.Date when t.Contains('-') && DateTime.TryParse(t, Invariant,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date):
                value = new BsonDateTime(date);
                return true;
            default:
                return false;
        }
    }
}
