using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

// The data folder is the process's BRIRIFEN_DATA, set by each test: tests run one at a time so
// none reads another's settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BririFen.Tests;

/// <summary>
/// One headless Avalonia session for the whole test run: the program's own App, its styles and
/// resources, with no display. Tests that need controls run their code through Run.
/// </summary>
public static class Ui
{
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestEntry));

    public static Task Run(Action action) => Session.Dispatch(action, CancellationToken.None);

    public static Task<T> Run<T>(Func<Task<T>> action) => Session.Dispatch(action, CancellationToken.None);

    // The session has no overload for a plain Task: as Func<Task<T>> the test's task is awaited to
    // its end, where Dispatch<Task> would end at the test's first await.
    public static Task Run(Func<Task> action) => Session.Dispatch(async () => { await action(); return 0; }, CancellationToken.None);

    /// <summary>Waits, the dispatcher running, until get gives a value (a string: a non-empty one).</summary>
    public static async Task<T> Until<T>(Func<T?> get) where T : class
    {
        for (var i = 0; i < 3000; i++)
        {
            if (get() is { } value && (value is not string s || s.Length > 0)) return value;
            await Task.Delay(10);
        }
        throw new TimeoutException("The expected state did not come.");
    }

    public static async Task Until(Func<bool> condition) => await Until(() => condition() ? "done" : null);

    /// <summary>The button whose text (its content, or a text inside it) is the given one.</summary>
    public static Button Button(ILogical root, string text) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>Clicks once the posted events (TextChanged) of what the test typed have run.</summary>
    public static void Click(Button button)
    {
        Dispatcher.UIThread.RunJobs();
        button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    /// <summary>A data folder of the test's own, so no run reads another's settings.</summary>
    public static string NewDataDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), "bririfen-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("BRIRIFEN_DATA", dir);
        return dir;
    }
}

public sealed class TestEntry
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
