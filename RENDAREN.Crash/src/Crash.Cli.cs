/*
 * Runs crash dump analysis from the command line. Run builds a CliApplication with a license-check
 * delegate and a single analyze command, then passes the arguments to it. Analyze takes exactly
 * one existing dump path and awaits CrashWorker.AnalyzeAsync with the symbols flag and the stop
 * token. It returns the report both as data and as a text renderer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RENDAREN.Cli;
using RENDAREN.Licensing;

namespace RENDAREN.Crash;

/// <summary>
///     The command-line interface.
/// </summary>
internal static class CrashCli
{
    /// <summary>
    ///     Runs the CLI.
    /// </summary>
    /// <param name="args">The arguments.</param>
    /// <returns>The exit code.</returns>
    public static int Run(string[] args)
    {
        var application = new CliApplication
        {
            Tool = "RENDAREN.Crash",
            ModuleId = "rendaren.crash",
            LicenseCheck =
                static () =>
                    LicenseRuntime.CheckCurrentComponent().Allowed
                        ? null
                        : LicenseRuntime.BlockedMessage("RENDAREN.Crash"),
            Commands =
            [
                new CliCommand("analyze", Strings.Cli_Analyze, Analyze) {
                    // Analyze still checks the count itself, so a call with no dump path gets a
                    // specific usage error.
                    Positional = "dump",
                    MaxPositional = 1,
                    Options = [new CliOption("--symbols", Strings.Cli_Symbols, takesValue: false, required: false)],
                    Timeout = TimeSpan.FromMinutes(10)
                }
            ]
        };

        return application.Run(args);
    }

    /// <summary>
    ///     Handles <c>analyze</c>.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="stop">The stop signal.</param>
    /// <returns>The result.</returns>
    private static async Task<CliOutcome> Analyze(CliContext context, CancellationToken stop)
    {
        var positional = context.Arguments.Positional;
        string path;
        // The property pattern also fails on a null list, so null and empty both become the
        // no-dump usage error.
        if (positional is { Count: 1 })
        {
            path = positional[0];
        }
        else
        {
            throw CliException.Usage(Strings.Cli_NoDump);
        }

        if (!File.Exists(path))
        {
            throw CliException.Usage(string.Format(Strings.Cli_DumpMissing, path));
        }

        // The symbols option takes no value, so only its presence is tested.
        var report = await CrashWorker.AnalyzeAsync(path, context.Arguments.Has("--symbols"), stop);
        // An empty report warning maps to null, so the dump source then carries no warning.
        return new CliOutcome
        {
            Data = report,
            Sources =
            [
                new CliSource("dump",
                    warning: report.Warning.Length == 0 ? null : report.Warning)
            ],
            Text = output =>
            {
                output.WriteLine(report.Code + " " + report.Title);
                output.WriteLine(report.CrashTime);
                foreach (var frame in report.Stack)
                {
                    // Each frame prints through the record's generated ToString, indented two
                    // spaces.
                    output.WriteLine($"  {frame}");
                }
            }
        };
    }
}
