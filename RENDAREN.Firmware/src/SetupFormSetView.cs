/*
 * Bundles a setup form set with the value source read alongside it, plus an optional snapshot
 * value source and a definition source.
 */
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Menu;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware;
internal sealed record SetupFormSetView(
    FirmwareSetupFormSet FormSet,
    IFirmwareSetupQuestionValueSourceWithOrigin Values)
{
    public IFirmwareSetupQuestionValueSourceWithOrigin? Snapshot { get; init; }

    public HiiDefinitionSource DefinitionSource { get; init; }
}
