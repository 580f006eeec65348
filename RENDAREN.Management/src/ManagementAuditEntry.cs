namespace RENDAREN.Management;

/// <summary>A single audit line.</summary>
public sealed record ManagementAuditEntry(DateTimeOffset TimeUtc, string Event,
    string User, int Session, ManagementRole? Role = null, string? Detail = null);
