/*
 * Loads the plugins at start and hands them a PluginServices object that wraps this window, then
 * turns each plugin command into a menu entry under its declared group. PluginServices is the
 * plugins' way into the program. It resolves a connection id to a ServerNode at the explorer's top
 * level, and from that node it gives out the server's MongoDB client, database and collection
 * lists, collection sizes, copy jobs and explorer refreshes. It also opens tabs and dialogs owned
 * by the main window, and it keeps each plugin's settings as an indented JSON file. Every lookup
 * by connection id throws ArgumentException when no explorer server carries that id.
 */
using System.Text.Json;
using Avalonia.Controls;
using BririFen.PluginSdk;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;
using BririFen.Views;
using Material.Icons;
using MongoDB.Driver;

namespace BririFen;

/// <summary>The plugins: loaded at start with the host's services, their commands in the menu.</summary>
public partial class MainWindow
{
    void AddPluginCommands()
    {
        // Load runs before the commands are read, so PluginHost.Commands is filled by the next
        // line. The services object keeps the window itself, so later calls see the current
        // explorer and selection.
        PluginHost.Load(new PluginServices(this));
        // A command without a group goes under "Plugins"; a named group gets a menu of its own.
        foreach (var group in PluginHost.Commands.GroupBy(c => c.Group))
        {
            var plugins = group.ToList();
            // An empty group key is the ungrouped case. Each plugin command is wrapped with its
            // own header, icon and Execute delegate.
            AddCommandGroup(group.Key.Length > 0 ? group.Key : "Plugins",
                plugins.Select(c => new Command(c.Header, c.Icon, c.Execute, null)).ToArray());
            // The group's buttons and menu items are the last ones added.
            var added = _commands.TakeLast(plugins.Count).ToList();
            // added[i] and plugins[i] are the same command, because AddCommandGroup received the
            // commands in this order. Commands without a tooltip are skipped.
            for (var i = 0; i < plugins.Count; i++)
            {
                if (plugins[i].ToolTip is not { } tip) continue;
                ToolTip.SetTip(added[i].Button, tip);
                ToolTip.SetTip(added[i].Item, tip);
            }
        }
    }

    /// <summary>What the main window gives to plugins (IPluginHost), on the program's own connections, explorer and tabs.</summary>
    sealed class PluginServices(MainWindow window) : IPluginHost
    {
        public Window MainWindow => window;

        /// <summary>
        /// Only ServerNode items at the explorer's top level count as connections.
        /// </summary>
        IEnumerable<ServerNode> Servers => window.Explorer.OfType<ServerNode>();

        /// <summary>
        /// The list is built fresh on every read, so it reflects connections added or removed since
        /// the last call.
        /// </summary>
        public IReadOnlyList<PluginConnection> Connections =>
            Servers.Select(s => new PluginConnection(s.Info.Id, s.Info.DisplayName)).ToList();

        /// <summary>
        /// Maps the selection to a kind plus database and collection names. Names that don't apply
        /// are empty strings, and only an empty selection gives null. For a bucket the collection
        /// slot carries the bucket name. Users groups and users report Other with their database,
        /// and any other node reports Other with just its server.
        /// </summary>
        public PluginContext? Selection => window.SelectedNode switch
        {
            null => null,
            ServerNode s => new PluginContext(PluginNodeKind.Server, Connection(s), "", ""),
            DatabaseNode d => new PluginContext(PluginNodeKind.Database, Connection(d.Server), d.Name, ""),
            CollectionNode c => new PluginContext(PluginNodeKind.Collection, Connection(c.Server), c.DatabaseNode.Name, c.Name),
            BucketNode b => new PluginContext(PluginNodeKind.Bucket, Connection(b.Server), b.DatabaseNode.Name, b.Name),
            UsersGroupNode g => new PluginContext(PluginNodeKind.Other, Connection(g.Server), g.DatabaseNode.Name, ""),
            UserNode u => new PluginContext(PluginNodeKind.Other, Connection(u.Server), u.Group.DatabaseNode.Name, ""),
            var other => new PluginContext(PluginNodeKind.Other, Connection(other.Server), "", ""),
        };

        static PluginConnection Connection(ServerNode server) => new(server.Info.Id, server.Info.DisplayName);

        /// <summary>
        /// Matches a plugin-supplied id against the current explorer with ordinal string equality.
        /// </summary>
        ServerNode Server(string connectionId) =>
            Servers.FirstOrDefault(s => s.Info.Id == connectionId)
            ?? throw new ArgumentException($"No connection has the id \"{connectionId}\".", nameof(connectionId));

        public IMongoClient GetClient(string connectionId) => Server(connectionId).Client;

        public async Task<IReadOnlyList<string>> ListDatabasesAsync(string connectionId, CancellationToken ct = default)
        {
            var server = Server(connectionId);
            // The database name parsed from the saved connection string goes to MongoMetadata
            // along with the client. MongoUrl gives null there when the URL names no database.
            return await MongoMetadata.ListDatabaseNamesAsync(server.Client, MongoUrl.Create(server.Info.ConnectionString).DatabaseName, ct);
        }

