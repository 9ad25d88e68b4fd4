using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Material.Icons.Avalonia;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using MongoDB.Driver;

namespace BririFen.Views;

/// <summary>
/// Add / Edit connection dialog.
/// </summary>
public partial class ConnectionEditWindow : Window
{
    SavedConnection _connection = new();
    // What the form last wrote into the boxes itself. TextChanged comes later (posted), so the
    // handlers know their own writes by these and the boxes don't echo each other.
    (string Host, string Port) _shownHostPort;
    string? _writtenConnectionString;

    /// <summary>True when the dialog edits a saved connection; a new one or a copy gets a new id on OK.</summary>
    bool IsExisting { get; set; }

    public ConnectionEditWindow()
    {
        InitializeComponent();
        // This is hooked in the base constructor, so both constructors get it.
        KeyDown += OnWindowKeyDown;

        // One swatch for no colour, then one per colour; the value is the swatch's Tag.
        var theme = (ControlTheme)this.FindResource("ColorSwatch")!;
        ColorPanel.Children.Add(new RadioButton
        {
            Theme = theme, GroupName = "color", BorderBrush = Palette.Muted, BorderThickness = new(1),
            Content = new MaterialIcon { Kind = Material.Icons.MaterialIconKind.Cancel, Width = 14, Height = 14, Foreground = Palette.Muted },
            [ToolTip.TipProperty] = "No colour",
        });
        foreach (var color in Enum.GetValues<ConnectionColor>())
            ColorPanel.Children.Add(new RadioButton { Theme = theme, GroupName = "color", Tag = color, Background = Palette.Of(color), [ToolTip.TipProperty] = color.ToString() });
    }

    public ConnectionEditWindow(SavedConnection? existing, bool isCopy = false) : this()
    {
        if (existing != null)
            _connection = existing.Clone();  // never mutate the caller's row
        var isNew = existing == null || isCopy;

        if (existing == null)
            TitleBlock.Text = "New connection";
        else if (isCopy)
            TitleBlock.Text = "Duplicate connection";
        else
        {
            TitleBlock.Text = $"Edit: {existing.DisplayName}";
            // Only an edit counts as existing. A copy is saved as a new connection.
            IsExisting = true;
        }
        Title = TitleBlock.Text;

        FillForm();

        // Until OK, a copy keeps its source's ID and a brand-new dialog has a throwaway one; the
        // test connect never uses either (it runs on a clone with an ID of its own), and OK gives
        // every connection that isn't an edit a fresh ID.
        if (string.IsNullOrWhiteSpace(_connection.Id) || (isNew && !isCopy))
            _connection.Id = "test-" + Guid.NewGuid().ToString("N");

        // These handlers are wired after FillForm, so filling the form doesn't fire
        // HostOrPort_TextChanged; the events that the filling posts find the values it showed.
        HostBox.TextChanged += (_, _) => HostOrPort_TextChanged();
        PortBox.TextChanged += (_, _) => HostOrPort_TextChanged();
        ConnectionStringBox.TextChanged += (_, _) => ConnectionString_TextChanged();

        // Default focus: host for a new connection, name otherwise; a copy's name is selected so
        // typing replaces it.
        Opened += (_, _) =>
        {
            (isNew ? HostBox : NameBox).Focus();
            if (isCopy)
                NameBox.SelectAll();
        };
    }

    /// <summary>Shows the dialog; the connection to save on OK, null on cancel.</summary>
    public static Task<SavedConnection?> ShowAsync(Window owner, SavedConnection? existing, bool isCopy = false) =>
        new ConnectionEditWindow(existing, isCopy).ShowDialog<SavedConnection?>(owner);

    void FillForm()
    {
        NameBox.Text = _connection.Name;
        ConnectionStringBox.Text = _connection.ConnectionString;
        ShowHostAndPort();
        foreach (var swatch in ColorPanel.Children.OfType<RadioButton>())
            swatch.IsChecked = Equals(swatch.Tag as ConnectionColor?, _connection.Color);
        SshCheck.IsChecked = _connection.UsesSsh;
        SshHostBox.Text = _connection.SshHost;
        SshPortBox.Text = _connection.SshPort.ToString();
        SshUserBox.Text = _connection.SshUser;
        SshPasswordBox.Text = _connection.SshPassword;
        SshKeyFileBox.Text = _connection.SshKeyFile;
    }

    // ------------------------------------------------------------------
    //              Host and port <-> the connection string
    // ------------------------------------------------------------------

    /// <summary>The host and port boxes stand for the first server of the connection string's host list.</summary>
    void HostOrPort_TextChanged()
    {
        var host = (HostBox.Text ?? "").Trim();
        var port = (PortBox.Text ?? "").Trim();
        if ((host, port) == _shownHostPort) return;
        _shownHostPort = (host, port);
        var (before, hosts, after) = SplitHosts(ConnectionStringBox.Text ?? "");
        var list = hosts.Split(',');
        list[0] = port.Length > 0 ? $"{host}:{port}" : host;
        ConnectionStringBox.Text = _writtenConnectionString = before + string.Join(",", list) + after;
    }

    void ConnectionString_TextChanged()
    {
        if (ConnectionStringBox.Text != _writtenConnectionString) ShowHostAndPort();
    }

