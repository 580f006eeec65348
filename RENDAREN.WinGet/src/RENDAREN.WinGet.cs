namespace RENDAREN.WinGet;

/// <summary>Outcome of a WinGet operation.</summary>
public sealed record OperationResult(
    string Id,
    string Name,
    bool Succeeded,
    string Status,
    string ErrorCode,
    bool RebootRequired);
