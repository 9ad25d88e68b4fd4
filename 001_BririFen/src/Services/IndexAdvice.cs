using MongoDB.Bson;

namespace BririFen.Services;

/// <summary>One piece of explain-driven advice: severity, a human
/// summary, the longer reasoning, and — when we can name one — a
/// concrete index to create.</summary>
public sealed record IndexAdvice(
    Severity Severity,
    string Summary,
    string Detail,
    BsonDocument? SuggestedKey,
    string? ExistingIndex)
{
    /// <summary>The `createIndex` call a user could run against the
    /// given collection, or null when no key applies.</summary>
    public string? CreateIndexText(string collection) =>
        SuggestedKey is null ? null : $"db.{collection}.createIndex({QueryShapes.Display(SuggestedKey)})";
}
