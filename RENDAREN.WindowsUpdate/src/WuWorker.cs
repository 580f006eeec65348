using System;
using System.Collections.Generic;

namespace RENDAREN.WindowsUpdate;

/// <summary>A Windows Update history record.</summary>
public sealed record HistoryEntry(
    DateTime? Date,
    string Title,
    string Operation,
    string Result,
    string HResult,
    string Client,
    string Description,
    string SupportUrl)
{
    /// <summary>The date in local time for display.</summary>
    public string DateText => Date is { } value ? value.ToLocalTime().ToString("g") : "";
}

/// <summary>One installed update and its outcome.</summary>
public sealed record InstallOutcome(
    string Id,
    string Title,
    string Result,
    string HResult,
    bool RebootRequired,
    bool Succeeded);

/// <summary>The outcome of one Install run.</summary>
public sealed record InstallResult(
    IReadOnlyList<InstallOutcome> Updates,
    bool RebootRequired,
    bool Cancelled);

/// <summary>One progress report.</summary>
public sealed record UpdateProgress(
    string Stage,
    int Index,
    int Count,
    string Title,
    int Percent);
