using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;

namespace BririFen;

/// <summary>The status bar's server status of each saved connection.</summary>
public partial class MainWindow
{
    // The probe caches a status for two minutes; the timer drops the cache and asks again.
    readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    // Each check is a round; a probe that finishes after a newer round started is not shown.
    int _statusRound;
    bool _statusScheduled;

    /// <summary>Hooks the refreshes: at start, when connections come or go, and every two minutes.</summary>
    void StartServerStatus()
    {
        _statusTimer.Tick += (_, _) =>
        {
            ServerStatusProbe.Invalidate();
            CheckServerStatus();
        };
        Explorer.CollectionChanged += (_, _) => ScheduleServerStatus();
        Closed += (_, _) => _statusTimer.Stop();
        ScheduleServerStatus();
    }

    // Loading the connections adds them one by one; posting makes that one check, not one per connection.
    void ScheduleServerStatus()
    {
        if (_statusScheduled) return;
        _statusScheduled = true;
        Dispatcher.UIThread.Post(() =>
        {
            _statusScheduled = false;
            CheckServerStatus();
        });
    }

    /// <summary>Shows each connection's status in the status bar, or none when the preference is off.</summary>
    public void CheckServerStatus()
    {
        var round = ++_statusRound;
        // The first child is the selection's text; the connections' statuses follow it.
        while (StatusPanel.Children.Count > 1) StatusPanel.Children.RemoveAt(1);
        if (!_repository.Settings.Preferences.CheckServerStatus)
        {
            _statusTimer.Stop();
            return;
        }
        _statusTimer.Start();
        foreach (var server in Explorer.OfType<ServerNode>())
        {
            var item = new StatusItem(server.Info.DisplayName);
            StatusPanel.Children.Add(item);
            _ = ShowServerStatusAsync(item, server.Info, round);
        }
    }

    async Task ShowServerStatusAsync(StatusItem item, SavedConnection connection, int round)
    {
        item.Show(ServerStatus.Checking);
        // Get never fails: a probe that throws reports "not checked" with the error.
        var status = await ServerStatusProbe.Get(connection);
        if (round == _statusRound) item.Show(status);
    }

    /// <summary>A coloured dot, the connection's name and its status; the tooltip lists the servers.</summary>
    internal sealed class StatusItem : StackPanel
    {
        readonly Ellipse _dot = new() { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center };

        public StatusItem(string name)
        {
            Orientation = Orientation.Horizontal;
            Spacing = 5;
            var label = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center };
            label.Classes.Add("small");
            _status.Classes.AddRange(["muted", "small"]);
            Children.AddRange([_dot, label, _status]);
        }

        public ServerStatus? Status { get; private set; }

        public void Show(ServerStatus status)
        {
            Status = status;
            _dot.Fill = status.Level switch
            {
                ServerStatusLevel.Ok => Palette.Success,
                ServerStatusLevel.Warning => Palette.Warning,
                ServerStatusLevel.Unreachable => Palette.Error,
                _ => Palette.Muted,
            };
            _status.Text = status.Text;
            ToolTip.SetTip(this, status.Servers.Count > 0 ? string.Join("\n", status.Servers) : null);
        }
    }
}
