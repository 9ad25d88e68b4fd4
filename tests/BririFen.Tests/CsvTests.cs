using BririFen.Services.Csv;
using MongoDB.Bson;

namespace BririFen.Tests;

public class CsvTests
{
    [Fact]
    public void Reads_quoted_fields_with_commas_quotes_and_line_breaks()
    {
        var text = "a,b,c\r\n\"x, y\",\"say \"\"hi\"\"\",\"two\nlines\"\n,,\rlast";
        var records = Csv.Read(new StringReader(text));
        Assert.Equal(4, records.Count);
        Assert.Equal(["x, y", "say \"hi\"", "two\nlines"], records[1]);
        Assert.Equal(["", "", ""], records[2]);
        Assert.Equal(["last"], records[3]);
    }

    [Fact]
    public void Writes_what_it_reads_back()
    {
        string[] fields = ["plain", "a,b", "q\"uote", "new\r\nline", ""];
        var text = Csv.FormatRecord(fields);
        Assert.StartsWith("plain,\"a,b\",\"q\"\"uote\",", text);
        Assert.Equal([fields], Csv.Read(new StringReader(text)));
    }

    [Theory]
    [InlineData(CsvFieldType.Int32, "12, -3")]
    [InlineData(CsvFieldType.Int64, "12, 3000000000")]
    [InlineData(CsvFieldType.Double, "1.5, 2")]
    [InlineData(CsvFieldType.Boolean, "true, False")]
    [InlineData(CsvFieldType.ObjectId, "65a1b2c3d4e5f60718293a4b")]
    [InlineData(CsvFieldType.Date, "2026-01-02, 2026-01-02T03:04:05Z")]
    [InlineData(CsvFieldType.String, "1, x")]
    [InlineData(CsvFieldType.String, "2026-01-02, x")]
    public void Infers_the_narrowest_type_of_the_non_empty_samples(CsvFieldType expected, string samples)
    {
        Assert.Equal(expected, CsvTypes.Infer(samples.Split(", ").Append("")));
    }

    [Fact]
    public void Converts_per_type_and_says_what_does_not_read()
    {
        Assert.Equal(new BsonInt64(3000000000), CsvTypes.Convert("3000000000", CsvFieldType.Int64));
        Assert.Equal(new BsonDecimal128(Decimal128.Parse("1.10")), CsvTypes.Convert("1.10", CsvFieldType.Decimal));
        Assert.Equal(new BsonDateTime(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc)), CsvTypes.Convert("2026-01-02T03:04:05.000Z", CsvFieldType.Date));
        Assert.False(CsvTypes.TryConvert("2026", CsvFieldType.Date, out _));
        Assert.Equal(new BsonString(" 7 "), CsvTypes.Convert(" 7 ", CsvFieldType.String));
        var error = Assert.Throws<FormatException>(() => CsvTypes.Convert("3000000000", CsvFieldType.Int32));
        Assert.Contains("Int32", error.Message);
    }

    [Fact]
    public void Formats_values_as_text_that_converts_back()
    {
        var date = new BsonDateTime(new DateTime(2026, 1, 2, 3, 4, 5, 6, DateTimeKind.Utc));
        Assert.Equal("2026-01-02T03:04:05.006Z", Csv.FormatValue(date));
        Assert.Equal(date, CsvTypes.Convert(Csv.FormatValue(date), CsvFieldType.Date));
        Assert.Equal(0.1, CsvTypes.Convert(Csv.FormatValue(0.1), CsvFieldType.Double).AsDouble);
        Assert.Equal("", Csv.FormatValue(BsonNull.Value));
        Assert.Equal("", Csv.FormatValue(null));
        Assert.StartsWith("{", Csv.FormatValue(new BsonDocument("a", 1)));
    }
}
