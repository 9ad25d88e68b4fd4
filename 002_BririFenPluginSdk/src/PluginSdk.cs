using System.Text.Json;
using Avalonia.Controls;
using Material.Icons;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.PluginSdk;

// BririFen plugin contract - v1.0.11.
//
// This is the ONLY assembly a plugin has to depend on. It is a contract (interfaces + small value
// records) with no behaviour of its own. The host implements IPluginHost and passes it to Initialize().

/// <summary>What kind of tree node the selection context points at.</summary>
public enum PluginNodeKind { Server, Database, Collection, Bucket, Other }

/// <summary>A configured connection, as seen by plugins.</summary>
public sealed record PluginConnection(string Id, string Name)
{
    /// <summary>
    /// Returning only Name makes a connection show as its name wherever it is rendered as text,
    /// such as an Avalonia list item with no template. Two connections with the same name then look
    /// identical, so match on Id, never on this text.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>The node selected in the explorer, plus its connection/database/collection.</summary>
public sealed record PluginContext(PluginNodeKind Kind, PluginConnection Connection, string Database, string Collection);

/// <summary>One source/target pair of a copy operation.</summary>
public sealed record PluginCopyRequest(string SourceConnectionId, string SourceDatabase, string SourceCollection, string TargetConnectionId, string TargetDatabase);

/// <summary>Collection size details as reported by the host.</summary>
/// <param name="Name">Collection name.</param>
/// <param name="Count">Stored document count.</param>
/// <param name="Size">Uncompressed data size in bytes.</param>
/// <param name="StorageSize">On-disk data size in bytes.</param>
/// <param name="IndexSize">Total index size in bytes.</param>
public sealed record PluginCollectionSize(string Name, long Count, long Size, long StorageSize, long IndexSize)
{
    /// <summary>Storage plus index size in bytes.</summary>
    public long TotalSize => StorageSize + IndexSize;
}

/// <summary>How identical document ids are handled when a copy task encounters them.</summary>
public enum PluginCollision { Ask, Replace, Update, AddNew, Skip }

/// <summary>
/// Marks an assembly as a plugin and gives its id and name.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class PluginAttribute(string id, string name) : Attribute
{
    /// <summary>
    /// Set once from the constructor argument and never checked, so an empty or duplicate id is
    /// stored exactly as given.
    /// </summary>
    public string Id { get; } = id;
    /// <summary>
    /// Display name, also taken as given.
    /// </summary>
    public string Name { get; } = name;

    /// <summary>Optional longer description.</summary>
    public string Description { get; init; } = "";
}

/// <summary>
/// A menu entry contributed by a plugin.
/// </summary>
public sealed record PluginCommand(
    string Header,
    MaterialIconKind Icon,
    Func<Task> Execute,
    string? ToolTip = null,
    string Group = "");

/// <summary>
/// A plugin. The host calls Initialize with an IPluginHost, then calls GetCommands() to build its menu.
/// </summary>
public interface IPlugin
{
    /// <summary>
    /// Nothing in this contract ties this Id to PluginAttribute.Id, so keep the two equal by hand.
    /// Pass the same value as the pluginId for settings.
    /// </summary>
    string Id { get; }
    string Name { get; }
    /// <summary>
    /// Unlike PluginAttribute.Description, this has no default, so an implementation must return
    /// something.
    /// </summary>
    string Description { get; }
    /// <summary>
    /// Same icon type as PluginCommand.Icon and OpenTab, so any MaterialIconKind value can be used
    /// here.
    /// </summary>
    MaterialIconKind Icon { get; }

    /// <summary>
    /// Runs before GetCommands, so store the host here if command delegates need it later.
    /// </summary>
    void Initialize(IPluginHost host);
    /// <summary>
    /// Each command's Execute returns a Task, so async work can be awaited. A command built with no
    /// Group gets the empty string, not null.
    /// </summary>
    IEnumerable<PluginCommand> GetCommands();
}

/// <summary>What the host gives to a plugin: window, connections, lookups, and UI/service helpers.</summary>
public interface IPluginHost
{
    /// <summary>The application's main window.</summary>
    Window MainWindow { get; }

    /// <summary>All configured connections.</summary>
    IReadOnlyList<PluginConnection> Connections { get; }

    /// <summary>Highlighted explorer node, or null if nothing is selected.</summary>
    PluginContext? Selection { get; }

    /// <summary>Host-managed MongoClient for a connection.</summary>
    IMongoClient GetClient(string connectionId);

    /// <summary>Lists database names for a connection.</summary>
    Task<IReadOnlyList<string>> ListDatabasesAsync(string connectionId, CancellationToken ct = default);

    /// <summary>Lists collection names in a database.</summary>
    Task<IReadOnlyList<string>> ListCollectionsAsync(string connectionId, string database, CancellationToken ct = default);

    /// <summary>
    /// Gets size details for one or more collections in a database.
    /// </summary>
    Task<IReadOnlyList<PluginCollectionSize>> CollectionSizesAsync(
        string connectionId,
        string database,
        IReadOnlyList<string> collections,
        IProgress<int>? progress = null,
        CancellationToken ct = default);

    /// <summary>Opens a tab in the main window.</summary>
    /// <param name="toolTip">Optional tooltip for the tab strip header.</param>
    void OpenTab(Control content, string header, MaterialIconKind icon, string? toolTip = null);

    /// <summary>
    /// Starts copy tasks with the selected id-collision behaviour.
    /// </summary>
    void StartCopy(IReadOnlyList<PluginCopyRequest> requests, PluginCollision collision, bool copyIndexes);

    /// <summary>Re-reads databases/collections for a connection in the explorer tree.</summary>
    Task RefreshExplorerAsync(string connectionId, string? database = null);

    /// <summary>Shows a dialog window.</summary>
    /// <param name="dialog">Avalonia dialog window.</param>
    /// <param name="owner">Optional owner.</param>
    Task ShowDialogAsync(Window dialog, Window? owner = null);

    /// <summary>Opens an info dialog.</summary>
    /// <param name="message">Message text.</param>
    /// <param name="title">Dialog title.</param>
    /// <param name="owner">Optional owner.</param>
    Task ShowInfoAsync(string message, string title = "BsonJet", Window? owner = null);

    /// <summary>Opens an error dialog.</summary>
    /// <param name="message">Message or stack-trace text to show.</param>
    /// <param name="owner">Optional owner.</param>
    Task ShowErrorAsync(string message, Window? owner = null);

    /// <summary>Shows a Yes/No confirmation dialog and returns true for Yes.</summary>
    /// <param name="message">Confirmation question.</param>
    /// <param name="title">Dialog title.</param>
    /// <param name="yesText">Affirmative button text.</param>
    /// <param name="noText">Negative button text.</param>
    /// <param name="destructive">When true, marks the affirmative action as destructive.</param>
    /// <param name="owner">Optional owner.</param>
    Task<bool> ConfirmAsync(string message, string title, string yesText = "Yes", string noText = "No", bool destructive = false, Window? owner = null);

    /// <summary>Derives a human-readable message from an exception.</summary>
    string DescribeError(Exception exception);

    /// <summary>
    /// Plugin-scoped settings store. The key is normally the plugin Id.
    /// </summary>
    T LoadSettings<T>(string pluginId) where T : new();
    /// <summary>
    /// Use the same pluginId as LoadSettings so the values read back. Two plugins passing the same
    /// key would share one store.
    /// </summary>
    void SaveSettings<T>(string pluginId, T settings);
}
