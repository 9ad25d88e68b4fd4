/*
 * Immutable record carrying one index's preformatted display fields alongside its raw BsonDocument
 * spec.
 */
using System;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MongoDB.Bson;
using MongoDB.Driver;
using BririFen.Services;

namespace BririFen.ViewModels.Tabs;

public record IndexRow(
    string? Name,
    string Keys,
    bool Unique,
    bool Sparse,
    bool Hidden,
    string Ttl,
    string Collation,
    string Options,
    string Size,
    long? Ops,
    DateTime? UsedSince,
    string UsageDetail,
    BsonDocument Spec)
{
    /// <summary>
    /// A null Ops gives empty text, and 1234567 shows as "1,234,567" under en-US culture.
    /// </summary>
    public string OpsText => Ops is long n ? n.ToString("N0") : "";
}
