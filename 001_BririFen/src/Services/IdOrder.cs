using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace BririFen.Services;

/// <summary>
/// Builders for queries over the <c>_id</c> field in MongoDB's BSON sort
/// order, which is NOT value order: comparison type precedes value, so
/// <c>min &lt; null &lt; numbers &lt; string &lt; object &lt; array &lt; binData &lt;
/// ObjectId &lt; bool &lt; date &lt; timestamp &lt; regex &lt; max</c>. Comparisons only
/// match values of their own type, so a single <c>$gt</c>/<c>$lte</c> bound would
/// skip whole types; these builders add a <c>$type</c> clause for them.
/// </summary>
public static class IdOrder
{
    /// <summary>
    /// The aliases are $type names. Types sharing a rank compare by value with each other, so for
    /// example int and double bounds sort together. Unlisted types have no entry, and lookups then
    /// fall back to the default rank 0.
    /// </summary>
    private static readonly (string alias, int rank)[] TypeOrder = new[]
    {
        ("minKey", 1), ("null", 2), ("int", 3), ("long", 3), ("double", 3), ("decimal", 3),
        ("symbol", 4), ("string", 4), ("object", 5), ("array", 6), ("binData", 7),
        ("objectId", 8), ("bool", 9), ("date", 10), ("timestamp", 11), ("regex", 12),
        ("maxKey", 13),
    };

    /// <summary>Everything strictly after <paramref name="last"/> in MongoDB order.</summary>
    public static BsonDocument After(BsonValue last) => Beyond(last, "$gt", later: true);

    /// <summary>Everything at or before <paramref name="last"/> in MongoDB order.</summary>
    public static BsonDocument UpTo(BsonValue last) => Beyond(last, "$lte", later: false);

    /// <summary>
    /// Everything between two boundaries, in MongoDB order. Each side is inclusive
    /// or exclusive independently; a null side is unbounded.
    /// <para/>
    /// Two boundaries of one comparison type give a plain range
    /// (<c>{$gt: a, $lt: b}</c>); otherwise the result is an <c>$or</c> of the
    /// one-sided comparisons and a <c>$type</c> clause for every whole type
    /// strictly between them.
    /// </summary>
    public static BsonDocument Between(
        BsonValue? low, bool lowInclusive,
        BsonValue? high, bool highInclusive)
    {
        if (low == null && high == null)
        {
            return new BsonDocument();
        }
        var gt = lowInclusive ? "$gte" : "$gt";
        var lt = highInclusive ? "$lte" : "$lt";
        // A missing side takes rank 0 or int.MaxValue, so the type filter extends to that end of
        // the order.
        var lowRank = low == null ? 0 : Rank(low);
        var highRank = high == null ? int.MaxValue : Rank(high);

        // Same comparison type for both boundaries: a single range suffices.
        if (low != null && high != null && lowRank == highRank)
        {
            // An int 5 and a double 9.5 both have rank 3, so {$gt: 5, $lt: 9.5} matches numbers of
            // either type.
            return new BsonDocument("_id", new BsonDocument { [gt] = low, [lt] = high });
        }

        // Otherwise the bounds are disjoint clauses. BSON order is contiguous by
        // type, so whatever sits between them is exactly the types with a lower
        // rank than the high boundary and a higher rank than the low one.
        var clauses = new BsonArray();
        if (low != null)
        {
            clauses.Add(new BsonDocument("_id", new BsonDocument(gt, low)));
        }
        // For an int low and an objectId high, this picks symbol, string, object, array and
        // binData.
        var between = TypeOrder
            .Where(t => t.rank > lowRank && t.rank < highRank)
            .Select(t => (BsonValue)t.alias)
            .ToList();
        if (between.Count > 0)
        {
            clauses.Add(new BsonDocument("_id", new BsonDocument("$type", new BsonArray(between))));
        }
        if (high != null)
        {
            clauses.Add(new BsonDocument("_id", new BsonDocument(lt, high)));
        }

        // With one side and no types between, for example a maxKey low, there is a single clause
        // and no $or.
        return clauses.Count == 1
            ? clauses[0].AsBsonDocument
            : new BsonDocument("$or", clauses);
    }

    /// <summary>
    /// Splits the ascending <paramref name="bounds"/> into contiguous ranges: one
    /// before the first boundary, one between each adjacent pair and one after the
    /// last. No boundaries give a single unbounded range.
    /// </summary>
    public static List<(BsonValue? Low, BsonValue? High)> Ranges(
        IReadOnlyList<BsonValue> bounds)
    {
        if (bounds.Count == 0)
        {
            return [(null, null)];
        }
        // N bounds always give N + 1 ranges.
        var ranges = new List<(BsonValue?, BsonValue?)> { (null, bounds[0]) };
        for (var i = 1; i < bounds.Count; i++)
        {
            ranges.Add((bounds[i - 1], bounds[i]));
        }
        ranges.Add((bounds[^1], null));
        return ranges;
    }

    /// <summary>
    /// Returns 0 when the type has no alias, because the empty alias matches no entry.
    /// </summary>
    private static int Rank(BsonValue value) =>
        TypeOrder.FirstOrDefault(t => t.alias == Alias(value.BsonType)).rank;

    private static BsonDocument Beyond(BsonValue last, string op, bool later)
    {
        var clause = new BsonDocument("_id", new BsonDocument(op, last));
        var rank = TypeOrder.FirstOrDefault(t => t.alias == Alias(last.BsonType)).rank;
        // If last is a string (rank 4), After adds every type from object to maxKey. Types of the
        // same rank are left out because the comparison already covers them.
        var others = TypeOrder.Where(t => later ? t.rank > rank : t.rank < rank)
            .Select(t => (BsonValue)t.alias).ToList();
        // Rank 0 means the type is unlisted, so only the plain comparison is returned. An empty
        // list would give an invalid empty $type array.
        if (rank == 0 || others.Count == 0)
        {
            return clause;
        }
        return new BsonDocument("$or", new BsonArray
        {
            clause,
            new BsonDocument("_id", new BsonDocument("$type", new BsonArray(others))),
        });
    }

    private static string Alias(BsonType type) => type switch
    {
        BsonType.Null => "null",
        BsonType.Int32 => "int",
        BsonType.Int64 => "long",
        BsonType.Double => "double",
        BsonType.Decimal128 => "decimal",
        BsonType.Symbol => "symbol",
        BsonType.String => "string",
        BsonType.Document => "object",
        BsonType.Array => "array",
        BsonType.Binary => "binData",
        BsonType.ObjectId => "objectId",
        BsonType.Boolean => "bool",
        BsonType.DateTime => "date",
        BsonType.Timestamp => "timestamp",
        BsonType.RegularExpression => "regex",
        BsonType.MaxKey => "maxKey",
        BsonType.MinKey => "minKey",
        _ => "",
    };
}
