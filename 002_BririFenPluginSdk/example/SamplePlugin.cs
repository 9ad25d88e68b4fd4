using System.Reflection;
using Avalonia.Controls;
using BririFen.PluginSdk;
using Material.Icons;

// The marker says the assembly is meant as a plugin; Settings lists "Wants" as what it uses.
[assembly: Plugin("sample", "Sample plugin")]
[assembly: AssemblyMetadata("Wants", "collections, tabs")]

namespace BririFen.Sample;

/// <summary>A plugin whose command shows the selected collection's size in a tab of its own.</summary>
public sealed class SamplePlugin : IPlugin
{
    IPluginHost _host = null!;
    public string Id => "sample";
    public string Name => "Sample plugin";
    public string Description => "Shows a collection's size.";
    public MaterialIconKind Icon => MaterialIconKind.Puzzle;
    public void Initialize(IPluginHost host) => _host = host;

    // A command without a group goes into the program's Plugins menu.
    public IEnumerable<PluginCommand> GetCommands() =>
    [
        new("Collection size", MaterialIconKind.Ruler, async () =>
        {
            var at = _host.Selection is { Kind: PluginNodeKind.Collection } selected ? selected : throw new InvalidOperationException("Select a collection.");
            var size = (await _host.CollectionSizesAsync(at.Connection.Id, at.Database, [at.Collection]))[0];
            _host.OpenTab(new TextBlock { Text = $"{at.Connection.Name} {size.Name}: {size.Size}" }, "Size", MaterialIconKind.Ruler);
        }, "The selected collection's size"),
    ];
}
