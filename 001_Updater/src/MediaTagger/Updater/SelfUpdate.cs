/*
 * Carries out one update in a fixed order. It clears old backup folders, waits for or ends the
 * running application and anything else started from the installation, then moves each file to be
 * replaced or removed into a timestamped sibling backup folder before copying the package file in.
 * Two lists, of files moved away and files copied in, let Rollback undo exactly what was done. Any
 * exception leads to Rollback, and Run returns 0 on success, 1 after a rollback and 2 when the
 * rollback itself fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace MediaTagger.Updater;

/// <summary>
/// Copies a prepared, already extracted release into the installation directory.
///
/// Files are never deleted in place: everything that is about to be replaced is
/// first moved to a backup folder right next to the installation, so the old
/// version can be restored should anything fail. A file inventory of
/// <c>files.txt</c> additionally removes files the new version no longer ships;
/// settings and logs are never touched.
/// </summary>
internal sealed class SelfUpdate
{
    private readonly string _target;
    private readonly string _source;
    private readonly string _exeName;
    private readonly string _version;
    private readonly int _processId;
    private readonly string? _resultFile;
    private readonly string _backup;
    /// <summary>
    /// Relative paths copied in by Place. Rollback deletes each one, so files that had no old
    /// counterpart do not survive a rollback.
    /// </summary>
    private readonly List<string> _installed = new();
    /// <summary>
    /// Relative paths moved into the backup; Rollback moves each one back.
    /// </summary>
    private readonly List<string> _backedUp = new();

    /// <summary>
    /// Seconds the launched version must keep running, or within which it must exit with code 0,
    /// for the update to count as successful.
    /// </summary>
    private const int StableSeconds = 8;
    private const string FileList = "files.txt";

    public SelfUpdate(
        string target,
        string source,
        string exeName,
        string version,
        int pid,
        string? resultFile)
    {
        _target = target;
        _source = source;
        _exeName = exeName;
        _version = version;
        _processId = pid;
        _resultFile = resultFile;
        // Program trims trailing separators from the target, so appending here yields a sibling
        // folder rather than one inside the installation.
        _backup = _target + "_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
    }

    public int Run()
    {
        // The updater may live inside the installation it is about to replace, or
        // inside the package folder that is about to be deleted — so it must not
        // keep either of them as its working directory.
        Directory.SetCurrentDirectory(Path.GetTempPath());

        Log.Write($"── Update to {_version} started: {_source} → {_target}");
        try
        {
            // Runs before this update's backup folder exists, so it only deletes folders left by
            // earlier runs. Folders that are still locked are skipped.
            CleanupOldBackups();
            WaitForApplication();
            // Ending everything else started from the installation frees file locks that would
            // otherwise make the moves below fail after all their retries.
            KillProcessesIn(_target);

            var files = PackageFiles();
            // The check runs before any file is moved, so a package without the executable fails
            // with nothing to undo. Because paths are relative, the executable must sit at the
            // package's top level.
            if (!files.Contains(_exeName, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Package does not contain {_exeName}.");

            var stale = StaleFiles(files);
            Log.Write($"Installing {files.Count} files, removing {stale.Count} obsolete ones ...");

            Directory.CreateDirectory(_backup);

            // Files the new version no longer ships go first (moved into the backup,
            // so they can come back), then everything that must be replaced.
            foreach (var relative in stale)
                BackUp(relative);

            // For each file, the old copy is moved away before the new one is copied in. A failure
            // partway through therefore leaves both lists describing exactly what Rollback must
            // reverse.
            foreach (var relative in files)
            {
                BackUp(relative);
                Place(relative);
            }

            // Recorded before the new version is launched; a rollback overwrites it.
            WriteResult(true, "");

            var process = Launch();
            // Launch returns null when the executable is missing, which StaysUp treats as a
            // failure, so this also ends in Rollback.
            if (!StaysUp(process))
                throw new InvalidOperationException(
                    $"The new version did not stay up for {StableSeconds} s (exit code {SafeExitCode(process)}).");

            Log.Write("✔ Update successful.");
            // A backup that cannot be deleted is only logged, and CleanupOldBackups removes it on
            // a later run.
            Retry(() => Directory.Delete(_backup, true), "Delete backup", throwOnFailure: false);
            return 0;
        }
        catch (Exception exception)
        {
            Log.Write("✘ Error: " + exception.Message);
            return Rollback(exception.Message);
        }
    }

    /// <summary>
    /// The package content, except protected top-level entries.
    /// </summary>
    /// <returns>
    /// Relative paths inside the installation.
    /// </returns>
    private List<string> PackageFiles()
    {
        // A package holding settings.json and logs\readme.txt drops both, so the user's settings
        // and logs in the installation are neither backed up nor overwritten.
        var files = new List<string>();
        foreach (var path in Directory.EnumerateFiles(_source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(_source, path);
            if (!IsProtected(relative))
                files.Add(relative);
        }
        return files;
    }

    /// <summary>
    /// Files declared by an older installation's inventory but absent from the new one.
    /// </summary>
    /// <param name="newFiles">
    /// Files shipped by the update.
    /// </param>
    /// <returns>
    /// Relative paths to remove.
    /// </returns>
    private List<string> StaleFiles(List<string> newFiles)
    {
        // The inventory is read from the installation before any package file is copied in.
        var inventory = Path.Combine(_target, FileList);
        if (!File.Exists(inventory))
            return [];

        // Only entries that stay safely inside the installation are honoured.
        var keep = new HashSet<string>(newFiles, StringComparer.OrdinalIgnoreCase);
        // A line " plugins/old.dll " becomes plugins\old.dll and is returned if the package lacks
        // it and it exists in the installation. Lines such as ..\x.dll, C:\x.dll and logs\a.txt
        // are dropped, and comparison with the package ignores case.
        return
        [
            .. File.ReadAllLines(inventory)
                .Select(line => line.Trim().Replace('/', '\\'))
                .Where(line => line.Length > 0
                               && !Path.IsPathRooted(line)
                               && !line.Contains("..")
                               && !IsProtected(line)
                               && !keep.Contains(line)
                               && File.Exists(Path.Combine(_target, line)))
        ];
    }

    private static readonly string[] ProtectedTop = ["settings.json", "logs"];

    private static bool IsProtected(string relative)
    {
        // Only the first path segment counts: logs\app.txt is protected, while
        // plugins\settings.json is not.
        var top = relative.Split('\\', '/')[0];
        return ProtectedTop.Contains(top, StringComparer.OrdinalIgnoreCase);
    }

    private void BackUp(string relative)
    {
        var existing = Path.Combine(_target, relative);
        // A file that does not exist in the installation has nothing to back up, and a path
        // already recorded is not moved a second time.
        if (!File.Exists(existing) || _backedUp.Contains(relative, StringComparer.OrdinalIgnoreCase))
            return;

        var destination = Path.Combine(_backup, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Moving rather than copying frees the path for Place and keeps the original bytes for
        // Rollback. A file that stays locked throws here and sends the update into Rollback.
        Retry(() => File.Move(existing, destination), "Back up " + relative);
        // The path is recorded only after the move succeeds, so Rollback never tries to restore a
        // file that was not moved.
        _backedUp.Add(relative);
    }

    private void Place(string relative)
    {
        var source = Path.Combine(_source, relative);
        var destination = Path.Combine(_target, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Retry(() => File.Copy(source, destination, true), "Install " + relative);
        // The path is recorded only after the copy succeeds; a copy that throws is left out of the
        // list.
        _installed.Add(relative);
    }

    private int Rollback(string reason)
    {
        Log.Write("── Rollback ──");
        try
        {
            // Processes are ended again because the new version launched by Run may hold its files
            // open.
            KillProcessesIn(_target);

            // New files are deleted first so that paths with no old counterpart disappear. Paths
            // that had one are then refilled by the move back, which passes overwrite.
            foreach (var relative in _installed)
            {
                var path = Path.Combine(_target, relative);
                Retry(() => { if (File.Exists(path)) File.Delete(path); },
                      "Remove new " + relative, throwOnFailure: false);
            }
            foreach (var relative in _backedUp)
            {
                var from = Path.Combine(_backup, relative);
                var to = Path.Combine(_target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                // Each failure is logged and skipped, so one locked file does not stop the
                // remaining files from being restored.
                Retry(() => File.Move(from, to, true), "Restore " + relative, throwOnFailure: false);
            }

            // A file that could not be restored keeps the backup, so its old copy is not lost.
            if (_backedUp.Any(relative => File.Exists(Path.Combine(_backup, relative))))
                Log.Write($"Backup remains in {_backup}.");
            else
                Retry(() => Directory.Delete(_backup, true), "Delete backup", throwOnFailure: false);
            Log.Write("Previous version restored.");

            // Overwrites the success record written before the launch, so the result file reports
            // the failure and its reason.
            WriteResult(false, reason);
            // The restored version is started without a stability check, and its outcome does not
            // change the return value of 1.
            Launch();
            return 1;
        }
        catch (Exception exception)
        {
            // Reached only through exceptions outside the non-throwing retries, such as from
            // ending processes, creating folders or launching. The backup folder is kept so the
            // old files can still be recovered.
            Log.Write($"✘ Rollback failed: {exception.Message}. Backup remains in {_backup}.");
            WriteResult(false, reason + " (rollback failed: " + exception.Message + "; backup in " + _backup + ")");
            return 2;
        }
    }

    private void CleanupOldBackups()
    {
        var parent = Path.GetDirectoryName(_target);
        if (parent is null)
            return;

        // For the target C:\Apps\MediaTagger, this matches folders named MediaTagger_backup_* in
        // C:\Apps.
        foreach (var path in Directory.GetDirectories(parent, Path.GetFileName(_target) + "_backup_*"))
        {
            try { Directory.Delete(path, true); }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException) { /* still in use — next time */ }
        }
    }

    private void WaitForApplication()
    {
        // A pid of 0, which Program uses when the flag is missing or not a number, skips the wait.
        if (_processId <= 0)
            return;

        try
        {
            using var process = Process.GetProcessById(_processId);
            Log.Write($"Waiting for MediaTagger (PID {_processId}) to exit ...");
            // Allows up to 30 s for a normal exit, then ends the whole process tree and waits up
            // to another 10 s.
            if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
            {
                Log.Write("  Did not exit in time, ending it.");
                process.Kill(entireProcessTree: true);
                process.WaitForExit(10_000);
            }
        }
        catch (ArgumentException)
        {
            // Already gone.
        }
    }

    /// <summary>
    /// Ends every process whose executable lies below <paramref name="directory"/>,
    /// so that none of them holds files open.
    /// </summary>
    /// <param name="directory">
    /// Installation directory whose processes end.
    /// </param>
    private static void KillProcessesIn(string directory)
    {
        // The updater's own process is skipped, since its executable may itself lie inside the
        // installation.
        var own = Environment.ProcessId;
        // The trailing separator keeps C:\Apps\MediaTagger from matching an executable in
        // C:\Apps\MediaTaggerOld.
        var prefix = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.Id == own)
                    continue;

                try
                {
                    var executable = process.MainModule?.FileName;
                    if (executable is null || !Path.GetFullPath(executable)
                            .StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    Log.Write($"  Ending {process.ProcessName} (PID {process.Id})");
                    process.Kill(entireProcessTree: true);
                    // Waits up to 5 s per process so that it has exited before any files are
                    // moved.
                    process.WaitForExit(5_000);
                }
                catch (Exception exception) when (exception is InvalidOperationException or
                                                  System.ComponentModel.Win32Exception or
                                                  NotSupportedException)
                {
                    // Inaccessible or already exited — leave it alone.
                }
            }
        }
    }

    private Process? Launch()
    {
        var exe = Path.Combine(_target, _exeName);
        if (!File.Exists(exe))
            return null;

        Log.Write("Starting " + _exeName + " ...");
        // The working directory is set to the installation rather than inherited from the updater,
        // whose own working directory is the temp folder.
        return Process.Start(new ProcessStartInfo(exe)
        {
            WorkingDirectory = _target,
            UseShellExecute = false,
        });
    }

    /// <summary>
    /// Whether the launched process came up properly.
    /// </summary>
    /// <param name="process">
    /// Launched process, if there is one.
    /// </param>
    /// <returns>
    /// <see langword="true"/> if the process is still running after
    /// <see cref="StableSeconds"/> or has exited with code 0 before then.
    /// </returns>
    private static bool StaysUp(Process? process)
    {
        if (process is null)
            return false;

        // Still alive after StableSeconds counts as running; an earlier exit
        // counts as running only with exit code 0.
        if (!process.WaitForExit(TimeSpan.FromSeconds(StableSeconds)))
            return true;

        // A process that exits after 3 s with code 0 counts as up; with code 1 it fails and Run
        // rolls back.
        return process.ExitCode == 0;
    }

    private static int SafeExitCode(Process? process)
    {
        // Returns -1 when no process was started or its exit code cannot be read, so the error
        // message can still be built.
        try { return process?.ExitCode ?? -1; }
        catch (InvalidOperationException) { return -1; }
    }

    /// <summary>
    /// Records the outcome of the update as JSON in the result file, if one was given.
    /// </summary>
    /// <param name="success">
    /// <see langword="true"/> once the new version is installed.
    /// </param>
    /// <param name="message">
    /// Failure reason, empty on success.
    /// </param>
    private void WriteResult(bool success, string message)
    {
        if (_resultFile is null)
            return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_resultFile))!);
            // Default serializer options keep the property names Success, Version and Message.
            // Version is "?" when no version flag was given.
            File.WriteAllText(_resultFile, JsonSerializer.Serialize(new
            {
                Success = success,
                Version = _version,
                Message = message,
            }));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Write("  Result file not writable: " + exception.Message);
        }
    }

    /// <summary>
    /// Windows may keep files locked for a moment even after the process has exited.
    /// </summary>
    /// <param name="action">
    /// Operation that may fail transiently.
    /// </param>
    /// <param name="description">
    /// Logged when the attempts run out.
    /// </param>
    /// <param name="throwOnFailure">
    /// Lets the caller decide between an exception and logging and moving on.
    /// </param>
    private static void Retry(Action action, string description, bool throwOnFailure = true)
    {
        const int attempts = 8;
        // With 8 attempts, the waits between them are 500, 1000, … 3500 ms, about 14 s in total
        // before giving up.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt >= attempts)
                {
                    Log.Write("  " + description + " failed: " + exception.Message);
                    // Rethrows the last exception unchanged. Exceptions of other types are not
                    // caught and propagate on the first attempt.
                    if (throwOnFailure)
                        throw;
                    return;
                }
                Thread.Sleep(500 * attempt);
            }
        }
    }
}
