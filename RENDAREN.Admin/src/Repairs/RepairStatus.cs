namespace RENDAREN.Admin.Repairs;

/// <summary>State of a repair transaction, one of its steps, or a rollback attempt (texts: Repair_State_*).</summary>
public enum RepairStatus
{
    Prepared,
    Succeeded,
    Partial,
    Failed,
    Interrupted,
}
