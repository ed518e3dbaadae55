namespace TeltaTra;

/// <summary>
/// What .NET 6 and later generate for a Windows Forms app, written out for .NET Framework.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
