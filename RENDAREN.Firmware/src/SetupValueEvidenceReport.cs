/*
 * Immutable record that pairs a device and BIOS version with integer tallies and an array of
 * evidence rows.
 */
namespace RENDAREN.Firmware;

internal sealed record SetupValueEvidenceReport(
    string Device,
    string BiosVersion,
    int Expected,
    int LiveValues,
    int SnapshotValues,
    int OfflineVariableObservations,
    int Unavailable,
    SetupValueEvidenceRow[] Entries)
{
    /// <summary>
    /// These four tallies are init-only, so they can be set only in an object initializer,
    /// otherwise they stay zero.
    /// </summary>
    public int HistoricalMatches { get; init; }
    public int HistoricalDifferences { get; init; }
    public int ContextUncertain { get; init; }
    public int NotCompared { get; init; }
}
