/*
 * Builds a command-line application with two commands, status and history, each backed by an
 * asynchronous UpdateAgent call. A license check runs as a delegate that yields null when the
 * current component is allowed, or a blocked message otherwise. Each command returns structured
 * Data plus a Text callback that prints the same result as plain lines. Both commands are marked
 * Sta, with timeouts of ten minutes and one minute.
 */
using System;
using System.Threading.Tasks;
using RENDAREN.Cli;
using RENDAREN.Licensing;
using RENDAREN.WindowsUpdate;

namespace RENDAREN.WindowsUpdate;

/// <summary>
/// Dispatches CLI commands for the Windows Update module.
/// </summary>
internal static class UpdateCli
{
    public static int Run(string[] args)
    {
        return new CliApplication
        {
            Tool = "RENDAREN.WindowsUpdate",
            ModuleId = "rendaren.windowsupdate",
            LicenseCheck = static () =>
            {
                var status = LicenseRuntime.CheckCurrentComponent();
                return status.Allowed ? null : LicenseRuntime.BlockedMessage("RENDAREN.WindowsUpdate");
            },
            Commands =
            [
                new CliCommand("status", Strings.Cli_Status, Status)
                {
                    // The --online switch is read twice in Status, once to choose the search mode
                    // and once to label the evidence Live or Local.
                    Options = [new CliOption("--online", Strings.Cli_Online)],
                    Timeout = TimeSpan.FromMinutes(10),
                    Sta = true
                },
                new CliCommand("history", Strings.Cli_History, History)
                {
                    Timeout = TimeSpan.FromMinutes(1),
                    Sta = true
                }
            ]
        }.Run(args);
    }

    /// <summary>
    /// When LastSearch is null, the source timestamp is null; otherwise it uses the round-trip "o"
    /// format.
    /// </summary>
    private static async Task<CliOutcome> Status(CliContext context, System.Threading.CancellationToken stop)
    {
        var result = await UpdateAgent.SearchAsync(context.Arguments.Has("--online"), stop);
        return new CliOutcome
        {
            Data = new
            {
                result.Updates,
                result.Online,
                result.Source,
                result.RebootRequired,
                result.LastSearch
            },
            Sources =
            [
                new CliSource(
                    "windows-update",
                    context.Arguments.Has("--online") ? CliEvidence.Live : CliEvidence.Local,
                    result.LastSearch?.ToString("o"))
            ],
            Text = output =>
            {
                // Prints the source and update count, for example a count of 3 with a pending
                // reboot adds " · reboot required" after 3.
                output.WriteLine($"{result.Source}: {result.Updates.Count}{(result.RebootRequired ? " · reboot required" : "")}");
                foreach (var item in result.Updates)
                {
                    output.WriteLine("  " + item.KB + " " + item.Title);
                }
            }
        };
    }

    private static async Task<CliOutcome> History(CliContext context, System.Threading.CancellationToken stop)
    {
        var entries = await UpdateAgent.GetHistoryAsync(stop);
        return new CliOutcome
        {
            Data = entries,
            Sources = [new CliSource("windows-update", CliEvidence.Live)],
            Text = output =>
            {
                foreach (var entry in entries)
                {
                    // Pads DateText to 18 and Result to 12 characters, left-aligned, so the
                    // columns line up unless a value is longer.
                    output.WriteLine($"{entry.DateText,-18} {entry.Result,-12} {entry.Title}");
                }
            }
        };
    }
}
