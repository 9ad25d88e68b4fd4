/*
 * Tests BsonFormat in both directions. ParseQueryDocument reads the loose shell syntax people type
 * into query boxes. ToJson and Display write documents and values back as shell-style JSON.
 */
using BririFen.Services;
using MongoDB.Bson;

namespace BririFen.Tests;

public class BsonFormatTests
{
    /// <summary>
    /// Unquoted keys, single quotes, trailing commas and shell helpers are all accepted. NumberInt
    /// comes back as a plain int, a date-only ISODate gains a midnight UTC time, and blank or null
    /// text gives an empty document.
    /// </summary>
    [Theory]
    [InlineData("{ status: \"active\" }", "{ \"status\" : \"active\" }")]
    [InlineData("{ 'a': 'b', }", "{ \"a\" : \"b\" }")]
    [InlineData("{ created: { $gte: ISODate(\"2026-01-01\") } }", "{ \"created\" : { \"$gte\" : ISODate(\"2026-01-01T00:00:00Z\") } }")]
    [InlineData("{ _id: ObjectId(\"5f1d7f3b9d3e2a1b2c3d4e5f\") }", "{ \"_id\" : ObjectId(\"5f1d7f3b9d3e2a1b2c3d4e5f\") }")]
    [InlineData("{ n: NumberLong(5), i: NumberInt(3), d: NumberDecimal(\"1.5\") }", "{ \"n\" : NumberLong(5), \"i\" : 3, \"d\" : NumberDecimal(\"1.5\") }")]
    [InlineData("{ d: new Date(0), tags: [1, 2,] }", "{ \"d\" : ISODate(\"1970-01-01T00:00:00Z\"), \"tags\" : [1, 2] }")]
    [InlineData("{ name: /abc/i }", "{ \"name\" : /abc/i }")]
    [InlineData("  ", "{ }")]
    [InlineData(null, "{ }")]
    public void Parses_the_shell_forms_of_a_query(string? text, string expected) =>
        Assert.Equal(expected, BsonFormat.ToJson(BsonFormat.ParseQueryDocument(text), pretty: false));

    /// <summary>
    /// Each message names its problem: text that ends too soon, a top level that is not a document,
    /// an unknown bare word, or text after the closing brace.
    /// </summary>
    [Theory]
    [InlineData("{ a: 1", "end of the text")]
    [InlineData("[1, 2]", "document in braces")]
    [InlineData("{ a: foo }", "foo")]
    [InlineData("{ a: 1 } extra", "extra")]
    public void Invalid_query_text_throws_a_readable_FormatException(string text, string part) =>
        Assert.Contains(part, Assert.Throws<FormatException>(() => BsonFormat.ParseQueryDocument(text)).Message);

    [Fact]
    public void Pretty_json_reads_back_into_the_same_document()
    {
        // Every value here has a type that plain JSON would lose or change, so the round trip
        // checks each of them.
        var doc = new BsonDocument
        {
            { "_id", ObjectId.GenerateNewId() },
            { "when", new DateTime(2026, 1, 1, 10, 30, 0, DateTimeKind.Utc) },
            { "big", 5_000_000_000L },
            { "small", 5L },
            { "price", new Decimal128(1.25m) },
            { "ratio", 1.0 },
            { "name", "O'Brien \"quoted\"" },
            { "pattern", new BsonRegularExpression("^a", "i") },
            { "nested", new BsonDocument("tags", new BsonArray { 1, "x", BsonNull.Value }) }
        };

        var json = BsonFormat.ToJson(doc, pretty: true);

        // A long outside the int range is written as a quoted NumberLong with two-space indent.
        // Line endings are normalised because the pretty output may use the platform's endings.
        Assert.Contains("\n  \"big\" : NumberLong(\"5000000000\"),", json.ReplaceLineEndings("\n"));
        // The round trip must keep each type as it was: 5L stays Int64, 1.0 stays double, and the
        // regex options survive.
        Assert.Equal(doc, BsonFormat.ParseQueryDocument(json));
    }

    /// <summary>
    /// The newline becomes a space. A max of 0 means no cut, 8 keeps "line one" and adds "…", and
    /// 17 is exactly the joined length, so nothing is cut.
    /// </summary>
    [Theory]
    [InlineData(0, "line one line two")]
    [InlineData(8, "line one…")]
    [InlineData(17, "line one line two")]
    public void Display_shows_a_string_unquoted_on_one_line_cut_past_max(int max, string expected) =>
        Assert.Equal(expected, BsonFormat.Display("line one\nline two", max));

    [Fact]
    public void Display_writes_documents_and_other_values_as_compact_json()
    {
        Assert.Equal("{ \"a\" : [1, \"x\"] }", BsonFormat.Display(new BsonDocument("a", new BsonArray { 1, "x" })));
        Assert.Equal("ObjectId(\"5f1d7f3b9d3e2a1b2c3d4e5f\")", BsonFormat.Display(ObjectId.Parse("5f1d7f3b9d3e2a1b2c3d4e5f")));
        Assert.Equal("null", BsonFormat.Display(BsonNull.Value));
        // A whole double keeps its ".0", and a very small one switches to exponent form "1E-07".
        Assert.Equal(["9.99", "5.0", "1E-07"], new BsonValue[] { 9.99, 5.0, 1e-7 }.Select(v => BsonFormat.Display(v)));
    }
}
