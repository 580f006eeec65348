/*
 * Reads a boot store for the command line and turns it into a CLI outcome: the raw data as the
 * snapshot saves it, one source record, one finding per entry finding, and a text listing. The
 * first positional argument picks the store: none means the system store, a snapshot extension
 * means a saved snapshot, and any other path is a BCD file opened through WMI.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RENDAREN.Cli;

namespace RENDAREN.Boot;

internal static partial class BootCli {
	/// <summary>The store with its entries and findings: the system store, a BCD file, or a snapshot (.cpsboot), read the way the editor reads them.</summary>
	private static Task<CliOutcome> Store(CliContext context, CancellationToken stop) {
		var file = context.Arguments.Positional.FirstOrDefault();
		// With no file the system store is read, and on Windows that is refused up front unless
		// the process is elevated.
		if (file is null && OperatingSystem.IsWindows() && !WmiBcdStore.IsElevated)
			throw new UnauthorizedAccessException(Strings.Cli_NeedsAdmin);
		var snapshot = file is not null && file.EndsWith(BcdSnapshot.Extension, StringComparison.OrdinalIgnoreCase)
			? BcdSnapshot.Load(file)
			: new WmiBcdStore(file is null ? "" : Path.GetFullPath(file)).Read();
		// Each finding stays paired with its entry, so both the structured list and the text
		// output can name the entry by its title.
		var findings = snapshot.Entries.SelectMany(entry => BcdFindings.For(snapshot, entry).Select(finding => (entry, finding))).ToList();
		return Task.FromResult(new CliOutcome {
			Data = CliData.FromFile(snapshot.Save),
			Sources = [new CliSource("bcd", CliEvidence.Succeeded, file)],
			Findings = findings.Select(f => new CliFinding(f.finding.Key, f.finding.Text, CliEvidence.Confirmed,
				f.finding.Level.ToString().ToLowerInvariant(), BcdTypes.Title(f.entry), Source: f.finding.Source)).ToList(),
			Text = output => {
				output.WriteLine($"{snapshot.Computer}  {(snapshot.Uefi ? "UEFI" : "BIOS")}  default {BcdIds.Alias(snapshot.DefaultId ?? "", snapshot.CurrentId)}  timeout {snapshot.Timeout?.ToString() ?? "-"}");
				foreach (var entry in snapshot.Entries)
					output.WriteLine($"  {BcdIds.Alias(entry.Id, snapshot.CurrentId),-40} {BcdTypes.KindName(entry.Kind),-24} {BcdTypes.Title(entry)}");
				foreach (var (entry, finding) in findings)
					output.WriteLine($"  [{finding.Level}] {BcdTypes.Title(entry)}: {finding.Text}");
			},
		});
	}
}
