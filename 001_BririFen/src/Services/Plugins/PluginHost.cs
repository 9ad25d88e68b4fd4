using System.Reflection;
using System.Runtime.Loader;
using BririFen.PluginSdk;

namespace BririFen.Services;

/// <summary>A loaded plugin as the settings window lists it.</summary>
/// <param name="Wants">What the plugin says it needs, from its assembly's "Wants" metadata (comma-separated).</param>
/// <param name="Path">The file it came from.</param>
public sealed record PluginInfo(string Name, string Version, string Author, string[] Wants, string Description, string? Path);

/// <summary>A file in the plugins folder that did not load, and why.</summary>
public sealed record PluginLoadError(string Path, string Message);

/// <summary>
/// Loads the plugins from the plugins folder at start: each assembly file (*.dll, or a plugin file
/// *.bsonjet, which is a plugin assembly under the plugin extension) is loaded, its IPlugin types
/// are created and initialized with the host's services, and their commands are kept for the menu.
/// </summary>
public static class PluginHost
{
    /// <summary>The extension of an installable plugin file.</summary>
    public const string PluginFileExtension = ".bsonjet";

    static readonly List<PluginInfo> _loaded = [];
    static readonly List<PluginLoadError> _loadErrors = [];
    static readonly List<PluginCommand> _commands = [];

    public static string PluginsFolderPath => System.IO.Path.Combine(AppPaths.DataDirectory, "plugins");

    public static IReadOnlyList<PluginInfo> Loaded => _loaded;
    public static IReadOnlyList<PluginLoadError> LoadErrors => _loadErrors;
    /// <summary>The commands of all loaded plugins, in load order.</summary>
    public static IReadOnlyList<PluginCommand> Commands => _commands;

    /// <summary>Loads every plugin file of the plugins folder, forgetting what an earlier load found.</summary>
    public static void Load(IPluginHost host)
    {
        _loaded.Clear();
        _loadErrors.Clear();
        _commands.Clear();
        var folder = PluginsFolderPath;
        Directory.CreateDirectory(folder);
        var files = Directory.EnumerateFiles(folder, "*.dll")
            .Concat(Directory.EnumerateFiles(folder, "*" + PluginFileExtension))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        foreach (var file in files) LoadFile(file, host);
    }

    /// <summary>Loads one plugin file; a failure is recorded as a load error, never thrown.</summary>
    static void LoadFile(string path, IPluginHost host)
    {
        try
        {
            var assembly = new PluginLoadContext(path).LoadFromAssemblyPath(System.IO.Path.GetFullPath(path));
            var marker = assembly.GetCustomAttribute<PluginAttribute>();
            var types = assembly.GetTypes()
                .Where(t => typeof(IPlugin).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false })
                .ToList();
            if (types.Count == 0)
            {
                // A library a plugin depends on sits in the same folder; only a marked assembly
                // without any plugin in it is an error.
                if (marker is not null) _loadErrors.Add(new PluginLoadError(path, "The file holds no plugin (no class implements IPlugin)."));
                return;
            }
            foreach (var type in types) LoadPlugin(type, assembly, marker, path, host);
        }
        catch (Exception ex)
        {
            _loadErrors.Add(new PluginLoadError(path, Describe(ex)));
        }
    }

    static void LoadPlugin(Type type, Assembly assembly, PluginAttribute? marker, string path, IPluginHost host)
    {
        try
        {
            var plugin = (IPlugin)Activator.CreateInstance(type)!;
            plugin.Initialize(host);
            var commands = plugin.GetCommands().ToList();
            var description = plugin.Description.Length > 0 ? plugin.Description : marker?.Description ?? "";
            _loaded.Add(new PluginInfo(plugin.Name, VersionOf(assembly), AuthorOf(assembly), WantsOf(assembly), description, path));
            _commands.AddRange(commands);
        }
        catch (Exception ex)
        {
            _loadErrors.Add(new PluginLoadError(path, $"{type.Name}: {Describe(ex)}"));
        }
    }

    static string VersionOf(Assembly assembly)
    {
        // The informational version may carry "+<commit>"; the version shown is the part before it.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational)) return informational.Split('+')[0];
        return assembly.GetName().Version?.ToString() ?? "";
    }

    static string AuthorOf(Assembly assembly)
    {
        // A build with no company set writes the assembly name there; that names no author.
        var company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? "";
        return company == assembly.GetName().Name ? "" : company;
    }

    static string[] WantsOf(Assembly assembly) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(a => a.Key == "Wants" && a.Value is not null)
            .SelectMany(a => a.Value!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToArray();

    static string Describe(Exception ex) => ex switch
    {
        BadImageFormatException => "The file is not a .NET assembly.",
        ReflectionTypeLoadException r => r.LoaderExceptions.FirstOrDefault(e => e is not null)?.Message ?? r.Message,
        TargetInvocationException { InnerException: { } inner } => inner.Message,
        _ => ex.Message,
    };

    /// <summary>
    /// One plugin file's load context: the assemblies the program has (the SDK, Avalonia, the
    /// driver) come from the program, so the plugin's types are the program's types; any other
    /// dependency is looked up beside the plugin file.
    /// </summary>
    sealed class PluginLoadContext(string path) : AssemblyLoadContext(System.IO.Path.GetFileName(path))
    {
        readonly string _folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!;

        protected override Assembly? Load(AssemblyName name)
        {
            try
            {
                return Default.LoadFromAssemblyName(name);
            }
            catch (FileNotFoundException)
            {
                var beside = System.IO.Path.Combine(_folder, name.Name + ".dll");
                return File.Exists(beside) ? LoadFromAssemblyPath(beside) : null;
            }
        }
    }
}
