using RENDAREN.Admin;
using RENDAREN.App;
using RENDAREN.Contracts;
using Xunit;

namespace RENDAREN.App.Tests;

// Admin check results reach the Findings tool as DiagnosticFindings through AdminFindingAdapter.
public sealed class AdminFindingTests
{
    [Fact]
    public void AdminFindingsAreAdaptedWithSeverityStateEvidenceAndRepair()
    {
        var collected = DateTimeOffset.UtcNow;
        var warning = AdminFindingAdapter.Convert(new Finding("Free space", FindingStates.Warning, "C: 3 % free", "Clean up", RecipeId: "storage") { CollectedAt = collected });
        Assert.Equal(DiagnosticSeverity.Warning, warning.Severity);
        Assert.Equal(DiagnosticFindingState.Open, warning.State);
        Assert.Equal("check-storage", warning.Navigation.ToolId);
        Assert.Equal("C: 3 % free", Assert.Single(warning.Evidence).Observation);
        Assert.Equal(DiagnosticRepairEligibility.NotEligible, warning.RepairEligibility);

        var critical = AdminFindingAdapter.Convert(new Finding("Service", FindingStates.Critical, "Stopped", "Start it", Actions: [new CheckAction("start", "Start", "Repair-Service")], RecipeId: "services"));
        Assert.Equal(DiagnosticSeverity.Error, critical.Severity);
        Assert.Equal(DiagnosticRepairEligibility.Eligible, critical.RepairEligibility);
        Assert.Empty(critical.Evidence); // no collection time, no evidence

        var ok = AdminFindingAdapter.Convert(new Finding("Service", FindingStates.Ok, "Running", "", RecipeId: "services"));
        Assert.Equal(DiagnosticFindingState.Closed, ok.State);
        Assert.NotEqual(warning.Id, ok.Id);
    }
}
