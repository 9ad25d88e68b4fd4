namespace BririFen.Infrastructure;

/// <summary>
/// The program's licence state as the main window shows it. Nothing here makes or assumes a
/// licence: with no licence installed the state is "Unlicensed".
/// </summary>
public static class AppLicense
{
    public static event Action? Changed;

    public static bool IsLicensed { get; private set; }

    public static string StateText => IsLicensed ? "Licensed" : "Unlicensed";
}
