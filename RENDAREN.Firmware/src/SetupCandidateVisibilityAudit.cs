/*
 * Matches successful value observations from the evidence to exactly one current-image form entry
 * and groups their raw values by form set, dropping any question id seen with differing values.
 * Entries whose baseline state has unknown conditions are then re-evaluated against those grouped
 * values, and the results are counted as still unknown, visible, suppressed or inactive. Each
 * photo manifest entry that matches exactly one such entry becomes a row carrying the hypothesis
 * label. Save writes the finished report as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware;

/// <summary>
/// Diagnostic-only candidate visibility hypotheses for image-IFR variable bindings whose machine truth is absent.
/// This is not a machine visibility oracle and cannot authorize setup writes.
/// </summary>
internal static class SetupCandidateVisibilityAudit
{
    /// <summary>
    /// Supplies question values from one form set's observations; a null dictionary makes every
    /// lookup fail, so conditions stay unknown.
    /// </summary>
    private sealed class CandidateQuestionValues : IFirmwareSetupQuestionValueSource
    {
        private readonly Dictionary<ushort, ulong> values;
        public CandidateQuestionValues(Dictionary<ushort, ulong>? values) => this.values = values;
        public bool TryGetQuestionValue(ushort questionId, out ulong value)
        {
            value = 0;
            return this.values != null && this.values.TryGetValue(questionId, out value);
        }
    }
    public static SetupCandidateVisibilityReport Evaluate(SetupPresentationModel model, SetupPhotoManifest manifest, SetupValueEvidenceReport evidence)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(evidence);
        // Keys compare by reference, so two form set views with equal contents still get separate
        // value buckets.
        var observations = new Dictionary<SetupFormSetView, Dictionary<ushort, ulong>>(ReferenceEqualityComparer.Instance);
        var conflicts = new Dictionary<SetupFormSetView, HashSet<ushort>>(ReferenceEqualityComparer.Instance);
        foreach (var observed in evidence.Entries.Where(e => e.Success && e.QuestionId.HasValue && e.Raw.HasValue))
        {
            var candidates = model.Forms.Where(f => f.FormSet?.DefinitionSource == HiiDefinitionSource.CurrentImage && string.Equals(f.Title.Trim(), observed.Menu.Trim(), StringComparison.OrdinalIgnoreCase)).SelectMany(f => f.Entries.Select(e => (Form: f, Entry: e))).Where(x => x.Entry.Entry.Question?.QuestionId == observed.QuestionId && string.Equals(x.Entry.Setting.Prompt.Trim(), observed.Prompt.Trim(), StringComparison.OrdinalIgnoreCase) && x.Entry.Setting.Storage is { } storage && string.Equals(storage.Name, observed.VariableName, StringComparison.Ordinal) && storage.Guid == observed.VariableGuid && storage.Offset == observed.Offset).ToArray();
            // Observations that match no entry, or several, are skipped rather than guessed.
            if (candidates.Length != 1) continue;
            var formSet = candidates[0].Form.FormSet!;
            ushort id = observed.QuestionId.GetValueOrDefault();
            // The question id must occur exactly once across all forms of the form set, since
            // values are later looked up by id alone.
            if (formSet.FormSet.Forms.Sum(f => f.Questions.Count(q => q.QuestionId == id)) != 1) continue;
            if (!observations.TryGetValue(formSet, out var values)) observations.Add(formSet, values = new Dictionary<ushort, ulong>());
            ulong raw = observed.Raw.GetValueOrDefault();
            if (!conflicts.TryGetValue(formSet, out var conflicted)) conflicts.Add(formSet, conflicted = new HashSet<ushort>());
            if (conflicted.Contains(id)) continue;
            if (values.TryGetValue(id, out var previous) && previous != raw) { values.Remove(id); conflicted.Add(id); } else values.TryAdd(id, raw);
        }
        var withEvidence = new Dictionary<SetupPresentationEntry, FirmwareSetupQuestionState>(ReferenceEqualityComparer.Instance);
        int unknown = 0, reducedUnknown = 0, possiblyVisible = 0, possiblySuppressed = 0, possiblyInactive = 0;
        foreach (var form in model.Forms.Where(f => f.FormSet?.DefinitionSource == HiiDefinitionSource.CurrentImage))
        {
            var source = new CandidateQuestionValues(observations.GetValueOrDefault(form.FormSet!));
            // Only entries whose baseline state is unknown and that have at least one condition
            // are re-evaluated and counted as unknown.
            foreach (var entry in form.Entries.Where(e => e.State.HasUnknownConditions && e.Entry.Conditions.Count > 0))
            {
                unknown++;
                var state = FirmwareSetupQuestionStateEvaluator.Evaluate(entry.Entry.Conditions, source);
                withEvidence.Add(entry, state);
                if (state.HasUnknownConditions) continue;
                reducedUnknown++;
                // Suppression is checked first, so an entry both suppressed and disabled counts
                // only as suppressed.
                if (state.Suppressed) possiblySuppressed++; else if (state.Disabled || state.GrayedOut) possiblyInactive++; else possiblyVisible++;
            }
        }
        var rows = new List<SetupCandidateVisibilityRow>();
        foreach (var reference in manifest.Entries)
        {
            var matches = model.Forms.Where(f => f.FormSet?.DefinitionSource == HiiDefinitionSource.CurrentImage && string.Equals(f.Title.Trim(), reference.Menu.Trim(), StringComparison.OrdinalIgnoreCase)).SelectMany(f => f.Entries).Where(x => string.Equals(x.Setting.Prompt.Trim(), reference.Prompt.Trim(), StringComparison.OrdinalIgnoreCase) && (!reference.QuestionId.HasValue || x.Entry.Question?.QuestionId == reference.QuestionId.Value)).ToArray();
            // A manifest entry with no match or several matches produces no row; the question id
            // narrows matching only when the manifest gives one.
            if (matches.Length != 1) continue;
            var match = matches[0];
            if (!match.State.HasUnknownConditions) continue;
            var evidenceState = withEvidence[match];
            // The label follows the same precedence as the counters above.
            var hypothesis = evidenceState.HasUnknownConditions ? "StillUnknown" : evidenceState.Suppressed ? "PossiblySuppressed" : evidenceState.Disabled || evidenceState.GrayedOut ? "PossiblyInactive" : "PossiblyVisible";
            rows.Add(new SetupCandidateVisibilityRow(reference.Menu, reference.Prompt, match.Entry.Question?.QuestionId, "Unknown", hypothesis, "Diagnostic hypothesis based on image-IFR bindings to Windows EFI variables. Do not treat as installed BIOS visibility, current value, or write permission."));
        }
        // The still-unknown figure is unknown minus reducedUnknown; the observation total counts
        // surviving ids per form set, so sets holding 2, 0 and 1 values give 3.
        return new SetupCandidateVisibilityReport(unknown, reducedUnknown, unknown - reducedUnknown, possiblyVisible, possiblySuppressed, possiblyInactive, observations.Values.Sum(x => x.Count), rows.ToArray());
    }
    public static void Save(SetupCandidateVisibilityReport report, string path)
    {
        // Resolving the full path first lets GetDirectoryName return a parent even for a bare
        // relative file name.
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}
