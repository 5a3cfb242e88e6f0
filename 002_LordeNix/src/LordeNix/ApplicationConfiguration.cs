namespace LordeNix;

/// <summary>
/// The .NET Windows Forms SDK generates this class; net48 has no generator,
/// so it is written out here with the same start-up defaults.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
