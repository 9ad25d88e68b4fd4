namespace BririFen.Services.Ai;

/// <summary>What the AI panel of a collection tab may ask of the tab: what it shows, and to run a query in it.</summary>
public interface ICollectionAiHost
{
    AiScope Scope { get; }
    void SetQuery(string filter, string? sort, string? projection);
}
