/*
 * Reads the updater's flags, hands them to SelfUpdate, and returns the result of its Run as the
 * process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MediaTagger.Updater;

internal class Program
{
    private static int Main(string[] args)
    {
        // Named key/value pairs passed as flags.
        var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read as flag/value pairs, as in --target C:\Apps\X. An unpaired last
        // argument is ignored, and a repeated flag keeps its last value.
        for (var argumentIndex = 0; argumentIndex + 1 < args.Length; argumentIndex += 2)
            arguments[args[argumentIndex].TrimStart('-')] = args[argumentIndex + 1];

        if (!arguments.TryGetValue("target", out var target) ||
            !arguments.TryGetValue("source", out var source))
            return 1;

        Log.File = arguments.GetValueOrDefault("log");

        var update = new SelfUpdate(
            target.TrimEnd('\\', '/'),
            source.TrimEnd('\\', '/'),
            arguments.GetValueOrDefault("exe") ?? "MediaTagger.exe",
            arguments.GetValueOrDefault("version") ?? "?",
            int.TryParse(arguments.GetValueOrDefault("pid"), out var processId) ? processId : 0,
            arguments.GetValueOrDefault("result"));
        return update.Run();
    }
}
