using CommunityToolkit.Mvvm.ComponentModel;
using MongoDB.Bson;

namespace BririFen.ViewModels;

/// <summary>
/// One key row in the New Index dialog: a field path plus a value type. <see cref="Value"/>
/// converts the type to its BSON form: "1"/"-1" are numbers, text/hashed/2dsphere/2d stay strings.
/// </summary>
public partial class IndexKeyRow : ObservableObject
{
    public static readonly IReadOnlyList<Choice> Types =
    [
        new("1", "1 · ascending"),
        new("-1", "-1 · descending"),
        new("text", "text"),
        new("hashed", "hashed"),
        new("2dsphere", "2dsphere"),
        new("2d", "2d"),
    ];

    [ObservableProperty] private string _field = "";
    [ObservableProperty] private Choice _type = Types[0];

    /// <summary>
    /// Only "1" and "-1" become Int32; any other type value stays a BsonString.
    /// </summary>
    public BsonValue Value => Type.Value switch { "1" => 1, "-1" => -1, var v => v };
    /// <summary>
    /// True for "$**" alone or a path ending in ".$**", after trimming; "a$**" does not count.
    /// </summary>
    public bool IsWildcard => Field.Trim() == AllFieldsWildcard || Field.Trim().EndsWith(".$**", StringComparison.Ordinal);

    private const string AllFieldsWildcard = "$**";
}
