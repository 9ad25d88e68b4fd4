using System.Globalization;
using System.Text;
using MongoDB.Bson;

namespace BririFen.Services.Csv;

/// <summary>
/// CSV as RFC 4180 has it: fields separated by commas, records by line breaks; a field in double
/// quotes may hold commas, line breaks and doubled quotes ("" for one ").
/// </summary>
public static class Csv
{
    /// <summary>Reads every record; a trailing line break does not make an empty last record.</summary>
    public static List<string[]> Read(TextReader reader)
    {
        var records = new List<string[]>();
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, any = false;
        int c;
        while ((c = reader.Read()) != -1)
        {
            any = true;
            if (quoted)
            {
                if (c != '"') field.Append((char)c);
                else if (reader.Peek() == '"') { reader.Read(); field.Append('"'); }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
            else if (c is '\r' or '\n')
            {
                // CRLF, LF and a lone CR all end a record.
                if (c == '\r' && reader.Peek() == '\n') reader.Read();
                fields.Add(field.ToString());
                field.Clear();
                records.Add([.. fields]);
                fields.Clear();
                any = false;
            }
            else field.Append((char)c);
        }
        if (any)
        {
            fields.Add(field.ToString());
            records.Add([.. fields]);
        }
        return records;
    }

    /// <summary>One record with its line break; a field is quoted only where it must be.</summary>
    public static string FormatRecord(IEnumerable<string> fields) =>
        string.Join(",", fields.Select(Quote)) + "\r\n";

    static string Quote(string field) =>
        field.IndexOfAny(['"', ',', '\r', '\n']) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// A value as CSV text: nothing for a missing or null value, nested documents and arrays as
    /// JSON, dates in ISO 8601 (UTC), everything else as its plain invariant text.
    /// </summary>
    public static string FormatValue(BsonValue? value) => value switch
    {
        null or BsonNull => "",
        BsonString s => s.Value,
        BsonDocument or BsonArray => BsonFormat.ToJson(value, pretty: false),
        BsonDateTime d => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
        BsonBoolean b => b.Value ? "true" : "false",
        BsonDouble d => d.Value.ToString("R", CultureInfo.InvariantCulture),
        BsonInt32 or BsonInt64 or BsonDecimal128 or BsonObjectId => value.ToString()!,
        _ => BsonFormat.ToJson(value, pretty: false),
    };
}
