using BririFen.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using MongoDB.Bson;

namespace BririFen.Views.Controls;

/// <summary>
/// One row of the document tree: a document of the page (a root) or a field or array element
/// within one. The tree is a flat list of the visible rows; expanding a row inserts its children
/// right after it, collapsing removes all rows below it.
/// </summary>
public sealed partial class BsonTreeNode : ObservableObject
{
    BsonTreeNode(BsonDocument document, BsonTreeNode? parent, string key, BsonValue value)
    {
        Document = document;
        Parent = parent;
        Key = key;
        Value = value;
        Depth = parent is null ? 0 : parent.Depth + 1;
    }

    /// <summary>A document of the page as a root row, keyed by its place on the page and its _id.</summary>
    public static BsonTreeNode Root(BsonDocument document, int number) =>
        new(document, null, document.TryGetValue("_id", out var id) ? $"({number}) {BsonFormat.Display(id, 60)}" : $"({number})", document);

    [ObservableProperty] private bool _isExpanded;

    /// <summary>The page's document this row belongs to.</summary>
    public BsonDocument Document { get; }
    public BsonTreeNode? Parent { get; }
    public string Key { get; }
    public BsonValue Value { get; }
    public int Depth { get; }
    public bool IsRoot => Parent is null;
    public bool HasChildren => Value is BsonDocument { ElementCount: > 0 } or BsonArray { Count: > 0 };

    /// <summary>The dotted path of the field from its document (array elements by index); empty for a root.</summary>
    public string Path => Parent is null ? "" : Parent.IsRoot ? Key : $"{Parent.Path}.{Key}";

    public string ValueText => Value switch
    {
        BsonDocument d => $"{{ {d.ElementCount} fields }}",
        BsonArray a => $"[ {a.Count} elements ]",
        _ => BsonFormat.Display(Value, 300),
    };

    public string TypeText => Value.BsonType.ToString();

    IEnumerable<BsonTreeNode> Children() => Value switch
    {
        BsonDocument d => d.Elements.Select(e => new BsonTreeNode(Document, this, e.Name, e.Value)),
        BsonArray a => a.Select((v, i) => new BsonTreeNode(Document, this, i.ToString(), v)),
        _ => [],
    };

    /// <summary>Shows the children below the row; with all, their children too, all the way down.</summary>
    public void Expand(IList<BsonTreeNode> rows, bool all = false)
    {
        if (!HasChildren) return;
        if (IsExpanded) Collapse(rows);
        IsExpanded = true;
        var at = rows.IndexOf(this) + 1;
        foreach (var child in Children())
        {
            rows.Insert(at, child);
            if (all) child.Expand(rows, all: true);
            at = rows.IndexOf(child) + 1 + child.CountBelow(rows);
        }
    }

    public void Collapse(IList<BsonTreeNode> rows)
    {
        IsExpanded = false;
        var at = rows.IndexOf(this) + 1;
        for (var n = CountBelow(rows); n > 0; n--) rows.RemoveAt(at);
    }

    public void Toggle(IList<BsonTreeNode> rows)
    {
        if (IsExpanded) Collapse(rows);
        else Expand(rows);
    }

    /// <summary>How many rows right below this one are its descendants.</summary>
    int CountBelow(IList<BsonTreeNode> rows)
    {
        var count = 0;
        for (var i = rows.IndexOf(this) + 1; i < rows.Count && rows[i].Depth > Depth; i++) count++;
        return count;
    }
}
