/*
 * Starts the application after routing the three unhandled-exception channels (UI thread, any
 * thread, unobserved tasks) to AppLog; only UI-thread failures are also shown to the user, in a
 * single warning dialog. Also holds an in-place random list shuffle and a wallpaper setter. The
 * setter writes the desktop style to the user's registry and then applies the image through the
 * Win32 SystemParametersInfo call.
 */
using Newtonsoft.Json;
using MediaTagger.Dom;
using MediaTagger.Services;
using MediaTagger.Utils;
using Newtonsoft.Json.Linq;
using static System.Windows.Forms.ListView;

namespace MediaTagger
{
    public static class ListViewExtension
    {
        private static System.Random rng = new System.Random();
        /// <summary>
        /// Fisher–Yates shuffle in place: n walks down from the last index, and each slot is
        /// swapped with a random slot at or before it. For a list of 3, n becomes 2 and then 1,
        /// with k drawn from 0..2 and then 0..1. Lists of 0 or 1 items are left untouched.
        /// </summary>
        public static void Shuffle<T>(this IList<T> list)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
    }

    internal static class Program
    {
        // True while an error dialog is showing.  An exception that
        // keeps recurring would otherwise stack error dialogs over
        // each other.
        private static bool _errorDialogOpen;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Keep running where WinForms allows it, record every failure
            // through AppLog, and tell the user in one place instead of
            // letting each subsystem improvise.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Because CatchException is set above, UI-thread exceptions arrive here instead of
            // ending the process. The mode is set before any form exists, which WinForms requires.
            Application.ThreadException += (_, e) => OnUiThreadException(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // Fatal - the runtime is shutting down already, there
                // is nothing to save and nobody to ask.
                AppLog.Error("Unhandled exception (process is ending)",
                    e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString()));
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // Failures of fire-and-forget tasks are logged instead of vanishing.
                AppLog.Error("Unobserved task exception", e.Exception);
                // Marking the exception as observed stops the runtime from treating it as
                // unhandled.
                e.SetObserved();
            };

            // Runs before the first form is created, because the text-rendering and DPI settings
            // must be applied before any window exists.
            ApplicationConfiguration.Initialize();

            // The background update checks run for the life of the
            // process.  Started here rather than in FormMain so any
            // windows/dialogs can rely on them already being in flight.
            UpdateCoordinator.Start();

            Application.Run(new FormMain());
        }

        /// <summary>
        /// Logs before checking the guard, so a failure raised while the dialog is already up is
        /// still recorded even though no second dialog appears.
        /// </summary>
        private static void OnUiThreadException(Exception ex)
        {
            AppLog.Error("Unhandled exception on UI thread", ex);
            if (_errorDialogOpen)
            {
                return;
            }
            _errorDialogOpen = true;
            try
            {
                MessageBox.Show(
                    "An unexpected error occurred:\n\n" + ex.Message
                        + "\n\nDetails are written to:\n" + AppLog.LogDirectory,
                    "MediaTagger", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Reset in finally, so that once the dialog is dismissed, or if showing it throws,
                // the next error is reported again.
                _errorDialogOpen = false;
            }
        }
    }

    public sealed class Wallpaper
    {
        Wallpaper() { }

        /// <summary>
        /// SystemParametersInfo action that sets the desktop wallpaper to the path passed in
        /// lpvParam.
        /// </summary>
        const int SPI_SETDESKWALLPAPER = 20;
        /// <summary>
        /// These two flags write the new setting to the user profile and broadcast the change so
        /// running windows pick it up.
        /// </summary>
        const int SPIF_UPDATEINIFILE = 0x01;
        const int SPIF_SENDWININICHANGE = 0x02;

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        public enum Style : int
        {
            Tiled,
            Centered,
            Stretched
        }

        /// <summary>
        /// Writes WallpaperStyle and TileWallpaper to HKCU\Control Panel\Desktop and then passes
        /// the file path to SystemParametersInfo. Stretched writes 2/0, Centered 1/0 and Tiled 1/1,
        /// and the registry values are written before the call that applies the image. Throws
        /// InvalidOperationException when the key cannot be opened for writing.
        /// </summary>
        public static void Set(System.IO.FileInfo fi, Style style)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true)
                ?? throw new InvalidOperationException("The registry key for the desktop settings could not be opened."))
            {
                if (style == Style.Stretched)
                {
                    key.SetValue(@"WallpaperStyle", 2.ToString());
                    key.SetValue(@"TileWallpaper", 0.ToString());
                }

                if (style == Style.Centered)
                {
                    key.SetValue(@"WallpaperStyle", 1.ToString());
                    key.SetValue(@"TileWallpaper", 0.ToString());
                }

                if (style == Style.Tiled)
                {
                    key.SetValue(@"WallpaperStyle", 1.ToString());
                    key.SetValue(@"TileWallpaper", 1.ToString());
                }

                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, fi?.FullName, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
            }
        }
    }
}
