/*
 * Applies process-wide WinForms defaults: visual styles, GDI+ text rendering off, system-aware DPI
 * scaling.
 */
namespace MediaTagger;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
