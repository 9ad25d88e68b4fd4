/*
 * Runs the Explorer's server-side actions: creating, renaming, emptying and dropping MongoDB
 * databases, collections, GridFS buckets and users. Each action first asks the user through
 * InputWindow or MessageDialog and returns without touching the server if they cancel. It then
 * runs the driver call through Task.Run, closes the tabs that show the removed object, and
 * refreshes the affected tree node. For a multi-selection, Droppable trims the nodes and
 * DescribeDrop and FullName build a single prompt. DropAsync then drops each node through
 * DropNodeAsync, collects the failures, and refreshes each affected server, database or user group
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Avalonia.Controls;
using BririFen.Services;
using BririFen.ViewModels;

namespace BririFen.Views;

/// <summary>
/// What the Explorer does on MongoDB itself: create and drop server
/// objects.
/// </summary>
public static class ExplorerActions
{
    public static async Task CreateDatabaseAsync(IShell shell, ServerNode server)
    {
        // Two prompts are needed because the database is only created by creating its first
        // collection; cancelling either prompt leaves the server untouched.
        var dbName = await InputWindow.AskAsync(shell.Window, "Create database", "Database name:");
        if (dbName is null) return;

        var collName = await InputWindow.AskAsync(shell.Window, "Create database",
            "MongoDB creates a database together with its first collection. Collection name:");
        if (collName is null) return;

        var client = server.Client;
        // No exception is caught here, so a driver failure propagates to the caller and the node
        // is neither expanded nor refreshed.
        await Task.Run(() => client.GetDatabase(dbName).CreateCollectionAsync(collName));

        server.IsExpanded = true;
        await server.RefreshAsync();
    }

    public static async Task CreateCollectionAsync(IShell shell, DatabaseNode database)
    {
        var name = await InputWindow.AskAsync(shell.Window, "Create collection",
            $"Name of the new collection in database {database.Name}:");
        if (name is null) return;

        var db = database.Database;
        await Task.Run(() => db.CreateCollectionAsync(name));

        database.IsExpanded = true;
        await database.RefreshAsync();
    }

    /// <summary>
    /// The user must retype the database name exactly, and any mismatch or cancel returns false.
    /// </summary>
    public static async Task DropDatabaseAsync(IShell shell, DatabaseNode database)
    {
        var confirmed = await InputWindow.ConfirmByTypingAsync(shell.Window, "Drop database",
            $"Really drop database {database.Name} on server \"{database.Server.Name}\" including all its collections?\n\n" +
            "All data will be permanently lost. Type the database name to confirm:",
            database.Name, "Drop");
        if (!confirmed) return;

        var client = database.Server.Client;
        await Task.Run(() => client.DropDatabaseAsync(database.Name));

        // Tabs are matched by server object reference plus database name, so a same-named database
        // on another server keeps its tabs.
        shell.CloseTabs(t => ReferenceEquals(t.Server, database.Server) && t.DatabaseName == database.Name);
        await database.Server.RefreshAsync();
    }

    public static async Task RenameCollectionAsync(IShell shell, CollectionNode collection)
    {
        var name = await InputWindow.AskAsync(shell.Window, "Rename collection", "New collection name:", collection.Name);
        // A cancel, or an unchanged name, returns before any server call.
        if (name is null || name == collection.Name) return;

        var db = collection.DatabaseNode.Database;
        await Task.Run(() => db.RenameCollectionAsync(collection.Name, name));

        // Tabs still bound to the old name are closed; the renamed collection appears under its
        // new name after the refresh.
        CloseCollectionTabs(shell, collection.DatabaseNode, collection.Name);
        await collection.DatabaseNode.RefreshAsync();
    }

    public static async Task DropCollectionAsync(IShell shell, CollectionNode collection)
    {
        var full = $"{collection.DatabaseNode.Name}.{collection.Name}";
        if (!await ConfirmAsync(shell,
                $"Really drop {(collection.IsView ? "view" : "collection")} {full} on server \"{collection.Server.Name}\"?\n\n" +
                "All data will be permanently lost."))
            return;

        var db = collection.DatabaseNode.Database;
        await Task.Run(() => db.DropCollectionAsync(collection.Name));

        CloseCollectionTabs(shell, collection.DatabaseNode, collection.Name);
        await collection.DatabaseNode.RefreshAsync();
    }

    /// <summary>
    /// Deletes every record of a collection, keeping collection, indexes and
    /// options. Confirmed by typing the collection name when the record count
    /// is large or unknown.
    /// </summary>
    public static async Task DeleteAllDocumentsAsync(IShell shell, CollectionNode collection)
    {
        var ns = $"{collection.DatabaseNode.Name}.{collection.Name}";
        var coll = collection.Collection;

        // A null count stands for an unknown count and leads to the typed confirmation below.
        long? count = null;
        try
        {
            // Metadata count: fast, and close enough for a confirmation prompt.
            count = await Task.Run(() => coll.EstimatedDocumentCountAsync());
        }
        catch (Exception ex) when (ex is MongoException or TimeoutException)
        {
            // Unknown count: fall through to the typed confirmation.
        }

        // For an estimate of 12345 this reads "all 12,345 records", using the current culture's
        // group separator; with no estimate it reads "all records".
        var what = count is { } n ? $"all {n:N0} records" : "all records";
        var message = $"Really delete {what} from collection {ns} on server \"{collection.Server.Name}\"?\n\n" +
            "The collection, its indexes and options are kept. The records will be permanently lost.";

        bool confirmed;
        // An estimate of 9999 gets a plain Yes/No dialog, while 10000, or an unknown count,
        // requires typing the collection name.
        if (count is { } known && known < 10_000)
        {
            // A wrong estimate only weakens this prompt, never the deletion.
            confirmed = await MessageDialog.ConfirmAsync(shell.Window, message, "Delete all records", "Delete");
        }
        else
        {
            confirmed = await InputWindow.ConfirmByTypingAsync(shell.Window, "Delete all records",
                $"{message}\n\nType the collection name ({collection.Name}) to confirm:", collection.Name, "Delete");
        }
        if (!confirmed) return;

        // From SwapFrom records on, the collection is swapped for an empty copy instead of being
        // emptied record by record, unless CannotSwapAsync names a reason against it. The swap
        // reports no count: the estimate stands for it.
        var db = collection.DatabaseNode.Database;
        long deleted;
        // When count is null the lifted comparison is false, so an unknown count never swaps.
        // CannotSwapAsync runs only for large counts, and a null result means there is no
        // objection.
        if (count >= CollectionEmptier.SwapFrom
            && await Task.Run(() => CollectionEmptier.CannotSwapAsync(db, collection.Name)) is null)
        {
            await Task.Run(() => CollectionEmptier.EmptyBySwapAsync(db, collection.Name));
            // count is known to be non-null in this branch; the reported number is the estimate,
            // not an exact tally.
            deleted = count.Value;
        }
        else
        {
            // An empty filter matches every document, and DeletedCount is the exact number the
            // server removed.
            var result = await Task.Run(() => coll.DeleteManyAsync(FilterDefinition<BsonDocument>.Empty));
            deleted = result.DeletedCount;
        }

        // The open collection view must not keep showing the deleted rows.
        if (shell.ActiveTab is CollectionView view && ReferenceEquals(view.Server, collection.Server)
            && view.DatabaseName == collection.DatabaseNode.Name && view.CollectionName == collection.Name)
        {
            // Only the active tab is reloaded. The reload is not awaited, so the info dialog
            // appears at once and a reload failure is not observed here.
            _ = view.ReloadAsync();
        }

        await MessageDialog.ShowInfoAsync(shell.Window, $"Deleted {deleted:N0} records from {ns}.", "Delete all records");
    }

    /// <summary>
    /// A GridFS bucket is two collections, &lt;name&gt;.files and &lt;name&gt;.chunks, and both are
    /// dropped together.
    /// </summary>
    public static async Task DropBucketAsync(IShell shell, BucketNode bucket)
    {
        if (!await ConfirmAsync(shell,
                $"Really drop GridFS bucket {bucket.DatabaseNode.Name}.{bucket.Name} " +
                $"(collections {bucket.Name}.files and {bucket.Name}.chunks) including all files?"))
            return;

        var db = bucket.DatabaseNode.Database;
        await Task.Run(() => DropBucketCollectionsAsync(db, bucket.Name));

        // Closes the tabs whose collection name equals the bare bucket name.
        CloseCollectionTabs(shell, bucket.DatabaseNode, bucket.Name);
        await bucket.DatabaseNode.RefreshAsync();
    }

    /// <summary>
    /// Opens — or focuses — the Users tab of a database. With a user name the
    /// tab is then focused on that user; newUser starts the form blank.
    /// </summary>
    public static void OpenUsers(IShell shell, UsersGroupNode group, string? user = null, bool newUser = false)
    {
        var server = group.Server;
        var database = group.DatabaseNode.Name;
        // An existing Users tab for the same server object and database is selected and reused;
        // only if none matches is a new tab created and opened.
        if (shell.SelectTab(t => t is UsersView v && ReferenceEquals(v.Server, server) && v.DatabaseName == database) is not UsersView view)
        {
            view = new UsersView(group);
            shell.OpenTab(view);
        }
        // newUser takes precedence, so a user name passed together with newUser is ignored.
        if (newUser) view.StartNewUser();
        else if (user is not null) view.SelectUser(user);
    }

    public static async Task DropUserAsync(IShell shell, UserNode user)
    {
        if (!await ConfirmAsync(shell,
                $"Drop user {user.Name} from database {user.Group.DatabaseNode.Name}?"))
            return;

        var db = user.Group.DatabaseNode.Database;
        await Task.Run(() => MongoUsers.DropUserAsync(db, user.Name));

        // Only the user group is refreshed, because dropping a user leaves the database and
        // collection nodes unchanged.
        await user.Group.RefreshAsync();
    }

    #region Multi-selection

    /// <summary>
    /// Nodes droppable together: the databases, collections, buckets and users
    /// among a selection. Other nodes are skipped. When a database is selected
    /// its objects are dropped with it, so naming them separately would only be noise.
    /// </summary>
    public static List<ExplorerNode> Droppable(IEnumerable<ExplorerNode> selection)
    {
        // Distinct removes nodes that appear twice in the selection.
        var nodes = selection.Where(n => n is DatabaseNode or CollectionNode or BucketNode or UserNode)
            .Distinct().ToList();
        var databases = nodes.OfType<DatabaseNode>().ToHashSet();
        // Example: database A, collection A.x and collection B.y reduce to A and B.y. A user of A
        // is dropped too, because DatabaseOf maps a user to its group's database.
        return nodes.Where(n => n is DatabaseNode || !databases.Contains(DatabaseOf(n))).ToList();
    }

    /// <summary>"3 databases, 5 collections and 1 view" — the plural IS the type, never reduced to a bare count.</summary>
    public static string DescribeDrop(IReadOnlyCollection<ExplorerNode> nodes)
    {
        var parts = new List<string>();
        // Zero counts add nothing, so absent types are never mentioned.
        void Add(int count, string one, string many)
        {
            if (count > 0) parts.Add($"{count} {(count == 1 ? one : many)}");
        }
        Add(nodes.Count(n => n is DatabaseNode), "database", "databases");
        Add(nodes.Count(n => n is CollectionNode { IsView: false }), "collection", "collections");
        Add(nodes.Count(n => n is CollectionNode { IsView: true }), "view", "views");
        Add(nodes.Count(n => n is BucketNode), "bucket", "buckets");
        Add(nodes.Count(n => n is UserNode), "user", "users");
        // Parts such as "2 databases", "1 view" and "3 users" join to "2 databases, 1 view and 3
        // users".
        return parts.Count == 1 ? parts[0] : $"{string.Join(", ", parts.Slice(0, parts.Count - 1))} and {parts[^1]}";
    }

    /// <summary>
    /// Drops any selection of databases, collections, views, buckets and
    /// users together. The menu decides visibility and enablement; this
    /// method asks for the confirmation and drops.
    /// </summary>
    public static async Task DropAsync(IShell shell, IReadOnlyList<ExplorerNode> selection)
    {
        var nodes = Droppable(selection);
        switch (nodes.Count)
        {
            case 0: return;
            // One node keeps its dedicated method and its dedicated confirmation.
            case 1 when nodes[0] is DatabaseNode database: await DropDatabaseAsync(shell, database); return;
            case 1 when nodes[0] is CollectionNode collection: await DropCollectionAsync(shell, collection); return;
            case 1 when nodes[0] is BucketNode bucket: await DropBucketAsync(shell, bucket); return;
            case 1 when nodes[0] is UserNode user: await DropUserAsync(shell, user); return;
        }

        var servers = nodes.Select(n => n.Server).Distinct().ToList();
        var onServer = servers.Count == 1 ? $"on server \"{servers[0].Name}\"" : $"on {servers.Count} servers";
        // Shows at most 15 entries, for example 20 nodes give 15 lines plus "… and 5 more". The
        // server name is appended only when the nodes span more than one server.
        var list = string.Join("\n", nodes.Take(15).Select(n =>
            $"  • {FullName(n)}" + (servers.Count > 1 ? $"  ({n.Server.Name})" : "")));
        if (nodes.Count > 15) list += $"\n  … and {nodes.Count - 15} more";
        var noun = DescribeDrop(nodes);

        // Any database in the selection raises the bar: the user must type the number of
        // databases, for example "3", instead of clicking once.
        var databaseCount = nodes.Count(n => n is DatabaseNode);
        if (databaseCount > 0)
        {
            var confirmed = await InputWindow.ConfirmByTypingAsync(shell.Window, "Drop",
                $"Really drop {noun} {onServer}? The databases including all their collections:\n\n{list}\n\n" +
                $"All their data will be permanently lost. Type the number of databases to confirm:",
                databaseCount.ToString(), "Drop");
            if (!confirmed) return;
        }
        else if (!await ConfirmAsync(shell,
            $"Really drop {noun} {onServer}?\n\n{list}\n\nAll their data will be permanently lost."))
            return;

        // Nodes are dropped one after another, and a failure is recorded without stopping the
        // remaining drops.
        var errors = new List<string>();
        foreach (var node in nodes)
        {
            try
            {
                await Task.Run(() => DropNodeAsync(node));
                // Tabs are closed only after a successful drop. Users have no tabs of their own,
                // so they fall through the switch.
                switch (node)
                {
                    case DatabaseNode d:
                        shell.CloseTabs(t => ReferenceEquals(t.Server, d.Server) && t.DatabaseName == d.Name);
                        break;
                    case CollectionNode or BucketNode:
                        // A collection or bucket always has a database, so DatabaseOf cannot
                        // return null here.
                        var database = DatabaseOf(node)!;
                        CloseCollectionTabs(shell, database, node.Name);
                        break;
                }
            }
            catch (Exception ex)
            {
                // FullName gives, for example, "shop.orders" for a collection, or "user alice @
                // admin" for a user.
                errors.Add($"{FullName(node)}: {MongoClients.DescribeError(ex)}");
            }
        }

        // Refreshing a server covers its databases, and refreshing a database covers its user
        // groups, so each lower level is refreshed only when no level above it already is. The
        // refreshes also run after partial failure, so the tree shows what was actually dropped.
        var refreshedServers = nodes.OfType<DatabaseNode>().Select(d => d.Server).ToHashSet();
        var refreshedDatabases = nodes.Where(n => n is CollectionNode or BucketNode).Select(DatabaseOf)
            .Where(d => !refreshedServers.Contains(d!.Server)).ToHashSet();
        var refreshedGroups = nodes.OfType<UserNode>().Select(u => u.Group).Where(g =>
            !refreshedServers.Contains(g.Server) && !refreshedDatabases.Contains(g.DatabaseNode)).ToHashSet();
        await Task.WhenAll(refreshedServers.Select(s => s.RefreshAsync())
            .Concat(refreshedDatabases.Select(d => d!.RefreshAsync()))
            .Concat(refreshedGroups.Select(g => g.RefreshAsync())));

        // With 5 nodes and 2 failures this reports "Dropped 3 of 5" followed by the two error
        // lines; full success shows no dialog.
        if (errors.Count > 0)
            await MessageDialog.ShowErrorAsync(shell.Window,
                $"Dropped {nodes.Count - errors.Count} of {nodes.Count}. Not dropped:\n\n{string.Join("\n", errors)}",
                "Drop");
    }

    /// <summary>The command that drops one node.</summary>
    static Task DropNodeAsync(ExplorerNode node) => node switch
    {
        DatabaseNode d => d.Server.Client.DropDatabaseAsync(d.Name),
        CollectionNode c => c.DatabaseNode.Database.DropCollectionAsync(c.Name),
        BucketNode b => DropBucketCollectionsAsync(b.DatabaseNode.Database, b.Name),
        UserNode u => MongoUsers.DropUserAsync(u.Group.DatabaseNode.Database, u.Name),
        _ => Task.CompletedTask,
    };

    /// <summary>
    /// The files collection is dropped first. If that call throws, the chunks collection is not
    /// attempted.
    /// </summary>
    static async Task DropBucketCollectionsAsync(IMongoDatabase db, string bucket)
    {
        await db.DropCollectionAsync($"{bucket}.files");
        await db.DropCollectionAsync($"{bucket}.chunks");
    }

    /// <summary>The node's database — a database is its own database.</summary>
    static DatabaseNode? DatabaseOf(ExplorerNode node) => node switch
    {
        DatabaseNode d => d,
        CollectionNode { DatabaseNode: var d } => d,
        BucketNode { DatabaseNode: var d } => d,
        UserNode { Group: var g } => g.DatabaseNode,
        _ => null,
    };

    /// <summary>The name for a database, "user name @ database" for a user, else "database.name".</summary>
    static string FullName(ExplorerNode node) => node switch
    {
        DatabaseNode d => d.Name,
        UserNode u => $"user {u.Name} @ {u.Group.DatabaseNode.Name}",
        _ => $"{DatabaseOf(node)?.Name}.{node.Name}",
    };

    #endregion

    /// <summary>Closes the tabs of a collection of the given database (tabs of other databases stay untouched).</summary>
    static void CloseCollectionTabs(IShell shell, DatabaseNode database, string collection)
        => shell.CloseTabs(t => ReferenceEquals(t.Server, database.Server)
            && t.DatabaseName == database.Name && t.CollectionName == collection);

    /// <summary>
    /// The shared Yes/No confirmation used by the drop actions, with "Drop" as both the title and
    /// the button text.
    /// </summary>
    static Task<bool> ConfirmAsync(IShell shell, string message)
        => MessageDialog.ConfirmAsync(shell.Window, message, "Drop", "Drop");
}
