/*
 * Builds a modal dialog that gathers a copy target and, when the user confirms a valid one, leaves
 * a CopyJobViewModel in _job for ShowAsync to pick up after the dialog closes. ShowAsync offers
 * the explorer's servers, or only the source's server when the shell is not the main window, and
 * shows the window. It then hooks collision questions onto the job and starts it in a job tab.
 * Opening the window, and every change of connection, reloads that server's database names into
 * the autocomplete. Confirm checks the fields and refuses a target equal to the source, and its
 * messages appear in one wrapped line that stays visible once shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.ViewModels.Tabs;
using MongoDB.Bson;
using MongoDB.Driver;

namespace BririFen.Views;

/// <summary>
/// Copy collection to…: the target connection (one of the saved ones), database and collection
/// name, whether only the tab's filtered documents go, whether the indexes go too and whether
/// the target is dropped first. OK starts the copy job in a tab of its own.
/// </summary>
public sealed class CopyCollectionWindow : Window
{
    readonly CollectionNode _source;
    /// <summary>
    /// The tab's current filter; it is handed to the job only when Only the filtered documents is
    /// checked.
    /// </summary>
    readonly BsonDocument _filter;
    readonly ComboBox _server = new() { MinWidth = 360, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// MinimumPrefixLength 0 lets the list of names drop down before anything is typed, and
    /// StartsWith narrows it as a name is typed; a name that is not in the list is still taken as
    /// plain text.
    /// </summary>
    readonly AutoCompleteBox _database = new() { MinWidth = 360, FilterMode = AutoCompleteFilterMode.StartsWith, MinimumPrefixLength = 0 };
    readonly TextBox _collection = new() { MinWidth = 360 };
    readonly CheckBox _filteredOnly = new() { Content = "Only the filtered documents" };
    readonly CheckBox _copyIndexes = new() { Content = "Copy the indexes", IsChecked = true };
    readonly CheckBox _dropTarget = new() { Content = "Drop the target collection first" };
    readonly TextBlock _error = new() { Foreground = Palette.Error, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// Only Confirm sets this, right before it closes the window, so it stays null on Cancel or
    /// when the window is closed from its frame; ShowAsync reads null as cancelled.
    /// </summary>
    CopyJobViewModel? _job;

    CopyCollectionWindow(CollectionNode source, IReadOnlyList<ServerNode> servers, BsonDocument filter)
    {
        _source = source;
        _filter = filter;
        Title = "Copy collection to";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _server.ItemsSource = servers;
        _server.DisplayMemberBinding = new Avalonia.Data.ReflectionBinding(nameof(ServerNode.Name));
        // Matches the source's own connection by Info.Id and falls back to the first server; with
        // an empty list nothing is selected, and Confirm then asks for a connection.
        _server.SelectedItem = servers.FirstOrDefault(s => s.Info.Id == source.Server.Info.Id) ?? servers.FirstOrDefault();
        _server.SelectionChanged += async (_, _) => await LoadDatabasesAsync();
        _database.Text = source.DatabaseNode.Name;
        _collection.Text = source.Name;
        // Without a filter the filtered documents are all of them.
        _filteredOnly.IsEnabled = filter.ElementCount > 0;
        _filteredOnly.IsChecked = filter.ElementCount > 0;
        // The tooltip shows the filter as JSON, so the user can see what the check box would limit
        // the copy to.
        ToolTip.SetTip(_filteredOnly, filter.ElementCount > 0 ? filter.ToJson() : "The tab has no filter.");

        var ok = new Button { Content = "Copy", Classes = { "dialog", "accent" }, IsDefault = true };
        ok.Click += (_, _) => Confirm();
        var cancel = new Button { Content = "Cancel", Classes = { "dialog" }, IsCancel = true };
        cancel.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = $"Copy {source.Server.Name} / {source.DatabaseNode.Name}.{source.Name}", Classes = { "title" } },
                new TextBlock { Text = "Target connection", Classes = { "label" } }, _server,
                new TextBlock { Text = "Database", Classes = { "label" } }, _database,
                new TextBlock { Text = "Collection", Classes = { "label" } }, _collection,
                _filteredOnly, _copyIndexes, _dropTarget, _error,
                new StackPanel { Classes = { "buttons" }, Margin = new Thickness(0, 6, 0, 0), Children = { ok, cancel } },
            },
        };
        // Focus goes to the collection name. The database names load only after the window has
        // opened, so a slow or failing server shows up as an error line inside a dialog that is
        // already visible.
        Opened += async (_, _) => { _collection.Focus(); await LoadDatabasesAsync(); };
    }

    /// <summary>
    /// Asks where to copy the collection and starts the copy in a job tab; the job, or null when
    /// the dialog was cancelled.
    /// </summary>
    public static async Task<CopyJobViewModel?> ShowAsync(IShell shell, CollectionNode source, BsonDocument filter)
    {
        var servers = shell is MainWindow main ? main.Explorer.OfType<ServerNode>().ToList() : [source.Server];
        var window = new CopyCollectionWindow(source, servers, filter);
        await window.ShowDialogAsync(shell.Window);
        // The pattern tests for null and binds the job in one step; a cancelled dialog returns
        // before anything is started.
        if (window._job is not { } job) return null;
        // Collision questions use the shell's window as their owner, because this dialog has
        // already closed by the time the job runs.
        job.ResolveCollision = collision => CollisionWindow.AskAsync(shell.Window, collision);
        // Start opens the tab and runs the job without awaiting it, so ShowAsync returns while the
        // copy is still going.
        JobView.Start(shell, job);
        return job;
    }

    /// <summary>The target server's databases, to pick from; a new name can be typed.</summary>
    async Task LoadDatabasesAsync()
    {
        if (_server.SelectedItem is not ServerNode server) return;
        try
        {
            // The cursor is disposed once its names are read into a list.
            using var cursor = await server.Client.ListDatabaseNamesAsync();
            _database.ItemsSource = await cursor.ToListAsync();
        }
        catch (Exception ex) when (ex is MongoException or TimeoutException)
        {
            // Only driver and timeout errors are caught here. They clear the suggestions, so none
            // from the previously selected server remain, and they show the message.
            _database.ItemsSource = null;
            ShowError(MongoClients.DescribeError(ex));
        }
    }

    void Confirm()
    {
        // Surrounding spaces are trimmed, and null text counts as empty, so a blank field fails
        // the check below.
        var database = _database.Text?.Trim() ?? "";
        var collection = _collection.Text?.Trim() ?? "";
        if (_server.SelectedItem is not ServerNode server) { ShowError("Choose the target connection."); return; }
        if (database.Length == 0 || collection.Length == 0) { ShowError("Enter the target database and collection."); return; }
        // Same connection Id, database and collection means copying onto itself. The names are
        // compared exactly, so a name that differs only in letter case counts as another target.
        if (server.Info.Id == _source.Server.Info.Id && database == _source.DatabaseNode.Name && collection == _source.Name)
        {
            ShowError("The target is the collection itself.");
            return;
        }
        var request = new CopyRequest(_source.Server.Info, _source.DatabaseNode.Name, _source.Name, server.Info, database, collection);
        // An unchecked box passes an empty filter document, which matches every document; the job
        // gets a list holding just this one request.
        _job = new CopyJobViewModel([request], _filteredOnly.IsChecked == true ? _filter : [],
            _copyIndexes.IsChecked == true, _dropTarget.IsChecked == true);
        Close();
    }

    void ShowError(string text)
    {
        _error.Text = text;
        _error.IsVisible = true;
    }
}
