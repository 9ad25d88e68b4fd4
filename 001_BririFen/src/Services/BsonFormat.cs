using System.Globalization;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace BririFen.Services;

/// <summary>
/// The text form of BSON values the views show and read: the mongo shell's relaxed JSON
/// (ObjectId("…"), ISODate("…"), NumberLong(…), NumberDecimal("…")), so a value copied from the
/// JSON view can be pasted into the filter box as it is.
/// </summary>
public static class BsonFormat
{
    private static readonly JsonWriterSettings Compact = new() { OutputMode = JsonOutputMode.Shell };
    private static readonly JsonWriterSettings Indented = new() { OutputMode = JsonOutputMode.Shell, Indent = true, IndentChars = "  " };

    /// <summary>Shell-like JSON of any value; a string comes back quoted, a document indented when pretty.</summary>
    public static string ToJson(BsonValue value, bool pretty) =>
        (value ?? BsonNull.Value).ToJson(pretty ? Indented : Compact);

    /// <summary>
    /// The one-line text of a table cell: strings without quotes and with line breaks folded into
    /// spaces, doubles in their shortest form, everything else as compact JSON; cut to max characters followed by … when max is
    /// above zero.
    /// </summary>
    public static string Display(BsonValue value, int max = 0)
    {
        var text = value switch
        {
            BsonString s => s.Value.ReplaceLineEndings(" "),
            // The shortest text that reads back as the same double (the JSON writer gives 17 digits:
            // 9.9900000000000002); a whole number keeps its ".0", as the JSON writer's does.
            BsonDouble d => d.Value.ToString("R", CultureInfo.InvariantCulture) is var r && r.All(c => char.IsDigit(c) || c == '-') ? r + ".0" : r,
            null => "null",
            _ => ToJson(value, false)
        };
        return max > 0 && text.Length > max ? text[..max] + "…" : text;
    }

    /// <summary>
    /// Reads a filter, sort or projection typed in the mongo shell's syntax: unquoted keys, single
    /// quotes, ISODate, ObjectId, NumberLong, NumberInt, NumberDecimal, new Date, /regex/i and
    /// trailing commas are all understood by the driver's own JSON reader. Empty text is the empty
    /// document (no filter). Throws FormatException with a message fit to show the user.
    /// </summary>
    public static BsonDocument ParseQueryDocument(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new BsonDocument();
        }

        try
        {
            return BsonDocument.Parse(text);
        }
        catch (Exception ex) when (ex is FormatException or BsonException or ArgumentException or InvalidOperationException)
        {
            // The reader speaks of its own types and tokens; these three cases are what people
            // actually type: a bare value or array, a document missing its closing brace, and one
            // that ends after a name (the reader's state error).
            var message = ex.Message.StartsWith("Cannot deserialize a 'BsonDocument'", StringComparison.Ordinal)
                ? "Expected a document in braces, like { name: \"value\" }."
                : ex is InvalidOperationException ? "The text ends before the value of a field."
                : ex.Message.Replace("'<eof>'", "the end of the text");
            throw new FormatException(message, ex);
        }
    }
}
