namespace SpaceMMO.Launcher;

/// <summary>The start-up settings that .NET 6 and later generate for a Windows Forms app, written
/// out for net48.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
