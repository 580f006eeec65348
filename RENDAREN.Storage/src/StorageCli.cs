using RENDAREN.Cli;

namespace RENDAREN.Storage;

internal static class StorageCli
{
    public static int Run(string[] args) => new CliApplication
    {
        Tool = "RENDAREN.Storage",
        ModuleId = "rendaren.storage",
        Commands =
        [
            new("snapshot", StorageTexts.Cli_Snapshot, Snapshot) { Positional = "file", MaxPositional = 1, Timeout = TimeSpan.FromMinutes(2) },
        ]
    }.Run(args);

    /// <summary>This computer's inventory, or a saved one given as file; the drives with verdict and findings.</summary>
    private static Task<CliOutcome> Snapshot(CliContext context, CancellationToken stop)
    {
        var diagnostics = context.Arguments.Positional is [var file] ? StorageDiagnostics.Load(file) : StorageDiagnostics.Capture();
        var snapshot = diagnostics.Snapshot;
        return Task.FromResult(new CliOutcome
        {
            Data = CliData.FromFile(diagnostics.Save),
            Sources = [new("storage-inventory", CliEvidence.Observed, $"{snapshot.Drives.Count} drives")],
            Text = output =>
            {
                output.WriteLine($"{snapshot.ComputerName} · {snapshot.CapturedAtUtc:u}");
                foreach (var d in snapshot.Drives)
                {
                    var history = HealthHistory.KeyOf(d) is { } key && diagnostics.History.TryGetValue(key, out var samples) ? samples : null;
                    var report = StorageHealth.Evaluate(d, snapshot.Maintenance, history);
                    output.WriteLine($"{d.Number}  {d.Model}  {StorageTexts.Verdict(report.Verdict)}: {report.Reason}");
                    foreach (var f in StorageFindings.For(d, snapshot.Maintenance)) output.WriteLine($"    {f.Level}: {f.Text}");
                }
            },
        });
    }
}
