/*
 * Defines the command-line entry with a license gate and a single "startup" command. That command
 * reads the startup inventory and reports both the entries and how complete the read was.
 */
namespace RENDAREN.Windows;

using RENDAREN.Cli;
using RENDAREN.Licensing;
using RENDAREN.Windows.Startup;

internal static class WindowsCli
{
    public static int Run(string[] args) => new CliApplication
    {
        Tool = "RENDAREN.Windows",
        ModuleId = "rendaren.windows",
        LicenseCheck = static () => !LicenseRuntime.CheckCurrentComponent().Allowed
            ? LicenseRuntime.BlockedMessage("RENDAREN.Windows") : null,
        Commands = [new CliCommand("startup", Strings.Cli_Startup, Startup)
        {
            Options = [new CliOption("--no-signatures", Strings.Cli_NoSignatures)],
            Timeout = TimeSpan.FromMinutes(3),
        }],
    }.Run(args);

    private static Task<CliOutcome> Startup(CliContext context, CancellationToken stop)
    {
        var sources = new List<string>();
        // Warnings are collected into the list. Any warning downgrades the source evidence from
        // Confirmed to Partial and is joined into its detail text.
        var entries = StartupInventory.Read(withSignatures: !context.Arguments.Has("--no-signatures"), warnings: sources);
        foreach (var source in sources) context.Warn(source);
        return Task.FromResult(new CliOutcome
        {
            Data = entries,
            Sources = [new CliSource("startup",
                sources.Count == 0 ? CliEvidence.Confirmed : CliEvidence.Partial,
                sources.Count == 0 ? null : string.Join("; ", sources))],
            Text = output =>
            {
                // State is left-aligned in a 10-character column, followed by display name and
                // command.
                foreach (var entry in entries) output.WriteLine($"{entry.State,-10} {entry.DisplayName}  {entry.Command}");
            },
        });
    }
}
