/*
 * Defines the command-line entry for the tool. A license check yields a blocked message when the
 * current component is not allowed. A "categories" command lists the collector's category ids and
 * names. A "snapshot" command collects either the chosen categories or a full report and returns
 * it as saved data, per-source evidence and text. Run hands the arguments to the configured
 * application and returns its result as the exit code.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RENDAREN.Cli;
using RENDAREN.Licensing;
using System.Linq;

namespace RENDAREN.MSInfo;

internal static class MsInfoCli
{
    public static int Run(string[] args)
    {
        var app = new CliApplication
        {
            Tool = "RENDAREN.MSInfo",
            ModuleId = "rendaren.msinfo",
            LicenseCheck = () =>
            {
                // Returns null when the license allows the component, otherwise the blocked
                // message string.
                var decision = LicenseRuntime.CheckCurrentComponent();
                return decision.Allowed ? null : LicenseRuntime.BlockedMessage("RENDAREN.MSInfo");
            },
            Commands =
            [
                new CliCommand("snapshot", Strings.Cli_Snapshot, Snapshot)
                {
                    // The five-minute timeout is set only on snapshot, the command that performs
                    // collection.
                    Options =
                    [
                        new CliOption("--category", Strings.Cli_Category, true, true),
                        new CliOption("--with-sources", Strings.Cli_WithSources, false, false)
                    ],
                    Timeout = TimeSpan.FromMinutes(5)
                },
                new CliCommand("categories", Strings.Cli_Categories, Categories)
            ]
        };
        return app.Run(args);
    }

    private static Task<CliOutcome> Categories(CliContext context, CancellationToken stop)
        => Task.FromResult(new CliOutcome
        {
            Data = SystemInformationCollector.Categories
                .Select(c => new { c.Id, c.Name })
                .ToArray(),
            Text = output =>
            {
                // The id is left-aligned in 24 columns so the names line up in a second column.
                foreach (var category in SystemInformationCollector.Categories)
                    output.WriteLine($"{category.Id,-24} {category.Name}");
            }
        });

    private static async Task<CliOutcome> Snapshot(CliContext context, CancellationToken stop)
    {
        var selected = context.Arguments.Values("--category");
        // Every id is checked before any collection starts, so one bad id rejects the whole
        // command as a usage error naming the first unknown id in argument order.
        var unknown = selected.FirstOrDefault(id =>
            SystemInformationCollector.Categories.All(c => c.Id != id));
        if (unknown != null)
            throw CliException.Usage(string.Format(Strings.Cli_UnknownCategory, unknown));
        InformationReport report;
        if (selected.Count > 0)
        {
            // The start time is taken before the first collection and CompletedAt after the last,
            // so the report spans the whole sequential run.
            var started = DateTimeOffset.UtcNow;
            var results = new System.Collections.Generic.List<InformationResult>();
            // Distinct drops repeated ids, so passing the same category twice collects it once.
            // Categories are collected one after another in the given order, all sharing the
            // cancellation token.
            foreach (var id in selected.Distinct())
                results.Add(await SystemInformationCollector.CollectAsync(id, stop).ConfigureAwait(false));
            report = new InformationReport(Environment.MachineName, started, results)
            {
                CompletedAt = DateTimeOffset.UtcNow
            };
        }
        else
        {
            // With no categories the full report is collected, and --with-sources adds the default
            // snapshot providers. The flag has no effect when categories are selected.
            report = await InformationReport.CollectAsync(null, stop,
                context.Arguments.Has("--with-sources")
                    ? ReportSnapshots.Defaults(false)
                    : Array.Empty<ReportSnapshotProvider>()).ConfigureAwait(false);
        }
        // Each category becomes a source marked Collected when it has no errors, otherwise
        // Incomplete with its errors joined by "; ". Snapshot sources follow, marked by their
        // Captured flag and carrying their own error.
        return new CliOutcome
        {
            Data = CliData.FromFile(report.Save),
            Sources = report.Categories.Select(c => new CliSource(c.Category,
                    c.Errors.Count == 0 ? CliEvidence.Collected : CliEvidence.Incomplete,
                    c.Errors.Count == 0 ? null : string.Join("; ", c.Errors)))
                .Concat(report.Snapshots.Select(s => new CliSource(s.Id,
                    s.Captured ? CliEvidence.Collected : CliEvidence.Incomplete, s.Error)))
                .ToArray(),
            Text = output => output.Write(report.ToText())
        };
    }
}
