/*
 * Tests server status reporting against a local address where the tests expect no server and
 * against StandIn's server. The main window's status panel shows one StatusItem per saved
 * connection and clears it when the preference is switched off. ServerStatusProbe.Get sums a
 * server up as a level and a text, and ReplicaSetInspector gives null for a standalone. A probe is
 * shared per connection until Invalidate is called or the connection string changes.
 */
using Avalonia.Controls;
using BririFen.Models;
using BririFen.Services;

namespace BririFen.Tests;

public class ServerStatusTests
{
    /// <summary>
    /// The tests rely on nothing listening at this address, so every probe of it ends as
    /// Unreachable; the same host and port must then appear in the tooltip.
    /// </summary>
    const string Nowhere = "mongodb://127.0.0.1:27159";

    [Fact]
    public Task Status_bar_shows_each_connection_and_hides_them_when_the_preference_is_off() => Ui.Run(async () =>
    {
        var dir = Ui.NewDataDirectory();
        var repository = new ConnectionRepository(Path.Combine(dir, "settings.json"));
        repository.Connections.Add(new SavedConnection { Name = "dead", ConnectionString = Nowhere });
        var window = new MainWindow(repository);
        window.Show();
        // Returns null while the panel has no StatusItem yet; SingleOrDefault would throw if the
        // one saved connection produced two items.
        MainWindow.StatusItem Item() => window.StatusPanel.Children.OfType<MainWindow.StatusItem>().SingleOrDefault()!;
        // The first check is posted, then the probe answers within the heartbeat's few seconds.
        for (var i = 0; i < 300 && Item()?.Status?.Level is null or ServerStatusLevel.Checking; i++) await Task.Delay(100);

        // The loop gives up after 300 waits of 100 ms, about 30 seconds, so a status stuck at
        // Checking fails here instead of hanging the test.
        Assert.Equal(ServerStatusLevel.Unreachable, Item().Status!.Level);
        Assert.Contains("127.0.0.1:27159", (string)ToolTip.GetTip(Item())!);

        repository.Settings.Preferences.CheckServerStatus = false;
        // The preference is changed on the repository directly, so CheckServerStatus is called to
        // make the window act on it before the panel is inspected.
        window.CheckServerStatus();
        Assert.Empty(window.StatusPanel.Children.OfType<MainWindow.StatusItem>());
        window.Close();
    });

    [Theory]
    [InlineData(true, ServerStatusLevel.Ok, "standalone · 7.0.0")]
    [InlineData(false, ServerStatusLevel.Unreachable, "unreachable")]
    public async Task Summarizes_a_standalone_with_its_version_and_nothing_listening_as_unreachable(
        bool standIn, ServerStatusLevel level, string text)
    {
        var status = await ServerStatusProbe.Get(new SavedConnection { ConnectionString = standIn ? StandIn.ConnectionString : Nowhere });
        // Comparing a tuple checks level and text in one assertion, so a failure reports both
        // values together.
        Assert.Equal((level, text), (status.Level, status.Text));
    }

    [Fact]
    public async Task A_standalone_has_no_replica_set_members()
        => Assert.Null(await ReplicaSetInspector.ReadAsync(StandIn.Client, CancellationToken.None));

    [Fact]
    public async Task Same_fingerprint_reuses_the_probe_and_a_changed_one_probes_again()
    {
        var connection = new SavedConnection { ConnectionString = Nowhere };
        var first = ServerStatusProbe.Get(connection);
        // Two calls for an unchanged connection return the very same Task, so a probe still
        // running is shared instead of started twice.
        Assert.Same(first, ServerStatusProbe.Get(connection));
        await first;
        // Invalidate keeps nothing that has finished.
        ServerStatusProbe.Invalidate();
        var second = ServerStatusProbe.Get(connection);
        Assert.NotSame(first, second);

        // Only a query option is added, with host and port unchanged, yet the changed string must
        // count as a new fingerprint and start a new probe.
        connection.ConnectionString = Nowhere + "/?appName=x";
        Assert.NotSame(second, ServerStatusProbe.Get(connection));
    }
}
