using RENDAREN.Cli;

namespace RENDAREN.MMC;

/// <summary>Headless command surface for <c>--help</c>, <c>--version</c> and future automation.
/// The interactive console remains <c>--snapin &lt;path&gt;</c>.</summary>
internal static class MmcCli
{
    public static int Run( string[] args ) => new CliApplication
    {
        Tool = "RENDAREN.MMC",
        ModuleId = "rendaren.mmc",
        Commands = Array.Empty<CliCommand>(),
    }.Run( args );
}
