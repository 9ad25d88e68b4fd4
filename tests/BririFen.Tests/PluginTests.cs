using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BririFen.PluginSdk;
using BririFen.Sample;
using BririFen.Services;
using BririFen.ViewModels;
using BririFen.Views;
using Material.Icons;
using Material.Icons.Avalonia;
using MongoDB.Bson;

namespace BririFen.Tests;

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
        var size = (await StandIn.Client.GetDatabase(db).RunCommandAsync<BsonDocument>(new BsonDocument("collStats", "items")))["size"].ToInt64();
        // From here to the window, no await: another test's data folder can't come between.
        var dir = Ui.NewDataDirectory();
        var plugins = Directory.CreateDirectory(PluginHost.PluginsFolderPath).FullName;
        // The example plugin's build, and this assembly under the plugin extension: its FailingPlugin
        // is a load error, as is a file that is no assembly at all.
        File.Copy(typeof(SamplePlugin).Assembly.Location, Path.Combine(plugins, "SamplePlugin.dll"));
        File.Copy(typeof(PluginTests).Assembly.Location, Path.Combine(plugins, "failing" + PluginHost.PluginFileExtension));
        File.WriteAllText(Path.Combine(plugins, "broken.dll"), "not an assembly");
        var repository = new ConnectionRepository(Path.Combine(dir, "settings.json"));
        repository.Connections.Add(StandIn.Connection("local"));

        var window = new MainWindow(repository);
        window.Show();
        var info = Assert.Single(PluginHost.Loaded);
        Assert.Equal(("Sample plugin", "Shows a collection's size.", "collections|tabs"), (info.Name, info.Description, string.Join("|", info.Wants)));
        Assert.EndsWith("SamplePlugin.dll", info.Path);
        Assert.Equal(["broken.dll", "failing.bsonjet"], PluginHost.LoadErrors.Select(e => Path.GetFileName(e.Path)).Order());
        Assert.Equal("The file is not a .NET assembly.", PluginHost.LoadErrors.Single(e => e.Path.EndsWith("broken.dll")).Message);
        Assert.Equal("FailingPlugin: no start today", PluginHost.LoadErrors.Single(e => e.Path.EndsWith(".bsonjet")).Message);

        var menu = window.ClassicMenu.Items.OfType<MenuItem>().Single(m => (string?)m.Header == "Plugins");
        var item = menu.Items.OfType<MenuItem>().Single();
        Assert.Equal(("Collection size", "The selected collection's size"), (item.Header, ToolTip.GetTip(item)));

        // Anything but a collection is no selection for the command.
        var server = (ServerNode)window.Explorer[0];
        window.ExplorerList.SelectedItem = new DatabaseNode(server, db);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var error = await Ui.Until(() => window.OwnedWindows.OfType<MessageDialog>().FirstOrDefault());
        Assert.Equal("Select a collection.", error.GetLogicalDescendants().OfType<SelectableTextBlock>().Single().Text);
        error.Close();

        window.ExplorerList.SelectedItem = new CollectionNode(new DatabaseNode(server, db), "items", false);
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        var tab = await Ui.Until(() => window.ActiveTab as PluginTab);
        Assert.Equal(("Size", $"local items: {size}"), (tab.Header, ((TextBlock)tab.Content!).Text));
        // The plugin's icon has no brush: it takes the tab text's colour.
        var header = (Panel)window.Tabs.Items.OfType<TabItem>().Single(t => t.Content == tab).Header!;
        Assert.Equal(header.Children.OfType<TextBlock>().Single().Foreground, header.Children.OfType<MaterialIcon>().Single().Foreground);
        window.Close();
    });
}
