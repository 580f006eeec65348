namespace RENDAREN.Management;

/// <summary>
/// What the client shows. Never the payload itself: this carries names and flags only.
/// </summary>
public sealed record ManagementStatus
{
    public static ManagementStatus NotManaged { get; } = new();

    /// <summary>
    /// Managed, but the management service is unavailable.
    /// </summary>
    public static ManagementStatus NoService { get; } = new() { Managed = true, Unavailable = true };

    public bool Managed { get; init; }
    public bool Unavailable { get; init; }
    public string IssuerName { get; init; } = "";
    public ManagementIssuerKind IssuerKind { get; init; }
    public string CustomerName { get; init; } = "";
    public ManagementContact Contact { get; init; } = new(null, null, null);
    public string[] LockedModules { get; init; } = [];
    public string[] LockedTools { get; init; } = [];
    public string[] FreeWrites { get; init; } = [];

    public DateTimeOffset? UnlockedUntilUtc { get; init; }
    public ManagementRole? UnlockedBy { get; init; }

    /// <summary>
    /// Strict expiry: an unlock whose end time is not after <paramref name="now"/>
    /// counts as locked.
    /// </summary>
    public bool IsUnlocked(DateTimeOffset now) => UnlockedUntilUtc is { } until && until > now;
    public DateTimeOffset? RetryAfterUtc { get; init; }
}
