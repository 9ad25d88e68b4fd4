using Avalonia;
using Avalonia.Headless;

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
