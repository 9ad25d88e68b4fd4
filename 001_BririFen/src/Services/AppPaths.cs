namespace BririFen.Services;

/// <summary>Where the program keeps its files.</summary>
public static class AppPaths
{
    /// <summary>
    /// The data folder: BRIRIFEN_DATA when set (runs and tests keep their own), else the user's
    /// application data folder. Created on first use.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            var dir = Environment.GetEnvironmentVariable("BRIRIFEN_DATA") is { Length: > 0 } env
                ? env
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BririFen");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