    void ShowHostAndPort()
    {
        var first = SplitHosts(ConnectionStringBox.Text ?? "").Hosts.Split(',')[0];
        // An IPv6 address keeps its colons inside the brackets.
        var colon = first.LastIndexOf(':');
        if (colon < first.LastIndexOf(']')) colon = -1;
        _shownHostPort = (colon < 0 ? first : first[..colon], colon < 0 ? "" : first[(colon + 1)..]);
        HostBox.Text = _shownHostPort.Host;
        PortBox.Text = _shownHostPort.Port;
    }

    /// <summary>The connection string around its host list: scheme and credentials before, database and options after.</summary>
    static (string Before, string Hosts, string After) SplitHosts(string connectionString)
    {
        var scheme = connectionString.IndexOf("://", StringComparison.Ordinal);
        var start = scheme < 0 ? 0 : scheme + 3;
        var end = connectionString.IndexOfAny(['/', '?'], start);
        if (end < 0) end = connectionString.Length;
        var at = connectionString.LastIndexOf('@', end - 1, end - start);
        if (at >= 0) start = at + 1;
        return (connectionString[..start], connectionString[start..end], connectionString[end..]);
    }

    // ------------------------------------------------------------------
    //                              Buttons
    // ------------------------------------------------------------------

    /// <summary>
    /// Reads the form into _connection. A fault shows in a message box, or, with showMessage
    /// false (the test button), in the result line; the answer is false then.
    /// </summary>
    async Task<bool> ReadFormAsync(bool showMessage = true)
    {
        var error = Validate();
        if (error is null)
        {
            var sshHost = (SshHostBox.Text ?? "").Trim();
            var sshPort = int.TryParse(SshPortBox.Text?.Trim(), out var port) ? port : _connection.SshPort;
            // A saved host key belongs to the SSH server it came from.
            if (sshHost != _connection.SshHost || sshPort != _connection.SshPort) _connection.SshHostKey = "";
            _connection.Name = (NameBox.Text ?? "").Trim();
            _connection.ConnectionString = (ConnectionStringBox.Text ?? "").Trim();
            _connection.Color = ColorPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as ConnectionColor?;
            _connection.UsesSsh = SshCheck.IsChecked == true;
            _connection.SshHost = sshHost;
            _connection.SshPort = sshPort;
            _connection.SshUser = (SshUserBox.Text ?? "").Trim();
            _connection.SshPassword = SshPasswordBox.Text ?? "";
            _connection.SshKeyFile = (SshKeyFileBox.Text ?? "").Trim();
            return true;
        }
        if (showMessage) await MessageDialog.ShowErrorAsync(this, error, Title ?? "Connection");
        else ShowResult(error, ok: false);
        return false;
    }

    /// <summary>What keeps the form from making a connection, or null.</summary>
    string? Validate()
    {
        try
        {
            MongoUrl.Create((ConnectionStringBox.Text ?? "").Trim());
        }
        catch (Exception ex)
        {
            return "The connection string is not valid: " + ex.Message;
        }
        if (SshCheck.IsChecked != true) return null;
        if (string.IsNullOrWhiteSpace(SshHostBox.Text)) return "Enter the SSH host.";
        if (!int.TryParse(SshPortBox.Text?.Trim(), out var port) || port is < 1 or > 65535)
            return "The SSH port must be a number from 1 to 65535.";
        if (string.IsNullOrWhiteSpace(SshUserBox.Text)) return "Enter the SSH user.";
        if (SshKeyFileBox.Text?.Trim() is { Length: > 0 } key && !File.Exists(key)) return $"The key file {key} does not exist.";
        return null;
    }

    void ShowResult(string text, bool? ok = null)
    {
        ResultText.Text = text;
        ResultText.Foreground = ok switch { true => Palette.Success, false => Palette.Error, null => Palette.Muted };
    }

    async void OkButton_Click(object? sender, RoutedEventArgs e) => await OkAsync();

    void CancelButton_Click(object? sender, RoutedEventArgs e) => Close(null);

    async Task OkAsync()
    {
        if (!await ReadFormAsync()) return;
        if (!IsExisting) _connection.Id = Guid.NewGuid().ToString("N");
        Close(_connection);
    }

    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(null);
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _ = OkAsync();
        }
    }

    async void KeyFile_Click(object? sender, RoutedEventArgs e)
    {
        if (await UiHelpers.PickFileAsync(this, "SSH private key") is { } path)
            SshKeyFileBox.Text = path;
    }

    private async void TestButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!await ReadFormAsync(showMessage: false)) return;

        // Stays disabled until the finally block, so repeated clicks can't start overlapping
        // tests.
        TestButton.IsEnabled = false;
        ShowResult("Connecting…");
        try
        {
            var conn = _connection.Clone();
            // The test runs on a clone with its own throwaway ID, so the ID in _connection, which
            // a copy shares with its source, never reaches the test client.
            conn.Id = "test-" + Guid.NewGuid().ToString("N");

            // Runs off the UI thread.
            var count = await Task.Run(() => MongoClients.TestAsync(conn));
            ShowResult($"OK: connected, {count} database(s).", ok: true);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, because an exception escaping an async void handler
            // would crash the app.
            ShowResult(MongoClients.DescribeError(ex), ok: false);
        }
        finally
        {
            // This runs in finally, so the button comes back after a failed test too.
            TestButton.IsEnabled = true;
        }
    }
}
