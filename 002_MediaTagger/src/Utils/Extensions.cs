/*
 * Small extensions: readable file sizes, and LibVLC player calls that are queued off the VLC
 * callback threads (LibVLC must not be called back from its own events) and run in order per
 * player.
 */
using System.Runtime.CompilerServices;
using LibVLCSharp.Shared;

namespace MediaTagger.Utils;

internal static class Extensions
{
    private static readonly string[] SizeUnits = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>1536 gives "1.5 KB"; sizes below 1024 stay in bytes.</summary>
    public static string ToFileSize(this long bytes)
    {
        double size = bytes;
        var unit = 0;
        while (Math.Abs(size) >= 1024 && unit < SizeUnits.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return unit == 0 ? $"{bytes} B" : $"{size:0.#} {SizeUnits[unit]}";
    }

    private static readonly ConditionalWeakTable<MediaPlayer, Task> Queues = new();

    /// <summary>Runs the action on a worker thread after every action queued before it for the same player.</summary>
    public static void RunQueued(this MediaPlayer player, Action<MediaPlayer> action)
    {
        lock (Queues)
        {
            var previous = Queues.TryGetValue(player, out var last) ? last : Task.CompletedTask;
            Queues.Remove(player);
            Queues.Add(player, previous.ContinueWith(_ =>
            {
                try { action(player); }
                catch (Exception ex) { AppLog.Error("Queued player command failed", ex); }
            }, TaskScheduler.Default));
        }
    }

    public static bool HasMedia(this MediaPlayer player) => player.Media != null;

    public static void ClearMedia(this MediaPlayer player)
    {
        var media = player.Media;
        player.Media = null;
        media?.Dispose();
    }

    public static bool IsMediaOpenedFor(this MediaPlayer player, Uri uri) => player.Media?.Mrl == uri.AbsoluteUri;

    /// <summary>Replaces the player's media with the file at the URI; options are space separated, like ":input-repeat=0".</summary>
    public static void SetMedia(this MediaPlayer player, LibVLC libVlc, Uri uri, string options)
    {
        var old = player.Media;
        player.Media = new Media(libVlc, uri, options.Split([' '], StringSplitOptions.RemoveEmptyEntries));
        old?.Dispose();
    }
}
