namespace TalneTec.App;

/// <summary>The start-up settings the .NET 6+ SDK would generate: visual styles, GDI+ text off.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any window is created, because SetCompatibleTextRenderingDefault throws
    /// after that.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
