/*
 * Runs the RENDAREN.Boot command line with a single store command that takes at most one file and
 * has a one-minute timeout.
 */
using RENDAREN.Cli;

namespace RENDAREN.Boot;

internal static partial class BootCli {
	public static int Run(string[] args) {
		return new CliApplication {
			Tool = "RENDAREN.Boot",
			ModuleId = "rendaren.boot",
			Commands = [
				new CliCommand("store", Strings.Cli_Store, Store) {
					Positional = "file", MaxPositional = 1,
					Timeout = TimeSpan.FromMinutes(1)
				}
			]
		}.Run(args);
	}
}
