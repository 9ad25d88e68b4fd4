/*
 * Sets up a comparison tab. The left side is fixed from an explorer node, and the right side is
 * picked by connection, database and, for collection comparisons, a collection. Picking a
 * connection loads its database names and then the collection names, both off the UI thread. Each
 * load checks after its await that the selection still matches before it applies results, so late
 * replies are dropped. The _initialized flag keeps the selection handlers idle until the
 * constructor has filled the pickers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Material.Icons;
using MongoDB.Bson;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;

namespace BririFen.Views;

// The arguments form of a comparison: connection, database and collection at each side.
// Opening it loads no data; Compare raises Started with the request.
public partial class CompareView : UserControl, ITabContent
{
    private readonly ServerNode _server;
    /// <summary>
    /// This default is only for the parameterless constructor, so Header and the other properties
    /// have values to read; the node constructor replaces it.
    /// </summary>
    private readonly CompareSide _left = new CompareSide(new SavedConnection(), "", null);
    /// <summary>
    /// This flag is set just before the initial connection selection, so that selection runs
    /// Connection_Changed while earlier selection events return early.
    /// </summary>
    private bool _initialized;

    // Compiled-XAML entry point.
    public CompareView()
    {
        InitializeComponent();
    }

    // The explorer marked either a collection or a database: that side is fixed as the left
    // one, in the connection the node lives on.
    public CompareView(ExplorerNode node, IEnumerable<SavedConnection> connections)
        : this()
    {
        _server = node.Server;
        // A collection node takes its database name from its parent DatabaseNode, and any other
        // node kind throws.
        _left = node switch
        {
            CollectionNode collection => new CompareSide(
                collection.Server.Info, collection.DatabaseNode.Name, collection.Name),
            DatabaseNode database => new CompareSide(database.Server.Info, database.Name, null),
            _ => throw new ArgumentException("A database or a collection is compared.", nameof(node))
        };
        var hasCollection = _left.Collection is not null;

        TitleText.Text = Header;
        LeftIcon.Kind = hasCollection ? MaterialIconKind.TableLarge : MaterialIconKind.DatabaseOutline;
        LeftIcon.Foreground = hasCollection ? Palette.Collection : Palette.Database;
        // For example, connection "Local", database "shop" and collection "orders" give "Local  /
        // shop.orders".
        LeftText.Text = _left.Connection.Name + "  /  " + _left.Database
            + (hasCollection ? "." + _left.Collection : "");
        CollectionLabel.IsVisible = CollectionBox.IsVisible = hasCollection;
        FilterLabel.IsVisible = FilterBox.IsVisible = hasCollection;

        // The same connection by default.
        DatabaseBox.Text = _left.Database;
        CollectionBox.Text = _left.Collection;
        var list = connections.ToList();
        ConnectionBox.ItemsSource = list;
        _initialized = true;
        // If no saved connection has the left side's Id, FirstOrDefault yields null and no
        // databases are listed.
        ConnectionBox.SelectedItem = list.FirstOrDefault(c => c.Id == _left.Connection.Id);
    }

    public string Header => "Compare · " + (_left.Collection ?? _left.Database);
    public MaterialIconKind Icon => MaterialIconKind.CompareHorizontal;
    public IBrush IconBrush => _left.Collection is null ? Palette.Database : Palette.Collection;

    public string TabToolTip =>
        $"Compare {_left.Display} with another collection or database";

    public ServerNode Server => _server;
    public string? DatabaseName => null;
    public string? CollectionName => null;

    public event Action<CompareView, CompareRequest>? Started;

    // ---- right side pickers --------------------------------------------------

    private SavedConnection? RightConnection => ConnectionBox.SelectedItem as SavedConnection;

    // A new connection lists the databases to pick from; the typed database name is kept.
    private async void Connection_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (!_initialized || RightConnection is not { } connection)
        {
            return;
        }
        // The typed text is saved because replacing ItemsSource can change Text, and it is
        // restored afterwards.
        var typed = DatabaseBox.Text;
        RightInfo.Text = "Loading databases…";
        try
        {
            var client = MongoClients.Get(connection);
            // The database named in the connection string, or null when it names none, is passed
            // along with the client.
            var databases = await Task.Run(() => MongoMetadata.ListDatabaseNamesAsync(client,
                MongoDB.Driver.MongoUrl.Create(connection.ConnectionString).DatabaseName));
            // If another connection was picked during the load, this result is stale and is
            // discarded.
            if (RightConnection != connection)
            {
                return;
            }
            DatabaseBox.ItemsSource = databases.Order(StringComparer.OrdinalIgnoreCase).ToList();
            DatabaseBox.Text = typed;
            RightInfo.Text = "";
            ErrorText.Text = "";
            // Failures inside LoadCollectionsAsync are caught there, so they never reach this
            // catch block.
            await LoadCollectionsAsync();
        }
        catch (Exception ex)
        {
            RightInfo.Text = "";
            ErrorText.Text = "Cannot load the databases of the connection: " + MongoClients.DescribeError(ex);
        }
    }

    private async void Database_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Only a choice from the list reloads the collections; typing a name does not raise a
        // selection change.
        if (_initialized && DatabaseBox.SelectedItem is string)
        {
            await LoadCollectionsAsync();
        }
    }

    private async Task LoadCollectionsAsync()
    {
        if (_left.Collection is null || RightConnection is not { } connection
            || string.IsNullOrWhiteSpace(DatabaseBox.Text))
        {
            // A database-to-database comparison has none.
            return;
        }
        var database = DatabaseBox.Text!.Trim();
        var typed = CollectionBox.Text;
        try
        {
            var db = MongoClients.Get(connection).GetDatabase(database);
            var collections = await Task.Run(() => MongoMetadata.ListCollectionsAsync(db));
            // Both the connection and the trimmed database text must still match what was loaded,
            // or the list is dropped.
            if (RightConnection != connection || DatabaseBox.Text?.Trim() != database)
            {
                return;
            }
            CollectionBox.ItemsSource = collections.Select(c => c.Name)
                .Order(StringComparer.OrdinalIgnoreCase).ToList();
            CollectionBox.Text = typed;
        }
        catch (Exception)
        {
        }
    }

    // ---- compare -------------------------------------------------------------

    private void Compare_Click(object? sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        if (RightConnection is not { } connection)
        {
            ErrorText.Text = "Pick the connection of the right side.";
            return;
        }
        var database = (DatabaseBox.Text ?? "").Trim();
        // In a database comparison this stays null. In a collection comparison an empty box gives
        // "", which the next check rejects.
        var collection = _left.Collection is null ? null : (CollectionBox.Text ?? "").Trim();
        if (database.Length == 0 || (collection is not null && collection.Length == 0))
        {
            ErrorText.Text = "Enter the database" + (collection is null ? "." : " and the collection of the right side.");
            return;
        }
        var right = new CompareSide(connection, database, collection);
        // The database and collection are compared by exact ordinal strings, so "Shop" and "shop"
        // count as different sides.
        if (connection.Id == _left.Connection.Id && database == _left.Database
            && collection == _left.Collection)
        {
            ErrorText.Text = "The right side is the same as the left one. Pick another connection, database or collection.";
            return;
        }

        // Only collection comparisons take a filter; database comparisons send null.
        BsonDocument? filter = null;
        if (collection is not null)
        {
            try
            {
                filter = BsonFormat.ParseQueryDocument(FilterBox.Text);
            }
            catch (Exception ex)
            {
                ErrorText.Text = "Invalid filter: " + ex.Message;
                return;
            }
        }
        // Ignored fields are parsed for both kinds of comparison.
        var ignored = MongoComparer.ParseIgnoredFields(IgnoreBox.Text);
        Started?.Invoke(this, new CompareRequest(_left, right, filter, ignored));
    }
}
