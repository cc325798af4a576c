namespace RatchetClankInstaller;

/// <summary>
/// The SDK generates this class only for .NET 6 and later; on net48 it does by hand what the
/// generated one does on this framework.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
