/*
 * Checks that DiagnosticFinding.CanOfferRepair holds for an active finding with a confirmed cause,
 * confirmed repair confidence, eligibility and timestamped evidence, and that losing either the
 * evidence time or eligibility withdraws the offer.
 */
using RENDAREN.Contracts;
using Xunit;

namespace RENDAREN.Theming.Tests;

public class DiagnosticFindingTests
{
    [Fact]
    public void CanOfferRepair_needs_an_active_confirmed_eligible_finding_with_complete_evidence()
    {
        var subject = new RendarenObjectReference("service", "spooler", "Print Spooler", "test");
        DiagnosticFinding Finding(DateTimeOffset observedAt) => new("f1", "Spooler stopped", DiagnosticSeverity.Error,
            DiagnosticConfidence.Confirmed, subject, [new DiagnosticEvidence("services", "spooler", "Stopped", observedAt)],
            new RendarenNavigationRequest("services"), "restart-spooler")
        {
            State = DiagnosticFindingState.Active, RepairConfidence = DiagnosticConfidence.Confirmed,
            ConfirmedCause = "Service stopped", RepairEligibility = DiagnosticRepairEligibility.Eligible
        };
        var finding = Finding(DateTimeOffset.UtcNow);
        Assert.True(finding.CanOfferRepair);
        // Evidence whose observation time is the default DateTimeOffset counts as incomplete.
        Assert.False(Finding(default).CanOfferRepair);
        // The property is recomputed after the change, so eligibility is read each time it is
        // asked.
        finding.RepairEligibility = DiagnosticRepairEligibility.NotEligible;
        Assert.False(finding.CanOfferRepair);
    }
}
