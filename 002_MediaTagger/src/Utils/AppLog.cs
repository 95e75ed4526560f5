/*
 * Writes dated lines to a daily file in the logs folder beside the program, the folder the Updater
 * keeps across updates. A failing write is dropped, so logging never stops the program.
 */
namespace MediaTagger;

internal static class AppLog
{
    private static readonly object Sync = new();

    public static string LogDirectory { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    public static void Error(string message, Exception exception) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {level} {message}";
        if (exception != null)
            line += Environment.NewLine + exception;
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(Path.Combine(LogDirectory, $"MediaTagger_{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Logging is best-effort only.
        }
    }
}
