/*
 * Builds the scriptable command line for the diagnostics and returns the exit code from
 * CliApplication.Run. The licence check yields null when the current component is allowed, and a
 * blocked message otherwise. "checks" lists the catalog entries and warns about catalog problems.
 * "run" takes one positional check id, validates it against the catalog, runs it through
 * DiagnosticRunner and maps each result to a CliFinding. Both commands return a CliOutcome that
 * carries the structured Data and a Text writer for plain output.
 */
using RENDAREN.Cli;
using RENDAREN.Licensing;

namespace RENDAREN.Admin;

/// <summary>Scriptable face of the diagnostics: list the checks, run one.</summary>
internal static class AdminCli
{
    public static int Run(string[] args) => new CliApplication
    {
        Tool = "RENDAREN.Admin",
        ModuleId = "rendaren.admin",
        LicenseCheck = () => LicenseRuntime.CheckCurrentComponent().Allowed
            ? null
            : LicenseRuntime.BlockedMessage("RENDAREN.Admin"),
        Commands =
        [
            new CliCommand("checks", Strings.Cli_Checks, Checks),
            new CliCommand("run", Strings.Cli_Run, RunCheck) { Positional = "check", MaxPositional = 1, Timeout = TimeSpan.FromMinutes(3) },
        ],
    }.Run(args);

    private static Task<CliOutcome> Checks(CliContext context, CancellationToken stop)
    {
        // Catalog problems become warnings and do not stop the listing.
        foreach (var problem in ScriptCatalog.Problems) context.Warn(problem);
        // A built-in check shows "built-in" as its origin; any other check shows its recorded
        // Origin.
        var checks = ScriptCatalog.All.Select(r => new { r.Id, r.Name, r.Description, r.Category, Origin = r.BuiltIn ? "built-in" : r.Origin }).ToArray();
        return Task.FromResult(new CliOutcome
        {
            Data = checks,
            Text = output => { foreach (var check in checks) output.WriteLine($"{check.Id,-20} {check.Name}"); },
        });
    }

    private static async Task<CliOutcome> RunCheck(CliContext context, CancellationToken stop)
    {
        // Only the first positional is read, and MaxPositional allows one; a missing or unknown id
        // throws a usage error that lists every known id.
        var id = context.Arguments.Positional.FirstOrDefault();
        if (id is null || !ScriptCatalog.All.Any(r => r.Id == id))
            throw CliException.Usage(Strings.Cli_NoCheck + " " + string.Join(", ", ScriptCatalog.All.Select(r => r.Id)));
        var findings = await DiagnosticRunner.RunAsync(id, stop);
        // The code falls back to the check name and the source to RecipeId, then to the id.
        // NotChecked gives Unavailable evidence and every other state gives Confirmed. Critical
        // and Error map to "error", Warning to "warning", the rest to "info".
        return new CliOutcome
        {
            Data = findings,
            Sources = [new CliSource("powershell:" + id, CliEvidence.Live)],
            Findings = [.. findings.Select(f => new CliFinding(f.Code ?? f.Check, f.Check,
                FindingStates.Key(f.State) is FindingStates.NotChecked ? CliEvidence.Unavailable : CliEvidence.Confirmed,
                FindingStates.Key(f.State) switch { FindingStates.Critical or FindingStates.Error => "error", FindingStates.Warning => "warning", _ => "info" },
                f.Summary, string.IsNullOrEmpty(f.NextStep) ? [] : [f.NextStep], f.OccurredAt, f.Source ?? f.RecipeId ?? id))],
            Text = output =>
            {
                // Plain output is ordered by FindingStates.Rank, the same order the exported
                // report uses first.
                foreach (var finding in findings.OrderBy(f => FindingStates.Rank(f.State)))
                    output.WriteLine($"{finding.StateText,-16} {finding.Check}: {finding.Summary}");
            },
        };
    }
}
