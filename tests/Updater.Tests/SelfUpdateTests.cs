using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Updater.Tests;

/// <summary>
/// Runs the built updater as a process on folders made for each test, the way MediaTagger starts it.
/// </summary>
public class SelfUpdateTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("updater-test").FullName;
    private string Target => Path.Combine(_root, "app");
    private string Package => Path.Combine(_root, "package");
    private string ResultFile => Path.Combine(_root, "result.json");

    public void Dispose() => Directory.Delete(_root, true);

    private static void Write(string path, string text, bool executable = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (executable)
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }

    /// <summary>The installed copy: old exe, user settings and logs, and an inventory naming old.dll.</summary>
    private void MakeInstall()
    {
        Write(Path.Combine(Target, "app.sh"), "#!/bin/sh\necho old > started.txt\n", true);
        Write(Path.Combine(Target, "settings.json"), "user settings");
        Write(Path.Combine(Target, "logs", "app.log"), "user log");
        Write(Path.Combine(Target, "old.dll"), "old");
        Write(Path.Combine(Target, "files.txt"), "app.sh\nold.dll\n");
    }

    /// <summary>Runs it with the temp folder, its working folder, set to the test's root, where bare file names land.</summary>
    private int RunUpdater(string? result = null, string? log = null)
    {
        var updater = Path.Combine(AppContext.BaseDirectory, "Updater.dll");
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { updater, "--target", Target, "--source", Package, "--exe", "app.sh",
                             "--version", "2.0.0", "--result", result ?? ResultFile,
                             "--log", log ?? Path.Combine(_root, "update.log") },
            Environment = { ["TMPDIR"] = _root + "/" },
        };
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    private JsonElement Result() => JsonDocument.Parse(File.ReadAllText(ResultFile)).RootElement;

    [Fact]
    public void InstallsPackageKeepsSettingsAndLogsRemovesStaleFilesAndStartsExe()
    {
        MakeInstall();
        Write(Path.Combine(Package, "app.sh"), "#!/bin/sh\necho new > started.txt\n", true);
        Write(Path.Combine(Package, "settings.json"), "package settings");
        Write(Path.Combine(Package, "logs", "app.log"), "package log");
        Write(Path.Combine(Package, "files.txt"), "app.sh\n");

        Assert.Equal(0, RunUpdater());

        Assert.Equal("user settings", File.ReadAllText(Path.Combine(Target, "settings.json")));
        Assert.Equal("user log", File.ReadAllText(Path.Combine(Target, "logs", "app.log")));
        Assert.False(File.Exists(Path.Combine(Target, "old.dll")));
        Assert.Equal("new\n", File.ReadAllText(Path.Combine(Target, "started.txt")));
        Assert.True(Result().GetProperty("Success").GetBoolean());
        Assert.Equal("2.0.0", Result().GetProperty("Version").GetString());
        Assert.Empty(Directory.GetDirectories(_root, "app_backup_*"));
    }

    [Fact]
    public void BareLogAndResultFileNamesDoNotStopTheUpdate()
    {
        MakeInstall();
        Write(Path.Combine(Package, "app.sh"), "#!/bin/sh\n", true);

        Assert.Equal(0, RunUpdater("result.json", "update.log"));

        Assert.True(Result().GetProperty("Success").GetBoolean());
        Assert.Contains("Update successful", File.ReadAllText(Path.Combine(_root, "update.log")));
    }

    [Fact]
    public void RollsBackWhenNewExeFailsAndCleansOldBackups()
    {
        MakeInstall();
        Directory.CreateDirectory(Path.Combine(_root, "app_backup_20200101_000000"));
        Write(Path.Combine(Package, "app.sh"), "#!/bin/sh\nexit 3\n", true);
        Write(Path.Combine(Package, "files.txt"), "app.sh\n");

        Assert.Equal(1, RunUpdater());

        Assert.Contains("echo old", File.ReadAllText(Path.Combine(Target, "app.sh")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(Target, "old.dll")));
        Assert.Equal("app.sh\nold.dll\n", File.ReadAllText(Path.Combine(Target, "files.txt")));
        Assert.False(Result().GetProperty("Success").GetBoolean());
        Assert.Contains("exit code 3", Result().GetProperty("Message").GetString());
        Assert.Empty(Directory.GetDirectories(_root, "app_backup_*"));
    }

    [Fact]
    public void KeepsTheBackupWhenAnOldFileCannotBeRestored()
    {
        MakeInstall();
        // The new version leaves a folder where the removed old.dll has to come back.
        Write(Path.Combine(Package, "app.sh"), "#!/bin/sh\nmkdir -p old.dll/x\nexit 3\n", true);
        Write(Path.Combine(Package, "files.txt"), "app.sh\n");

        Assert.Equal(1, RunUpdater());

        var backup = Assert.Single(Directory.GetDirectories(_root, "app_backup_*"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "old.dll")));
        Assert.False(Result().GetProperty("Success").GetBoolean());
    }
}
