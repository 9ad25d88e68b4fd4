using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Material.Icons.Avalonia;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;

namespace BririFen.Views;

public partial class ConnectionEditWindow : Window
{
    public ConnectionEditWindow()
    {
        InitializeComponent();

        HostBox.TextChanged += (_, _) => HostOrPort_TextChanged();
        PortBox.TextChanged += (_, _) => HostOrPort_TextChanged();

        // A copy's name is selected so typing replaces it.
        Opened += (_, _) =>
        {
            (isNew ? HostBox : NameBox).Focus();
            if (isCopy)
            {
                NameBox.SelectAll();
            }
        };
    }

    private async void TestButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!await ReadFormAsync(requireName: false))
        {
            return;
        }

        // Stays disabled until the finally block, so repeated clicks can't start overlapping
        // tests.
        TestButton.IsEnabled = false;
        ShowResult("Connecting…", success: null);
        try
        {
            // Test a copy under a unique Id so it never shares the saved connection's Id or alters
            // it.
            var connection = _connection.Clone();
            connection.Id = "test-" + Guid.NewGuid().ToString("N");
            // Runs off the UI thread.
            var databases = await Task.Run(() => MongoClients.TestAsync(connection));
            ShowResult($"OK: connected, {databases} database(s).", success: true);
        }
        catch (Exception ex)
        {
            ShowResult(MongoClients.DescribeError(ex), success: false);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }
}
