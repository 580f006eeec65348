namespace RENDAREN.Admin.Repairs;

/// <summary>
/// One repair pass: the finding it addresses, the reason, its steps and
/// their overall status.
/// </summary>
public sealed class RepairTransaction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>The finding evidence this pass repairs.</summary>
    public string Evidence { get; set; }
    public string Finding { get; set; } = "";
    public string Reason { get; set; } = "";
    public List<RepairStep> Steps { get; set; } = [];

    public RepairStatus Status { get; set; }
    public bool Purged { get; set; }
}
