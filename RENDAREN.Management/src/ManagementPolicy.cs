namespace RENDAREN.Management;

/// <summary>
/// Policy blob issued for a customer.
/// </summary>
public sealed record ManagementPolicy
{
    /// <summary>Wire schema.</summary>
    public int Schema { get; init; } = 1;
    public string CustomerId { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public ManagementContact Contact { get; init; } = new(null, null, null);
    /// <summary>Issuer-assigned generation of this policy.</summary>
    public long Generation { get; init; }
    public DateTimeOffset IssuedAtUtc { get; init; }
    /// <summary>Minutes an unlock stays valid.</summary>
    public int UnlockMinutes { get; init; } = 30;
    public string[] LockedModules { get; init; } = [];
    public string[] LockedTools { get; init; } = [];
    public string[] FreeWrites { get; init; } = [];
    public SealedSecrets Secrets { get; init; }
    public bool Release { get; init; }
}
