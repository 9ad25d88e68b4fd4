/*
 * Builds a database's users tab in code: a toolbar, a list of users with their roles on the left,
 * and on the right either the selected user's roles or a form for a new user, with a status line
 * below. Listing, creating and dropping go through MongoUsers on a worker task against the group's
 * database node. Every change reloads the list and then refreshes the explorer group. The tab also
 * reloads whenever the group finishes loading, so the _changing flag keeps its own refresh from
 * reloading it twice. _pendingUser carries a wanted selection across a reload.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BririFen.Services;
using BririFen.ViewModels;
using Material.Icons;
using Material.Icons.Avalonia;

namespace BririFen.Views;

/// <summary>
/// The users tab of a database: its users with their roles, the selected user's roles, and the
/// form that creates a user from a name, a password and role rows. Dropping asks first.
/// </summary>
public sealed class UsersView : UserControl, ITabContent, IDisposable
{
    /// <summary>
    /// The explorer node this tab belongs to; it supplies the server, the database node and the
    /// IsLoading notifications the tab follows.
    /// </summary>
    readonly UsersGroupNode _group;
    readonly ListBox _list = new() { Classes = { "lined" } };
    readonly TextBlock _status = new() { Classes = { "muted", "small" }, Margin = new Thickness(8, 4), TextWrapping = TextWrapping.Wrap };
    readonly Button _dropButton = new() { Content = UiHelpers.IconText(MaterialIconKind.AccountRemove, "Drop user"), IsEnabled = false };
    readonly TextBlock _detailTitle = new() { Classes = { "title" } };
    readonly StackPanel _detailRoles = new() { Spacing = 4 };
    /// <summary>
    /// Details and the form share the right pane; ShowSelected, StartNewUser and CreateAsync show
    /// at most one of them at a time.
    /// </summary>
    readonly StackPanel _details;
    readonly TextBox _nameBox = new() { PlaceholderText = "User name", Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBox _passwordBox = new() { PlaceholderText = "Password", PasswordChar = '•', Classes = { "revealPasswordButton" }, Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Role rows of the new-user form, edited in place through the two-way bindings of the row
    /// template.
    /// </summary>
    readonly ObservableCollection<RoleRow> _roles = [];
    readonly Button _createButton = new() { Content = UiHelpers.IconText(MaterialIconKind.AccountPlus, "Create user"), Classes = { "accent" } };
    readonly StackPanel _form;
    // A user asked for (SelectUser) before the list has loaded is selected once it has.
    string? _pendingUser;
    /// <summary>
    /// True while LoadAsync runs, so SelectUser waits for the end of the load instead of searching
    /// the old list.
    /// </summary>
    bool _loading;
    // While the tab creates or drops a user it reloads itself after refreshing the explorer.
    bool _changing;

    public UsersView(UsersGroupNode group)
    {
        _group = group;

        var refresh = new Button { Content = UiHelpers.IconText(MaterialIconKind.Refresh, "Refresh") };
        // A manual refresh reloads only this tab, not the explorer.
        refresh.Click += async (_, _) => await LoadAsync();
        var newUser = new Button { Content = UiHelpers.IconText(MaterialIconKind.AccountPlus, "New user") };
        newUser.Click += (_, _) => StartNewUser();
        _dropButton.Click += async (_, _) => await DropSelectedAsync();
        var toolbar = new Border
        {
            Classes = { "toolbar" },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new MaterialIcon { Kind = MaterialIconKind.AccountMultiple, Foreground = Palette.Database },
                    new TextBlock { Text = $"Users of {DatabaseName} on {group.Server.Name}", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                    refresh, newUser, _dropButton,
                },
            },
        };

        // The template allows a null item and then shows empty texts.
        _list.ItemTemplate = new FuncDataTemplate<MongoUser>((user, _) => new StackPanel
        {
            Margin = new Thickness(4, 2),
            Children =
            {
                new TextBlock { Text = user?.Name, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = user is null ? "" : DescribeRoles(user), Classes = { "muted", "small" }, TextWrapping = TextWrapping.Wrap },
            },
        });
        // Every selection change, clearing included, redraws the right pane and the Drop button
        // through ShowSelected.
        _list.SelectionChanged += (_, _) => ShowSelected();

        _details = new StackPanel { Spacing = 8, IsVisible = false, Children = { _detailTitle, new TextBlock { Text = "Roles", Classes = { "section" } }, _detailRoles } };

        var roleRows = new ItemsControl
        {
            ItemsSource = _roles,
            ItemTemplate = new FuncDataTemplate<RoleRow>((row, _) =>
            {
                var remove = new Button { Content = new MaterialIcon { Kind = MaterialIconKind.Close, Width = 14, Height = 14 }, Classes = { "icon" } };
                ToolTip.SetTip(remove, "Remove this role");
                // Removes this very row object from the form's list, and the ItemsControl drops
                // its line in turn.
                remove.Click += (_, _) => { if (row is not null) _roles.Remove(row); };
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Margin = new Thickness(0, 2),
                    Children =
                    {
                        // Editable, so a role the database defines itself can be typed in.
                        new ComboBox
                        {
                            // Typed text reaches RoleRow.Role through the two-way binding on Text,
                            // not through SelectedItem, so a picked built-in role and a typed one
                            // end up the same way.
                            IsEditable = true, MinWidth = 200, ItemsSource = MongoUsers.BuiltInRoles,
                            [!ComboBox.TextProperty] = new ReflectionBinding(nameof(RoleRow.Role)) { Mode = BindingMode.TwoWay },
                        },
                        new TextBlock { Text = "on", VerticalAlignment = VerticalAlignment.Center },
                        new TextBox
                        {
                            MinWidth = 140, PlaceholderText = "database",
                            [!TextBox.TextProperty] = new ReflectionBinding(nameof(RoleRow.Db)) { Mode = BindingMode.TwoWay },
                        },
                        remove,
                    },
                };
            }),
        };
        var addRole = new Button { Content = UiHelpers.IconText(MaterialIconKind.Plus, "Add role") };
        // A row added later defaults to this database with an empty role; CreateAsync skips it
        // unless a role is filled in.
        addRole.Click += (_, _) => _roles.Add(new RoleRow { Db = DatabaseName });
        _createButton.Click += async (_, _) => await CreateAsync();
        _form = new StackPanel
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new TextBlock { Text = $"New user in {DatabaseName}", Classes = { "title" } },
                new TextBlock { Text = "Name", Classes = { "label" } }, _nameBox,
                new TextBlock { Text = "Password", Classes = { "label" } }, _passwordBox,
                new TextBlock { Text = "Roles", Classes = { "section" } }, roleRows, addRole,
                new StackPanel { Classes = { "buttons" }, HorizontalAlignment = HorizontalAlignment.Left, Children = { _createButton } },
            },
        };

        var listPanel = new DockPanel { Children = { _list } };
        var right = new ScrollViewer { Content = new StackPanel { Margin = new Thickness(16), Children = { _details, _form } } };
        // Three columns: the list at 280 pixels, a 4-pixel splitter, and the rest for the right
        // pane.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("280,4,*") };
        Grid.SetColumn(listPanel, 0);
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(right, 2);
        body.Children.AddRange([listPanel, splitter, right]);

        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        // DockPanel docks its children in order, so the toolbar and the status line come before
        // the body, which as the last child fills what remains.
        Content = new DockPanel { Children = { toolbar, _status, body } };
        _group.PropertyChanged += Group_PropertyChanged;
        // Started without awaiting, since a constructor cannot await; LoadAsync catches a failed
        // listing and puts it in the status line.
        _ = LoadAsync();
    }

    /// <summary>When the explorer has reloaded the users (a drop there, a refresh), the tab follows.</summary>
    void Group_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only when the group's IsLoading turns false. Skipped while this tab creates or
        // drops a user, because those paths already reload before refreshing the group.
        if (e.PropertyName == nameof(ExplorerNode.IsLoading) && !_group.IsLoading && !_changing) _ = LoadAsync();
    }

    /// <summary>
    /// Unhooks the handler so a closed tab no longer reloads and the group keeps no reference to
    /// it.
    /// </summary>
    public void Dispose() => _group.PropertyChanged -= Group_PropertyChanged;

    public string Header => $"{DatabaseName} · users";
    public MaterialIconKind Icon => MaterialIconKind.AccountMultiple;
    public IBrush? IconBrush => Palette.Database;
    public string TabToolTip => $"{_group.Server.Name} / {DatabaseName} · users";
    public ServerNode? Server => _group.Server;
    public string? DatabaseName => _group.DatabaseNode.Name;
    public string? CollectionName => null;

    /// <summary>The users shown, as last loaded.</summary>
    internal IReadOnlyList<MongoUser> Users => _list.ItemsSource as IReadOnlyList<MongoUser> ?? [];

    internal MongoUser? SelectedUser => _list.SelectedItem as MongoUser;

    /// <summary>Shows the form for a new user: empty, with one role on this database.</summary>
    public void StartNewUser()
    {
        // Clearing the selection runs ShowSelected, which hides the details and disables Drop.
        _list.SelectedItem = null;
        _nameBox.Text = "";
        _passwordBox.Text = "";
        _roles.Clear();
        // For a database named shop the form starts with one row reading readWrite on shop.
        _roles.Add(new RoleRow { Role = "readWrite", Db = DatabaseName! });
        _details.IsVisible = false;
        _form.IsVisible = true;
        _nameBox.Focus();
    }

    /// <summary>Selects the user and shows its roles; waits for the list when it is still loading.</summary>
    public void SelectUser(string name)
    {
        // The name is stored first, so a load in progress picks it up in its own SelectPending
        // call at the end.
        _pendingUser = name;
        if (!_loading) SelectPending();
    }

    void SelectPending()
    {
        if (_pendingUser is null) return;
        // Names match exactly and case-sensitively; a name not in the list is discarded without a
        // message.
        var user = Users.FirstOrDefault(u => u.Name == _pendingUser);
        _pendingUser = null;
        if (user is not null) _list.SelectedItem = user;
    }

    internal async Task LoadAsync()
    {
        _loading = true;
        _status.Text = "Loading users…";
        // Remembers the current selection so a plain reload keeps the same user selected.
        var keep = SelectedUser?.Name;
        try
        {
            var db = _group.DatabaseNode.Database;
            // Task.Run keeps the listing off the UI thread; the await resumes on it to set the
            // list.
            var users = await Task.Run(() => MongoUsers.ListAsync(db));
            _list.ItemsSource = users;
            _status.Text = users.Count == 1 ? "1 user" : $"{users.Count} users";
            // ??= lets a request from SelectUser or CreateAsync win over the previous selection:
            // after creating bob while alice was selected, bob is selected.
            _pendingUser ??= keep;
        }
        catch (Exception ex)
        {
            // On failure the old list stays in place.
            _status.Text = MongoClients.DescribeError(ex);
        }
        finally
        {
            _loading = false;
        }
        // Runs after _loading is cleared and after a failure too, so a pending name is always used
        // up; after a failure it is looked up in the old list.
        SelectPending();
    }

    void ShowSelected()
    {
        var user = SelectedUser;
        _dropButton.IsEnabled = user is not null;
        if (user is null)
        {
            _details.IsVisible = false;
            return;
        }
        _form.IsVisible = false;
        _details.IsVisible = true;
        _detailTitle.Text = user.Name;
        _detailRoles.Children.Clear();
        // A user without roles shows one muted line, and the loop below adds nothing.
        if (user.Roles.Count == 0)
            _detailRoles.Children.Add(new TextBlock { Text = "No roles", Classes = { "muted" } });
        foreach (var (role, db) in user.Roles)
            _detailRoles.Children.Add(new TextBlock { Text = $"{role} on {db}" });
    }

    internal async Task CreateAsync()
    {
        // The name is trimmed, but the password is kept exactly as typed, spaces included.
        var name = _nameBox.Text?.Trim() ?? "";
        var password = _passwordBox.Text ?? "";
        // Rows left without a role are skipped; a role without a database is on this database.
        var roles = _roles.Where(r => !string.IsNullOrWhiteSpace(r.Role))
            .Select(r => (r.Role.Trim(), string.IsNullOrWhiteSpace(r.Db) ? DatabaseName! : r.Db.Trim())).ToList();
        // Checked after the roles are built; an empty role list is still sent.
        if (name.Length == 0 || password.Length == 0)
        {
            _status.Text = "A new user needs a name and a password.";
            return;
        }
        _createButton.IsEnabled = false;
        // Set before any work so the group refresh below does not trigger a second LoadAsync;
        // cleared in finally, on failure too.
        _changing = true;
        try
        {
            var db = _group.DatabaseNode.Database;
            await Task.Run(() => MongoUsers.CreateUserAsync(db, name, password, roles));
            _form.IsVisible = false;
            // Queued so that the reload below selects the new user.
            _pendingUser = name;
            await LoadAsync();
            // Written after LoadAsync, which would otherwise replace it with the user count.
            _status.Text = $"User {name} created.";
            // The explorer is refreshed last; while _changing is still true, Group_PropertyChanged
            // ignores its IsLoading changes.
            await _group.RefreshAsync();
        }
        catch (Exception ex)
        {
            // After a failed create the form stays open with what was typed.
            _status.Text = MongoClients.DescribeError(ex);
        }
        finally
        {
            _createButton.IsEnabled = true;
            _changing = false;
        }
    }

    async Task DropSelectedAsync()
    {
        // The user object is captured here, so its name stays fixed across the awaits even if the
        // selection changes.
        if (SelectedUser is not { } user) return;
        // Title and confirming button both read Drop; cancelling or closing the dialog changes
        // nothing.
        if (!await MessageDialog.ConfirmAsync(UiHelpers.GetWindow(this),
                $"Drop user {user.Name} from database {DatabaseName}?", "Drop", "Drop"))
            return;
        _changing = true;
        try
        {
            var db = _group.DatabaseNode.Database;
            await Task.Run(() => MongoUsers.DropUserAsync(db, user.Name));
            // Reloads first, so the dropped user leaves the list before the status is written.
            await LoadAsync();
            _status.Text = $"User {user.Name} dropped.";
            await _group.RefreshAsync();
        }
        catch (Exception ex)
        {
            // A failed drop leaves the list as it was and does not refresh the group.
            _status.Text = MongoClients.DescribeError(ex);
        }
        finally
        {
            _changing = false;
        }
    }

    /// <summary>
    /// Roles (read, sales) and (dbAdmin, admin) give "read on sales, dbAdmin on admin"; a user
    /// without roles gives "no roles".
    /// </summary>
    static string DescribeRoles(MongoUser user) => user.Roles.Count == 0
        ? "no roles"
        : string.Join(", ", user.Roles.Select(r => $"{r.Role} on {r.Db}"));
}
