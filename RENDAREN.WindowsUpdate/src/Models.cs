/*
 * Immutable records carry update search data: each UpdateItem holds one update's metadata, and
 * SearchResult groups the found items with the search outcome, reboot flag, timestamps and
 * Microsoft Update state.
 */
using System;
using System.Collections.Generic;

namespace RENDAREN.WindowsUpdate;

public sealed record UpdateItem(
    string Id,
    int Revision,
    string Title,
    string KB,
    string Classification,
    string Product,
    string Type,
    long MaxDownloadSize,
    bool Optional,
    bool Downloaded,
    bool Mandatory,
    bool EulaAccepted,
    int RebootBehavior,
    bool NeedsUserInput,
    string? Severity,
    DateTime? Released,
    string? Description,
    string? SupportUrl)
{
    /// <summary>
    /// Only 1 yields Strings.Yes and only 2 yields Strings.Restart_Possible; any other value, such
    /// as 0 or 5, falls through to Strings.No.
    /// </summary>
    public string RebootText => RebootBehavior switch
    {
        1 => Strings.Yes,
        2 => Strings.Restart_Possible,
        _ => Strings.No
    };
}

public sealed record SearchResult(
    IReadOnlyList<UpdateItem> Updates,
    string Result,
    bool Online,
    string? Source,
    bool RebootRequired,
    DateTime? LastSearch,
    DateTime? LastInstall,
    MicrosoftUpdateState MicrosoftUpdate);

public sealed record MicrosoftUpdateState(bool Enabled, string? ManagedBy);
