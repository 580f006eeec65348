/*
 * Exposes a command line with a single "snapshot" command. It runs Program.Capture, hands the
 * saved diagnostics file back as data, and grades the bluetooth source as failed, missing or
 * succeeded. It also prints the adapter name followed by its devices. A license check yields null
 * when the component is allowed and a blocked message otherwise.
 */
namespace RENDAREN.Bluetooth;

using System;
using RENDAREN.Cli;
using RENDAREN.Licensing;

/// <summary>Scriptable face of the application.</summary>
internal static class BluetoothCli
{
	public static int Run(string[] args) => new CliApplication
	{
		Tool = "RENDAREN.Bluetooth",
		ModuleId = "rendaren.bluetooth",
		LicenseCheck = () => LicenseRuntime.CheckCurrentComponent().Allowed
			? null
			: LicenseRuntime.BlockedMessage("RENDAREN.Bluetooth"),
		Commands =
		[
			new CliCommand("snapshot", Strings.Cli_Snapshot, Snapshot)
			{
				Options = [new CliOption("--scan", Strings.Cli_Scan, Repeats: true, Required: false)],
				Timeout = TimeSpan.FromMinutes(3),
			},
		],
	}.Run(args);

	/// <summary>
	/// Capture runs synchronously, so the outcome is wrapped in an already completed task, and the
	/// stop token is not consulted.
	/// </summary>
	private static System.Threading.Tasks.Task<CliOutcome> Snapshot(CliContext context, System.Threading.CancellationToken stop)
	{
		BluetoothDiagnostics diagnostics = Program.Capture(
			context.Arguments.Number("--scan", 0, 0, 120), context.Warn);
		// An error takes precedence over a missing adapter: Error set gives Failed, no Adapter
		// gives Missing, and otherwise the result is Succeeded.
		return System.Threading.Tasks.Task.FromResult(new CliOutcome
		{
			Data = CliData.FromFile(diagnostics.Save),
			Sources = [new CliSource("bluetooth", diagnostics.Error != null ? CliEvidence.Failed
				: diagnostics.Adapter == null ? CliEvidence.Missing : CliEvidence.Succeeded, diagnostics.Error)],
			Text = output =>
			{
				output.WriteLine(diagnostics.Adapter?.Name ?? Strings.Cli_NoAdapter);
				foreach (var device in diagnostics.Devices) output.WriteLine("  " + device.Name);
				// Found may be null and is then treated as empty. Its entries are prefixed with
				// "?" to set them apart from Devices.
				foreach (var device in diagnostics.Found ?? []) output.WriteLine("  ? " + device.Name);
			},
		});
	}
}
