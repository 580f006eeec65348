/*
 * Records pairing each diagnostic finding with its module and problems, collected in a snapshot
 * with source errors.
 */
using RENDAREN.Contracts;

namespace RENDAREN.App;

sealed record DiagnosticFindingSnapshot(IReadOnlyList<FindingEntry> Entries, IReadOnlyList<string> SourceErrors, int SourceCount);

sealed record FindingEntry(string Module, DiagnosticFinding Finding, IReadOnlyList<string> Problems) {
    /// <summary>
    /// Repair is offered only if no problems are listed and the finding itself allows repair.
    /// </summary>
    public bool CanOfferRepair => Problems.Count == 0 && Finding.CanOfferRepair;
}
