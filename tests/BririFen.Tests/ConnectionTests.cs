using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using static BririFen.Tests.Ui;

namespace BririFen.Tests;

public class ConnectionTests
{
    [Fact]
    public Task New_edit_duplicate_and_delete_a_connection_from_the_main_window() => Ui.Run(async () =>
    {
        var path = Path.Combine(Ui.NewDataDirectory(), "settings.json");
        var window = new MainWindow(new ConnectionRepository(path));
        window.Show();

        var dialog = await OpenDialogAsync(window, "New");
        dialog.NameBox.Text = "local";
        dialog.PortBox.Text = "27999";
        // TextChanged is posted: let it rewrite the connection string before OK reads the form.
        Dispatcher.UIThread.RunJobs();
        ((RadioButton)dialog.ColorPanel.Children[2]).IsChecked = true;
        // An SSH port where nothing listens: the explorer's load fails at once.
        dialog.SshCheck.IsChecked = true;
        dialog.SshHostBox.Text = "127.0.0.1";
        dialog.SshPortBox.Text = "1";
        dialog.SshUserBox.Text = "me";
        dialog.SshPasswordBox.Text = "pw";
        Click(dialog.OkButton);
        var node = await Until(() => window.Explorer.OfType<ServerNode>().SingleOrDefault());
        Assert.Equal(("local", "mongodb://127.0.0.1:27999", ConnectionColor.Orange), (node.Name, node.Info.ConnectionString, node.Info.Color));
        Assert.DoesNotContain("test-", node.Info.Id);
        await node.RefreshAsync();
        Assert.NotNull(node.Error);

        // Edited to reach the stand-in: the node loads from it and the status bar checks it again.
        window.ExplorerList.SelectedItem = node;
        dialog = await OpenDialogAsync(window, "Edit");
        dialog.NameBox.Text = "renamed";
        dialog.SshCheck.IsChecked = false;
        dialog.PortBox.Text = StandIn.Port.ToString();
        Dispatcher.UIThread.RunJobs();
        Click(dialog.OkButton);
        await Until(() => node.Name == "renamed" && node.Children.Count > 0 && node.Error is null);
        var status = await Until(() => window.StatusPanel.Children.OfType<MainWindow.StatusItem>().SingleOrDefault(i => i.Status?.Level == ServerStatusLevel.Ok));
        Assert.Equal("renamed", status.Children.OfType<TextBlock>().First().Text);

        var source = node.Info;
        dialog = await OpenDialogAsync(window, "Duplicate");
        dialog.NameBox.Text = "copy";
        Click(dialog.OkButton);
        var copy = await Until(() => window.Explorer.OfType<ServerNode>().FirstOrDefault(n => n.Name == "copy"));
        Assert.Same(source, node.Info);
        Assert.Equal("renamed", source.Name);
        Assert.NotEqual(source.Id, copy.Info.Id);
        Assert.Equal(source.ConnectionString, copy.Info.ConnectionString);

        Click(Button(window.RibbonPanel, "Delete"));
        var confirm = await Until(() => window.OwnedWindows.OfType<MessageDialog>().FirstOrDefault());
        Click(Button(confirm, "Delete"));
        await Until(() => window.Explorer.Count == 1 ? window : null);

        var reloaded = new ConnectionRepository(path).Connections;
        Assert.Equal([("renamed", source.Id, ConnectionColor.Orange)], reloaded.Select(c => (c.Name, c.Id, c.Color)));
        window.Close();
    });

    [Theory]
    [InlineData("mongodb://u:p%40w@db1:1,db2:2/app?tls=false", "db1", "1", "mongodb://u:p%40w@other:9,db2:2/app?tls=false")]
    [InlineData("mongodb://[::1]:27017/?directConnection=true", "[::1]", "27017", "mongodb://other:9/?directConnection=true")]
    [InlineData("mongodb://db1", "db1", "", "mongodb://other:9")]
    public Task Host_and_port_follow_the_connection_string_and_rewrite_its_first_host(string connectionString, string host, string port, string rewritten) => Ui.Run(() =>
    {
        var dialog = new ConnectionEditWindow(null);
        dialog.ConnectionStringBox.Text = connectionString;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((host, port), (dialog.HostBox.Text, dialog.PortBox.Text));
        dialog.HostBox.Text = "other";
        dialog.PortBox.Text = "9";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(rewritten, dialog.ConnectionStringBox.Text);
    });

