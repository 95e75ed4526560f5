/*
 * Writes timestamped lines to the file named by File, starting a fresh file once the old one grows
 * past about 200 KB. Write failures are ignored.
 */
using System;
using System.IO;

namespace MediaTagger.Updater;

/// <summary>
/// Appends status lines to the log file, if one was given.
/// </summary>
internal static class Log
{
    /// <summary>
    /// Null turns every Write into a no-op; Program sets it from the log flag.
    /// </summary>
    public static string? File { get; set; }

    public static void Write(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        try
        {
            if (File is null)
                return;

            // The full path gives a bare file name its folder, the current one.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(File))!);

            // Keep the log small; start over once it exceeds ~200 KB.
            if (System.IO.File.Exists(File) && new FileInfo(File).Length > 200_000)
                System.IO.File.Delete(File);

            System.IO.File.AppendAllText(File, line + Environment.NewLine);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // Logging is best-effort only.
        }
    }
}
