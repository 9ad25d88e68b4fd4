using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BririFen.PluginSdk;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using Material.Icons;
using MongoDB.Bson;

// The test assembly is itself a plugin: the test copies its own file into the plugins folder.
[assembly: Plugin("sample", "Sample plugin")]
[assembly: AssemblyMetadata("Wants", "collections, tabs")]

namespace BririFen.Tests;

/// <summary>A plugin whose command shows the selected collection's size in a tab of its own.</summary>
public sealed class SamplePlugin : IPlugin
{
    IPluginHost _host = null!;
    public string Id => "sample";
    public string Name => "Sample plugin";
    public string Description => "Shows a collection's size.";
    public MaterialIconKind Icon => MaterialIconKind.Puzzle;
    public void Initialize(IPluginHost host) => _host = host;

    public IEnumerable<PluginCommand> GetCommands() =>
    [
        new("Collection size", MaterialIconKind.Ruler, async () =>
        {
            var at = _host.Selection ?? throw new InvalidOperationException("Select a collection.");
            var size = (await _host.CollectionSizesAsync(at.Connection.Id, at.Database, [at.Collection]))[0];
            _host.OpenTab(new TextBlock { Text = $"{at.Connection.Name} {size.Name}: {size.Count}" }, "Size", MaterialIconKind.Ruler);
        }, "The selected collection's size"),
    ];
}

/// <summary>A plugin that fails to start: it is listed as a load error, its neighbours still load.</summary>
public sealed class FailingPlugin : IPlugin
{
    public string Id => "failing";
    public string Name => "Failing";
    public string Description => "";
    public MaterialIconKind Icon => MaterialIconKind.Alert;
    public void Initialize(IPluginHost host) => throw new InvalidOperationException("no start today");
    public IEnumerable<PluginCommand> GetCommands() => [];
}

public class PluginTests
{
    [Fact]
    public Task Loads_plugins_from_the_folder_runs_their_commands_and_lists_the_failures() => Ui.Run(async () =>
    {
        var db = StandIn.NewDatabaseName();
        await StandIn.Client.GetDatabase(db).GetCollection<BsonDocument>("items").InsertManyAsync([new BsonDocument("a", 1), new BsonDocument("a", 2)]);
        // From here to the window, no await: another test's data folder can't come between.
        var dir = Ui.NewDataDirectory();
        var plugins = Directory.CreateDirectory(PluginHost.PluginsFolderPath).FullName;
        File.Copy(typeof(PluginTests).Assembly.Location, Path.Combine(plugins, "sample" + PluginHost.PluginFileExtension));
        File.WriteAllText(Path.Combine(plugins, "broken.dll"), "not an assembly");
        var repository = new ConnectionRepository(Path.Combine(dir, "settings.json"));
        repository.Connections.Add(StandIn.Connection("local"));

        var window = new MainWindow(repository);
        window.Show();
        var info = Assert.Single(PluginHost.Loaded);
        Assert.Equal(("Sample plugin", "Shows a collection's size.", "collections|tabs"), (info.Name, info.Description, string.Join("|", info.Wants)));
        Assert.EndsWith("sample.bsonjet", info.Path);
        Assert.Equal(["broken.dll", "sample.bsonjet"], PluginHost.LoadErrors.Select(e => Path.GetFileName(e.Path)).Order());
        Assert.Equal("The file is not a .NET assembly.", PluginHost.LoadErrors.Single(e => e.Path.EndsWith(".dll")).Message);
        Assert.Equal("FailingPlugin: no start today", PluginHost.LoadErrors.Single(e => e.Path.EndsWith(".bsonjet")).Message);

        var menu = window.ClassicMenu.Items.OfType<MenuItem>().Single(m => (string?)m.Header == "Plugins");
        var item = menu.Items.OfType<MenuItem>().Single();
        Assert.Equal(("Collection size", "The selected collection's size"), (item.Header, ToolTip.GetTip(item)));

        var server = (ServerNode)window.Explorer[0];
        window.ExplorerList.SelectedItem = new CollectionNode(new DatabaseNode(server, db), "items", false);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var tab = await Until(() => window.ActiveTab as PluginTab);
        Assert.Equal(("Size", "local items: 2"), (tab.Header, ((TextBlock)tab.Content!).Text));
        window.Close();
    });

    internal static async Task<T> Until<T>(Func<T?> get) where T : class
    {
        for (var i = 0; i < 3000; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (get() is { } value) return value;
            await Task.Delay(10);
        }
        throw new TimeoutException("The expected state did not come.");
    }
}
