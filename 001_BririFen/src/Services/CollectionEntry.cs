namespace BririFen.Services;

/// <summary>
/// A collection or view of a database, with its name and type.
/// </summary>
public record CollectionEntry(string Name, string Type) {
    /// <summary>
    /// This is an exact, case-sensitive match, so any other Type is not a view.
    /// </summary>
    public bool IsView => Type == "view";
}
