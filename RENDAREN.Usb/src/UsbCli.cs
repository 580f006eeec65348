/*
 * Command-line entry for the USB module. Run registers a single topology command behind a license
 * check. Topology captures the current USB tree, offers it as a saved diagnostics file, and prints
 * it as an indented tree.
 */
using RENDAREN.Cli;
using RENDAREN.Licensing;

namespace RENDAREN.Usb;

internal static class UsbCli
{
    /// <summary>
    /// The license check returns the blocked message when the component is not allowed and null
    /// otherwise; topology gets a one-minute timeout.
    /// </summary>
    public static int Run(string[] args) => new CliApplication
    {
        Tool = "RENDAREN.Usb",
        ModuleId = "rendaren.usb",
        LicenseCheck = () => !LicenseRuntime.CheckCurrentComponent().Allowed
            ? LicenseRuntime.BlockedMessage("RENDAREN.Usb")
            : null,
        Commands =
        [
            new("topology", Strings.Cli_Topology, Topology) { Timeout = TimeSpan.FromMinutes(1) },
        ]
    }.Run(args);

    private static Task<CliOutcome> Topology(CliContext context, CancellationToken stop)
    {
        var diagnostics = UsbDiagnostics.Capture(UsbTopology.ReadSnapshot());
        return Task.FromResult(new CliOutcome
        {
            Data = CliData.FromFile(diagnostics.Save),
            Sources = [new("usb-topology", CliEvidence.Observed, $"{diagnostics.Controllers.Count} controllers")],
            Text = output =>
            {
                output.WriteLine($"{diagnostics.Computer} · {diagnostics.Manufacturer} {diagnostics.Model}");
                foreach (var node in diagnostics.Controllers)
                {
                    Write(output, node, 0);
                }
            },
        });
    }

    private static void Write(TextWriter output, UsbNode node, int depth)
    {
        // Indents two spaces per level and falls back to the node kind when the name is blank.
        output.WriteLine(new string(' ', depth * 2) + (string.IsNullOrWhiteSpace(node.Name) ? node.Kind.ToString() : node.Name));
        foreach (var child in node.Children)
        {
            Write(output, child, depth + 1);
        }
    }
}
