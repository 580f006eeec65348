using System.Runtime.CompilerServices;

namespace RENDAREN.Management;

/// <summary>
/// A single request to the local service.
/// </summary>
public sealed record ManagementRequest(
    int Version,
    string Operation,
    string? Code = null,
    string? File = null,
    string? Password = null);

/// <summary>How the local service answers.</summary>
public sealed record ManagementResponse(
    ManagementStatus Status,
    UnlockOutcome? Unlock = null,
    ImportOutcome? Import = null);
