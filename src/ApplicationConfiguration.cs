namespace BusySimulatorLauncher;

/// <summary>
/// The net48 form of the startup settings that newer Windows Forms projects generate.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
