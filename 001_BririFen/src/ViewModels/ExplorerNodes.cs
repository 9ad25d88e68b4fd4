using System.Collections.ObjectModel;
using Avalonia.Media;
using BririFen.Models;
using BririFen.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Material.Icons;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.ViewModels;

/// <summary>
/// A node of the explorer tree. Children load when the node is first expanded and again on
/// RefreshAsync; a load failure shows as the node's error instead of children.
/// </summary>
public abstract partial class ExplorerNode : ObservableObject
{
    bool _loaded;

    protected ExplorerNode(string name) => _name = name;

    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;

    public abstract ServerNode Server { get; }
    public abstract MaterialIconKind Icon { get; }
    public abstract IBrush IconBrush { get; }
    public virtual bool CanHaveChildren => false;
    public ObservableCollection<ExplorerNode> Children { get; } = [];

    /// <summary>
    /// A node that can hold children shows its expander before they are loaded, so the user can
    /// open it; once loaded, only while it has any.
    /// </summary>
    public bool HasExpander => CanHaveChildren && (!_loaded || Children.Count > 0);

    /// <summary>The text shown beside the name: a load error, or nothing.</summary>
    public string? Detail => Error;

    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(Detail));

    partial void OnIsExpandedChanged(bool value)
    {
        if (value && !_loaded && CanHaveChildren) _ = RefreshAsync();
    }

    /// <summary>Loads the children anew from the server; expanded children reload theirs too.</summary>
    public async Task RefreshAsync()
    {
        if (!CanHaveChildren) return;
        _loaded = true;
        IsLoading = true;
        try
        {
            var fresh = await Task.Run(LoadChildrenAsync);
            var expanded = Children.Where(c => c.IsExpanded).Select(c => (c.GetType(), c.Name)).ToHashSet();
            Children.Clear();
            foreach (var child in fresh) Children.Add(child);
            Error = null;
            OnPropertyChanged(nameof(HasExpander));
            // Children that were open stay open, and load their own children again.
            foreach (var child in Children.Where(c => expanded.Contains((c.GetType(), c.Name))))
                child.IsExpanded = true;
        }
        catch (Exception ex)
        {
            Children.Clear();
            Error = MongoClients.DescribeError(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected virtual Task<List<ExplorerNode>> LoadChildrenAsync() => Task.FromResult(new List<ExplorerNode>());

    public override string ToString() => Name;
}

/// <summary>A saved connection: its databases below it.</summary>
public sealed class ServerNode(SavedConnection info) : ExplorerNode(info.DisplayName)
{
    public SavedConnection Info { get; private set; } = info;
    /// <summary>A connection of the shared store: shown, not edited or deleted here.</summary>
    public bool IsShared { get; init; }
    public IMongoClient Client => MongoClients.Get(Info);
    public override ServerNode Server => this;
    public override MaterialIconKind Icon => IsShared ? MaterialIconKind.ServerNetwork : MaterialIconKind.Server;
    public override IBrush IconBrush => Info.Color is { } color ? Palette.Of(color) : Palette.Server;
    public override bool CanHaveChildren => true;

    /// <summary>Takes over an edited connection; the children reload through the new client.</summary>
    public void Update(SavedConnection info)
    {
        Info = info;
        Name = info.DisplayName;
        OnPropertyChanged(nameof(IconBrush));
    }

    protected override async Task<List<ExplorerNode>> LoadChildrenAsync()
    {
        var defaultDatabase = MongoUrl.Create(Info.ConnectionString).DatabaseName;
        var names = await MongoMetadata.ListDatabaseNamesAsync(Client, defaultDatabase);
        return names.Select(n => (ExplorerNode)new DatabaseNode(this, n)).ToList();
    }
}

/// <summary>A database: its collections and views, GridFS buckets and users.</summary>
public sealed class DatabaseNode(ServerNode server, string name) : ExplorerNode(name)
{
    public override ServerNode Server { get; } = server;
    public IMongoDatabase Database => Server.Client.GetDatabase(Name);
    public override MaterialIconKind Icon => MaterialIconKind.Database;
    public override IBrush IconBrush => Palette.Database;
    public override bool CanHaveChildren => true;

    protected override async Task<List<ExplorerNode>> LoadChildrenAsync()
    {
        var entries = await MongoMetadata.ListCollectionsAsync(Database);
        var buckets = MongoMetadata.FindBuckets(entries);
        // A bucket's .files and .chunks collections show as the bucket alone.
        var bucketCollections = buckets.SelectMany(b => new[] { b + ".files", b + ".chunks" }).ToHashSet(StringComparer.Ordinal);
        var nodes = new List<ExplorerNode>();
        nodes.AddRange(entries.Where(e => !bucketCollections.Contains(e.Name)).Select(e => new CollectionNode(this, e.Name, e.IsView)));
        nodes.AddRange(buckets.Select(b => new BucketNode(this, b)));
        nodes.Add(new UsersGroupNode(this));
        return nodes;
    }
}

/// <summary>A collection or a view.</summary>
public sealed class CollectionNode(DatabaseNode database, string name, bool isView) : ExplorerNode(name)
{
    public DatabaseNode DatabaseNode { get; } = database;
    public bool IsView { get; } = isView;
    public IMongoCollection<BsonDocument> Collection => DatabaseNode.Database.GetCollection<BsonDocument>(Name);
    public override ServerNode Server => DatabaseNode.Server;
    public override MaterialIconKind Icon => IsView ? MaterialIconKind.TableEye : MaterialIconKind.TableLarge;
    public override IBrush IconBrush => Palette.Collection;
}

/// <summary>A GridFS bucket: the pair of its .files and .chunks collections.</summary>
public sealed class BucketNode(DatabaseNode database, string name) : ExplorerNode(name)
{
    public DatabaseNode DatabaseNode { get; } = database;
    public override ServerNode Server => DatabaseNode.Server;
    public override MaterialIconKind Icon => MaterialIconKind.Fan;
    public override IBrush IconBrush => Palette.Bucket;
}

/// <summary>The users defined on a database.</summary>
public sealed class UsersGroupNode(DatabaseNode database) : ExplorerNode("Users")
{
    public DatabaseNode DatabaseNode { get; } = database;
    public override ServerNode Server => DatabaseNode.Server;
    public override MaterialIconKind Icon => MaterialIconKind.AccountMultiple;
    public override IBrush IconBrush => Palette.Muted;
    public override bool CanHaveChildren => true;

    protected override async Task<List<ExplorerNode>> LoadChildrenAsync()
    {
        var reply = await DatabaseNode.Database.RunCommandAsync<BsonDocument>(new BsonDocument("usersInfo", 1));
        return reply["users"].AsBsonArray
            .Select(u => u["user"].AsString)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(u => (ExplorerNode)new UserNode(this, u))
            .ToList();
    }
}

/// <summary>A user of a database.</summary>
public sealed class UserNode(UsersGroupNode group, string name) : ExplorerNode(name)
{
    public UsersGroupNode Group { get; } = group;
    public override ServerNode Server => Group.Server;
    public override MaterialIconKind Icon => MaterialIconKind.Account;
    public override IBrush IconBrush => Palette.Muted;
}
