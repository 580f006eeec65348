/*
 * Converts an admin Finding into a DiagnosticFinding. Its id is a hash of the finding's
 * identifying fields, so the same problem gets the same id every time. The textual state sets
 * severity, confidence and whether the finding is open, and subject and navigation come from the
 * target, or from recipe and check when there is no target.
 */
using System.Security.Cryptography;
using System.Text;
using RENDAREN.Admin;
using RENDAREN.Contracts;

namespace RENDAREN.App;

internal static class AdminFindingAdapter
{
	internal static DiagnosticFinding Convert(Finding finding)
	{
		string state = FindingStates.Key(finding.State);
		string recipe = finding.RecipeId ?? "unknown";
		FindingTarget? target = finding.Target;
		// Without a target, the subject is a synthetic "diagnostic-check" reference keyed by
		// recipe and check. A target with no name uses its id as the name.
		RendarenObjectReference subject = target is null
			? new RendarenObjectReference("diagnostic-check", recipe, finding.Check, "rendaren.admin")
			: new RendarenObjectReference(target.Kind, target.Id, target.Name ?? target.Id, "rendaren.admin");
		// Fields are newline-joined in a fixed order. A blank Code falls back to Check, and a
		// missing log name or event id adds an empty field.
		string identity = string.Join('\n',
			recipe,
			string.IsNullOrWhiteSpace(finding.Code) ? finding.Check : finding.Code,
			subject.Type,
			subject.Id,
			finding.LogName ?? "",
			finding.EventId?.ToString() ?? "");
		// SHA-256 gives 32 bytes, which ToHexString turns into 64 uppercase hex characters.
		string id = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
		DateTimeOffset? collectedAt = finding.CollectedAt;
		// Example: "Warning" is active, with Warning severity, Confirmed and Open. "Notice" is
		// known but inactive, giving Information, Confirmed and Closed. Any other key gives
		// Information, Unknown and Closed.
		bool active = state is "Warning" or "Critical" or "Error";
		bool known = active || state is "Ok" or "Information" or "Notice";
		DiagnosticSeverity severity = state is "Critical" or "Error"
			? DiagnosticSeverity.Error
			: state == "Warning" ? DiagnosticSeverity.Warning : DiagnosticSeverity.Information;
		DiagnosticConfidence confidence = known ? DiagnosticConfidence.Confirmed : DiagnosticConfidence.Unknown;

		IReadOnlyList<DiagnosticEvidence> evidence = [];
		// Evidence is attached only when there is both a collection time and non-blank evidence
		// text; otherwise the list stays empty.
		if (collectedAt is DateTimeOffset collected && !string.IsNullOrWhiteSpace(finding.Evidence))
			evidence = [new DiagnosticEvidence(finding.Source ?? recipe, subject.Id, finding.Evidence, collected)];

		RendarenNavigationRequest navigation = target is null
			? new RendarenNavigationRequest("check-" + recipe, null, null)
			: new RendarenNavigationRequest(target.Tool, target.Route, subject);
		string? firstActionId = finding.Actions?.FirstOrDefault()?.Id;

		// Kind takes the raw Code, or empty when it is null, unlike the identity's fallback to
		// Check. Computer is set only for the "storage" recipe.
		DiagnosticFinding result = new DiagnosticFinding(id, finding.Check, severity, confidence, subject, evidence, navigation, firstActionId) {
			Kind = finding.Code ?? "",
			SourceModule = "rendaren.admin",
			SourceProvider = recipe,
			Computer = recipe == "storage" ? Environment.MachineName : null,
			Explanation = finding.Evidence + "\n" + finding.NextStep,
			State = active ? DiagnosticFindingState.Open : DiagnosticFindingState.Closed,
			LastChecked = collectedAt
		};
		// The finding is eligible for repair whenever at least one action exists.
		result.RepairEligibility = finding.Actions is { Count: > 0 }
			? DiagnosticRepairEligibility.Eligible
			: DiagnosticRepairEligibility.NotEligible;
		return result;
	}
}