    [Fact]
    public Task Ok_refuses_a_bad_form_and_test_shows_the_tunnel_failure() => Ui.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var shown = ConnectionEditWindow.ShowAsync(owner, null);
        var dialog = await Until(() => owner.OwnedWindows.OfType<ConnectionEditWindow>().FirstOrDefault());

        dialog.ConnectionStringBox.Text = "mongodb://";
        Click(dialog.OkButton);
        var error = await Until(() => dialog.OwnedWindows.OfType<MessageDialog>().FirstOrDefault());
        error.Close();
        Assert.False(shown.IsCompleted);

        // An SSH port where nothing listens: the tunnel fails at once, and the result line says why.
        dialog.ConnectionStringBox.Text = "mongodb://127.0.0.1:27017";
        dialog.SshCheck.IsChecked = true;
        dialog.SshHostBox.Text = "127.0.0.1";
        dialog.SshPortBox.Text = "1";
        dialog.SshUserBox.Text = "me";
        dialog.SshPasswordBox.Text = "pw";
        Click(dialog.TestButton);
        var result = await Until(() => dialog.ResultText.Text is { } t && t.StartsWith("SSH tunnel:") ? t : null);
        Assert.Contains("me@127.0.0.1:1", result);
        Assert.Same(Palette.Error, dialog.ResultText.Foreground);
        dialog.Close();
        Assert.Null(await shown);
        owner.Close();
    });

    [Theory]
    [InlineData("", "SHA256:a", SshTunnels.HostKeyVerdict.Unknown)]
    [InlineData("SHA256:a", "SHA256:a", SshTunnels.HostKeyVerdict.Known)]
    [InlineData("SHA256:a", "SHA256:b", SshTunnels.HostKeyVerdict.Changed)]
    internal void A_host_key_is_known_unknown_or_changed(string saved, string received, SshTunnels.HostKeyVerdict verdict) =>
        Assert.Equal(verdict, SshTunnels.CheckHostKey(saved, received));

    [Fact]
    public Task An_unknown_host_key_the_user_trusts_is_saved_for_that_ssh_host() => Ui.Run(async () =>
    {
        var path = Path.Combine(Ui.NewDataDirectory(), "settings.json");
        var repository = new ConnectionRepository(path);
        repository.Connections.Add(new SavedConnection { Name = "a", UsesSsh = true, SshHost = "gate", SshPort = 2222 });
        repository.Connections.Add(new SavedConnection { Name = "b", UsesSsh = true, SshHost = "gate", SshPort = 22 });
        var window = new MainWindow(repository);
        window.Show();

        SshTunnels.UnknownHostKey!("gate", 2222, "SHA256:k");
        var ask = await Until(() => window.OwnedWindows.OfType<MessageDialog>().FirstOrDefault());
        Click(Button(ask, "Trust"));
        await Until(() => new ConnectionRepository(path).Connections is { Count: 2 } saved ? saved : null);

        Assert.Equal(["SHA256:k", ""], new ConnectionRepository(path).Connections.Select(c => c.SshHostKey));
        window.Close();
    });

    static async Task<ConnectionEditWindow> OpenDialogAsync(MainWindow window, string command)
    {
        Click(Button(window.RibbonPanel, command));
        var dialog = await Until(() => window.OwnedWindows.OfType<ConnectionEditWindow>().FirstOrDefault());
        // The filled form's TextChanged events are posted; they run before the test types, as
        // they do before a user can.
        Dispatcher.UIThread.RunJobs();
        return dialog;
    }
}
