/*
 * Immutable positional record holding hashes, sizes, candidate counts and completeness flags for a
 * selected setup FFS.
 */
namespace RENDAREN.Firmware.Cli;

/// <summary>
/// Record equality compares all thirteen fields; only the first two may be null.
/// </summary>
public sealed record OfflineSetupProvenance(
    string? ManufacturerUpdateSha256,
    string? SelectedImageCandidate,
    string SelectedImageSha256,
    string SetupFfsGuid,
    string SetupFfsSha256,
    long SetupFfsBytes,
    byte SetupFfsType,
    int DiscoveredSetupFfsCandidates,
    int ExaminedSetupFfsCandidatesBeforeSelection,
    int ExportedHiiPackageLists,
    int ExportedFormPackages,
    bool CompleteFirmwareHiiInventory,
    bool InstalledFirmwareIdentityVerified
);
