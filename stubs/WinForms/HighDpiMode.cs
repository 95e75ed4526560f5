/*
 * Stand-in for Application.SetHighDpiMode and HighDpiMode of modern .NET's Windows Forms, which net48
 * lacks: there DPI awareness comes from the app manifest or app.config, so the call changes nothing
 * and answers false, as the real one does when the mode can't be set.
 */
namespace System.Windows.Forms;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class ApplicationHighDpiExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
