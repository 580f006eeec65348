using System.Collections.Generic;

namespace RENDAREN.Admin.Repairs;

/// <summary>
/// One step of a repair transaction: the operation's kind, target and request,
/// its captured state before and after the repair, and its rollback attempts.
/// </summary>
public sealed class RepairStep
{
    public string Kind { get; set; } = "";
    public string Target { get; set; } = "";

    /// <summary>Generic, typed operation payload; kind-specific semantics stay in its IRepairOperation.</summary>
    public string Request { get; set; } = "";

    /// <summary>Captured pre-repair state, used to roll the step back.</summary>
    public string Before { get; set; }
    public string After { get; set; }
    public bool Reversible { get; set; }
    public RepairStatus Status { get; set; }
    public string Error { get; set; }

    /// <summary>Every restore attempt for this step.</summary>
    public List<RollbackAttempt> Rollbacks { get; set; } = [];
}
