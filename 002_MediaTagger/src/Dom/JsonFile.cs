/*
 * Reads and writes JSON documents with Newtonsoft and retries IOExceptions up to five tries, 250
 * ms apart. Load returns null for a missing file, and also for a file that cannot be parsed, which
 * it renames to "<path>.corrupt". Save writes "<path>.tmp" and then moves it over the target,
 * clearing a read-only flag on the target first. After the last failed try, the exception reaches
 * the caller.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace MediaTagger.Dom
{
    /// <summary>
    /// Small helpers for reading and writing json document files atomically (written to a temp file
    /// first that is then moved into place). Working directories are frequently on synchronized
    /// drives (OneDrive, Dropbox, ...) that can hold a file for a moment; reads and writes are retried
    /// and a persistent failure surfaces as exception to the caller.
    /// </summary>
    internal static class JsonFile
    {
        /// <summary>
        /// Counts all attempts, the first one included, so a persistent failure waits at most four
        /// times 250 ms before it is rethrown.
        /// </summary>
        private const int MaxTries = 5;
        private const int RetryDelayMs = 250;

        /// <summary>Load the document, or null when the file is missing.
        /// IOExceptions are propagated; the caller decides how a persistently locked file is treated.</summary>
        public static T Load<T>(string path) where T : class
        {
            if (!File.Exists(path))
                return null;
            // The counter is only raised in the IOException handler, so the loop is left only by a
            // return or a rethrow.
            for (int tries = 0; ; )
            {
                try
                {
                    using (StreamReader sr = new StreamReader(path))
                    using (JsonTextReader reader = new JsonTextReader(sr))
                        return CreateSerializer().Deserialize<T>(reader);
                }
                catch (IOException)
                {
                    // A file deleted after the Exists check throws FileNotFoundException, an
                    // IOException, so it is retried like a lock. An UnauthorizedAccessException is
                    // not caught here and propagates at once.
                    if (++tries >= MaxTries)
                        throw;
                    Thread.Sleep(RetryDelayMs);
                }
                catch (JsonException)
                {
                    // the file exists but cannot be parsed: move it aside so it is not endlessly re-read
                    MoveAsideAsCorrupt(path);
                    // The corrupt file is treated like a missing one, so callers fall back to
                    // their defaults.
                    return null;
                }
            }
        }

        /// <summary>Serialize the document to a temp file and move it over the target, so the target is
        /// only touched once the json is complete.</summary>
        public static void Save(string path, object value)
        {
            // Every save of the same target uses the same temp name, so a leftover temp from a
            // failed try is simply overwritten.
            string tempPath = path + ".tmp";
            for (int tries = 0; ; )
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter(tempPath))
                    using (JsonTextWriter writer = new JsonTextWriter(sw))
                        CreateSerializer().Serialize(writer, value);
                    FileInfo target = new FileInfo(path);
                    // Clearing the read-only flag first keeps the overwriting move from being
                    // refused on such a target.
                    if (target.Exists && target.IsReadOnly)
                        target.IsReadOnly = false;
                    // The overwrite flag replaces an existing target in one step.
                    File.Move(tempPath, path, true);
                    break;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (++tries >= MaxTries)
                        throw;
                    Thread.Sleep(RetryDelayMs);
                }
            }
        }

        private static JsonSerializer CreateSerializer()
        {
            // With Ignore, null properties are left out when writing and skipped when reading, so
            // a property keeps the value set by its constructor or initializer.
            return new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
        }

        private static void MoveAsideAsCorrupt(string path)
        {
            try
            {
                // Overwrites an older ".corrupt" copy of the same file.
                File.Move(path, path + ".corrupt", true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // best effort; if this fails as well the next start will simply find the file again
            }
        }
    }
}