        public async Task<IReadOnlyList<string>> ListCollectionsAsync(string connectionId, string database, CancellationToken ct = default)
        {
            // Only the names are kept from the metadata entries.
            var entries = await MongoMetadata.ListCollectionsAsync(GetClient(connectionId).GetDatabase(database), ct);
            return entries.Select(e => e.Name).ToList();
        }

        /// <summary>The sizes one collection after another; progress reports how many are done.</summary>
        public async Task<IReadOnlyList<PluginCollectionSize>> CollectionSizesAsync(string connectionId, string database,
            IReadOnlyList<string> collections, IProgress<int>? progress = null, CancellationToken ct = default)
        {
            // Collections are queried one at a time, so progress rises by one per collection: for
            // three names the reports are 1, 2 and 3. A failing stats call ends the method with
            // its exception, and the sizes gathered so far are not returned.
            var db = GetClient(connectionId).GetDatabase(database);
            var sizes = new List<PluginCollectionSize>();
            foreach (var name in collections)
            {
                var stats = await MongoStats.CollectionStatsAsync(db, name, ct, MongoStats.BulkReadPreference);
                // Each size is read from the stats document by its field name through
                // MongoStats.Long.
                sizes.Add(new PluginCollectionSize(name, MongoStats.Long(stats, "count"), MongoStats.Long(stats, "size"),
                    MongoStats.Long(stats, "storageSize"), MongoStats.Long(stats, "totalIndexSize")));
                progress?.Report(sizes.Count);
            }
            return sizes;
        }

        /// <summary>
        /// The plugin's control is wrapped in a PluginTab and opened like any other tab, which also
        /// selects it.
        /// </summary>
        public void OpenTab(Control content, string header, MaterialIconKind icon, string? toolTip = null) =>
            window.OpenTab(new PluginTab(content, header, icon, toolTip));

        public void StartCopy(IReadOnlyList<PluginCopyRequest> requests, PluginCollision collision, bool copyIndexes)
        {
            // Each collection keeps its name in the target database; Ask leaves the choice to the collision window.
            var copies = requests.Select(r => new CopyRequest(Server(r.SourceConnectionId).Info, r.SourceDatabase, r.SourceCollection,
                Server(r.TargetConnectionId).Info, r.TargetDatabase, r.SourceCollection)).ToList();
            // Ask maps to null, meaning no preset action, so a collision goes to ResolveCollision,
            // which asks through the collision window owned by the main window. An unknown
            // connection id in any request throws before the job exists, because ToList runs
            // Server for every request. The target is never dropped.
            var job = new CopyJobViewModel(copies, [], copyIndexes, dropTarget: false, collision switch
            {
                PluginCollision.Replace => CollisionAction.Replace,
                PluginCollision.Update => CollisionAction.UpdateExisting,
                PluginCollision.AddNew => CollisionAction.AddNew,
                PluginCollision.Skip => CollisionAction.Skip,
                _ => null,
            }) { ResolveCollision = c => CollisionWindow.AskAsync(window, c) };
            // StartCopy is not async, so the calling plugin gets no completion signal from it.
            JobView.Start(window, job);
        }

        public async Task RefreshExplorerAsync(string connectionId, string? database = null)
        {
            var server = Server(connectionId);
            // When no database is given, or no loaded database child has that name, the whole
            // server node is refreshed instead.
            var node = database is null ? null : server.Children.OfType<DatabaseNode>().FirstOrDefault(d => d.Name == database);
            await ((ExplorerNode?)node ?? server).RefreshAsync();
        }

        /// <summary>
        /// Dialogs get the main window as owner unless another is passed. The message helpers below
        /// follow the same rule.
        /// </summary>
        public Task ShowDialogAsync(Window dialog, Window? owner = null) => dialog.ShowDialog(owner ?? window);

        public Task ShowInfoAsync(string message, string title = "Information", Window? owner = null) =>
            MessageDialog.ShowInfoAsync(owner ?? window, message, title);

        public Task ShowErrorAsync(string message, Window? owner = null) =>
            MessageDialog.ShowErrorAsync(owner ?? window, message, "Error");

        public Task<bool> ConfirmAsync(string message, string title, string yesText = "Yes", string noText = "No", bool destructive = false, Window? owner = null) =>
            MessageDialog.ConfirmAsync(owner ?? window, message, title, yesText, noText, destructive);

        public string DescribeError(Exception exception) => MongoClients.DescribeError(exception);

        /// <summary>Each plugin's settings are a JSON file of their own under the data folder.</summary>
        static string SettingsPath(string pluginId)
        {
            // Every character that is invalid in a file name becomes an underscore, so the id a/b
            // is stored as a_b.json.
            var safe = string.Concat(pluginId.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            return Path.Combine(AppPaths.DataDirectory, "plugin-settings", safe + ".json");
        }

        public T LoadSettings<T>(string pluginId) where T : new()
        {
            var path = SettingsPath(pluginId);
            // A missing file, or JSON that deserialises to null, yields a fresh T. Malformed JSON
            // throws from the serializer.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
        }

        public void SaveSettings<T>(string pluginId, T settings)
        {
            var path = SettingsPath(pluginId);
            // The plugin-settings folder is created on the first save, and each save overwrites
            // the whole file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
