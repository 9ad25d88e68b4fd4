using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using BririFen.Models;
using BririFen.Services;

namespace BririFen.Views;

/// <summary>
/// Add / Edit connection dialog.
/// </summary>
public partial class ConnectionEditWindow : Window
{
    public ConnectionEditWindow()
    {
        InitializeComponent();
        // This is hooked in the base constructor, so both constructors get it.
        KeyDown += OnWindowKeyDown;
    }

    public ConnectionEditWindow(SavedConnection? existing, bool isCopy = false) : this()
    {
        if (existing != null)
            _connection = isCopy ? existing.Clone() : existing.Clone();  // never mutate the caller's row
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

        FillForm();

        // Only a copied connection should keep its source's ID, so a test connect can't tear
        // down the running source client's pool. A brand-new dialog gets a throwaway ID.
        if (string.IsNullOrWhiteSpace(_connection.Id) || (isNew && !isCopy))
            _connection.Id = "test-" + Guid.NewGuid().ToString("N");

        // These handlers are wired after FillForm, so filling the form doesn't fire
        // HostOrPort_TextChanged.
        HostBox.TextChanged += (_, _) => HostOrPort_TextChanged();
        PortBox.TextChanged += (_, _) => HostOrPort_TextChanged();

        // Default focus: host for a new connection, name otherwise; a copy also selects its name.
        Opened += (_, _) =>
        {
            (isNew ? HostBox : NameBox).Focus();
            if (isCopy)
                NameBox.SelectAll();
        };
    }

    // ------------------------------------------------------------------
    //                              Buttons
    // ------------------------------------------------------------------

    private async void TestButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!await ReadFormAsync(showMessage: false)) return;

        TestButton.IsEnabled = false;
        ShowResult("Connecting…");
        try
        {
            var conn = _connection.Clone();
            // The test runs on a clone with its own throwaway ID, so the ID in _connection, which
            // a copy shares with its source, never reaches the test client.
            conn.Id = "test-" + Guid.NewGuid().ToString("N");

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
