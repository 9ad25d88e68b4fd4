namespace BririFen.Services.Csv;

/// <summary>The BSON type a CSV column's values are imported as; String keeps the text as it is.</summary>
public enum CsvFieldType { String, Int32, Int64, Double, Decimal, Boolean, Date, ObjectId }
