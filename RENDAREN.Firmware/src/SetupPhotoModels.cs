/*
 * Declares two immutable data records with no logic: per-entry audit results, and a report that
 * holds those results with summary counts.
 */
namespace RENDAREN.Firmware;

/// <summary>
/// Expected and actual question ids are nullable, so either may be absent.
/// </summary>
internal sealed record SetupPhotoResult(
    string Menu,
    string Prompt,
    ushort? ExpectedQuestionId,
    string Status,
    string ActualMenu,
    ushort? ActualQuestionId,
    string DefinitionSource,
    string NavigationPath,
    string Visibility,
    bool CanRead,
    bool CanWrite,
    string[] ActualOptions,
    string[] Issues);

/// <summary>
/// Nothing here ties the counts to Entries, so callers must keep them consistent.
/// </summary>
internal sealed record SetupPhotoAuditReport(
    string Device,
    string BiosVersion,
    int Expected,
    int Found,
    int Missing,
    int Ambiguous,
    int Mismatch,
    int FormSets,
    int Forms,
    int UnresolvedReferences,
    int UnknownVisibilityEntries,
    SetupPhotoResult[] Entries);
