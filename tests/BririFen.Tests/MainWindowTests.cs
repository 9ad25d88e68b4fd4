/*
 * Starts MainWindow on a settings file written beforehand. It checks that the saved connection
 * becomes the only explorer node, what the license text shows with no license, and the tab calls:
 * opening, selecting by predicate and closing, with closed tabs disposed. FakeTab is a minimal
 * ITabContent that records its own disposal.
 */
using Avalonia.Controls;
using BririFen.Models;
using BririFen.Services;
using BririFen.ViewModels;

namespace BririFen.Tests;

public class MainWindowTests
{
    [Fact]
    public Task Starts_with_the_saved_connections_and_manages_tabs() => Ui.Run(() =>
    {
        var dir = Ui.NewDataDirectory();
        var repository = new ConnectionRepository(Path.Combine(dir, "settings.json"));
        repository.Connections.Add(new SavedConnection { Name = "local", ConnectionString = "mongodb://127.0.0.1:1" });
        repository.Save();

        // A fresh repository on the same path reads what the first one saved.
        var window = new MainWindow(new ConnectionRepository(Path.Combine(dir, "settings.json")));
        window.Show();
        Assert.Equal(["local"], window.Explorer.Select(n => n.Name));
        Assert.Equal("Unlicensed", window.LicenseText.Text);

        var server = (ServerNode)window.Explorer[0];
        var first = new FakeTab("a", server);
        var second = new FakeTab("b", server);
        window.OpenTab(first);
        window.OpenTab(second);
        // The tab opened last becomes the active tab.
        Assert.Same(second, window.ActiveTab);
        Assert.Same(first, window.SelectTab(t => t.Header == "a"));
        Assert.Same(first, window.ActiveTab);

        window.CloseTabs(t => t.Header == "a");
        // Closing a tab that is IDisposable disposes it, and the remaining tab becomes active.
        Assert.True(first.Disposed);
        Assert.Same(second, window.ActiveTab);
        window.Close();
    });

    sealed class FakeTab(string header, ServerNode server) : UserControl, ITabContent, IDisposable
    {
        public bool Disposed { get; private set; }
        public string Header => header;
        public Material.Icons.MaterialIconKind Icon => Material.Icons.MaterialIconKind.Table;
        public Avalonia.Media.IBrush? IconBrush => Palette.Collection;
        public string TabToolTip => header;
        public ServerNode? Server => server;
        public string? DatabaseName => "db";
        public string? CollectionName => header;
        public void Dispose() => Disposed = true;
    }
}
