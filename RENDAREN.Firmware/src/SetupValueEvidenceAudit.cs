/*
 * Matches each photographed BIOS setup entry in a manifest to exactly one IFR question in the
 * presentation model, then classifies where its current value came from. The value may come from
 * the model's captured value or from a Windows UEFI runtime read, or the entry is given a reason
 * why no value is available. A second pass lines each classified row up with its manifest entry by
 * index and compares the photographed value with the observed one. The per-status and
 * per-comparison totals are rolled into a report that `Save` writes as indented JSON.
 */
using System.Globalization;

namespace RENDAREN.Firmware;

// SetupValueEvidenceRow and SetupValueEvidenceReport: see their own files.

static class SetupValueEvidenceAudit
{
    public static SetupValueEvidenceReport Evaluate(SetupPresentationModel model, SetupPhotoManifest manifest)
    {
        // Both inputs are checked before any work, so a null model or manifest throws instead of
        // producing a partial report.
        ArgumentNullException.ThrowIfNull(model); ArgumentNullException.ThrowIfNull(manifest);
        var rows = new List<SetupValueEvidenceRow>();
        // Every branch of this loop body adds exactly one row per manifest entry, in manifest
        // order; the index-based comparison pass below depends on that.
        foreach (var expected in manifest.Entries)
        {
            // Menu title and prompt are compared trimmed and case-insensitively, and the question
            // ID filters only when the manifest supplies one, so a prompt that appears on two
            // forms with the same title is reported as ambiguous.
            var forms = model.Forms.Where(f => string.Equals(f.Title.Trim(), expected.Menu.Trim(), StringComparison.OrdinalIgnoreCase)).SelectMany(f => f.Entries.Select(e => (Form: f, Entry: e))).Where(hit => string.Equals(hit.Entry.Setting.Prompt.Trim(), expected.Prompt.Trim(), StringComparison.OrdinalIgnoreCase) && (!expected.QuestionId.HasValue || hit.Entry.Entry.Question?.QuestionId == expected.QuestionId)).ToArray();
            if (forms.Length != 1) { rows.Add(new(expected.Menu, expected.Prompt, expected.QuestionId, "Unresolved", forms.Length == 0 ? "NotFound" : "Ambiguous", "None", null, null, null, null, null, null, forms.Length == 0 ? "No exact IFR question for this photographed menu entry." : "Multiple IFR definitions match; cannot infer which is installed.")); continue; }
            var hit = forms[0]; var formSet = hit.Form.FormSet; var question = hit.Entry.Entry.Question; var storage = hit.Entry.Setting.Storage; var sourceName = formSet?.DefinitionSource.ToString() ?? "Unknown";
            // Local builder that fills the menu, prompt and storage columns shared by every
            // resolved row, leaving only status, method, raw value, decoded text and reason to
            // vary.
            SetupValueEvidenceRow Have(string s,string m,ulong? r,string? d,string reason)=>new(expected.Menu,expected.Prompt,question?.QuestionId,sourceName,s,m,storage?.Name,storage?.Guid,storage?.Offset,storage?.Width,r,d,reason);
            if (question is null || hit.Entry.Setting.Kind != RENDAREN.Firmware.Core.Machine.SettingKind.Choice) { rows.Add(Have("NotAQuestion","None",null,null,"BIOS navigation, information or action has no scalar IFR value.")); continue; }
            var current=hit.Entry.Setting.Current;
            // A null formset compares unequal to WindowsUefiRuntime, so entries without a formset
            // take the captured-value or Unavailable path and never reach the runtime branches
            // that dereference it.
            if (formSet?.DefinitionSource!=RENDAREN.Firmware.Core.Machine.HiiDefinitionSource.WindowsUefiRuntime && current is not null)
            {
                // Captured text wins; otherwise the raw number is mapped through the choice
                // options, which gives null when no option or several options share that value.
                var display = current.Text ?? (current.Raw is { } rv ? DecodeChoice(hit.Entry.Setting,rv) : null);
                // Only runtime-variable and provider reads count as live; every other read method
                // is reported as a snapshot.
                var method=current.Method; var live=method is RENDAREN.Firmware.Core.Machine.SettingReadMethod.RuntimeVariable or RENDAREN.Firmware.Core.Machine.SettingReadMethod.ProviderMethod;
                rows.Add(Have(live?"LiveValue":"SnapshotValue",method.ToString(),current.Raw,display,live?"Observed via the mapped runtime/provider path for a live HII definition.":"Captured or derived value; not verified against current firmware runtime state."));
            }
            else if (formSet?.DefinitionSource != RENDAREN.Firmware.Core.Machine.HiiDefinitionSource.WindowsUefiRuntime) rows.Add(Have("Unavailable","None",null,null,"No readable live value was obtained from the configured source."));
            else if (storage is null || formSet.FormSet.VarStores.All(x=>x.VarStoreId!=question.VarStoreId) || string.IsNullOrWhiteSpace(storage.Name) || storage.Guid is null || storage.Kind==RENDAREN.Firmware.Core.Machine.SettingStorageKind.Provider) rows.Add(Have("NoNamedRuntimeVariable","None",null,null,"Offline IFR has no directly addressable named EFI variable; no OS provider mapping is confirmed."));
            else if(formSet.FormSet.Forms.Sum(x=>x.Questions.Count(q=>q.QuestionId==question.QuestionId))!=1) rows.Add(Have("AmbiguousQuestionId","None",null,null,"Question ID is reused inside the formset; runtime binding is ambiguous."));
            else if(question.IsBitField && (question.BitWidth is null or <=0) || !question.IsBitField && question.ValueWidth is not (>= 1 and <= 4 or 8)) rows.Add(Have("UnsupportedValueLayout","None",null,null,"Question storage layout is not safely readable as a scalar."));
            else if(!model.Machine.Access.RuntimeAvailable) rows.Add(Have("RuntimeUnavailable","None",null,null,"Windows UEFI runtime access or SeSystemEnvironmentPrivilege is unavailable."));
            else
            {
                // Runtime reading is reached only after the store is declared in the formset, the
                // question ID is unique and the width is 1–4 or 8 bytes or a positive bit field.
                var source=new RENDAREN.Firmware.Core.Hii.Setup.WindowsFirmwareSetupQuestionValueSource(formSet.FormSet,model.Machine.Access.Probe); var status=source.GetStoreStatus(question.VarStoreId);
                if(status.State!=RENDAREN.Firmware.Core.Hii.Setup.LiveVarStoreState.Available) rows.Add(Have("RuntimeStore"+status.State,"WindowsUefiRuntime",null,null,"The declared EFI variable is not accessible with a compatible layout: "+status.Detail));
                else if(!source.TryGetQuestionValue(question.QuestionId,out var raw,out _)) rows.Add(Have("ValueExtractionFailed","WindowsUefiRuntime",null,null,"Variable bytes are accessible, but this question cannot be read at its declared offset."));
                else rows.Add(Have("OfflineBindingUnverified","WindowsUefiRuntime",raw,DecodeChoice(hit.Entry.Setting,raw),"Read exact named EFI runtime variable from offline IFR. The observed bytes DO NOT prove this offline question is registered, visible or semantically bound on the installed firmware."));
            }
        }
        // Rows are materialised so the comparison pass can pair each one with
        // `manifest.Entries[i]`.
        var verdicts=rows.ToArray();
        var comparisons=verdicts.Select((row,i)=>{
            // The decoded choice text is preferred; without it the raw number is used as invariant
            // decimal, so raw 3 with no unique option compares as "3".
            var expected=manifest.Entries[i]; var observed=expected.ObservedValue?.Trim(); var current=row.DecodedValue?.Trim() ?? row.Raw?.ToString(CultureInfo.InvariantCulture);
            var comparable=observed is not null && current is not null && row.Status is "LiveValue" or "SnapshotValue" or "OfflineBindingUnverified";
            // A possibly temporary photo value gives ContextUncertain even when the strings are
            // equal; otherwise "Enabled" and "enabled" give HistoricalMatch.
            var comparison=!comparable ? "NotComparable" : expected.MayHaveBeenTemporarilyChanged ? "ContextUncertain" : string.Equals(observed,current,StringComparison.OrdinalIgnoreCase) ? "HistoricalMatch" : "HistoricalDifference";
            // When the values are not comparable, the detail is only the manifest's own note,
            // which may be null.
            var detail=!comparable ? expected.ObservationNote : $"BIOS photo: {observed}; later EFI observation: {current}. " + (expected.MayHaveBeenTemporarilyChanged ? "The photographed value may have been set temporarily to inspect the submenu; it is not a confirmed persistent baseline. " : "This comparison is not evidence that the setting remained unchanged. ") + (expected.ObservationNote is null ? "" : expected.ObservationNote);
            return row with { HistoricalObservedValue = observed, PhotoComparison = comparison, PhotoComparisonDetail = detail };
        }).ToArray();
        // The last status count takes every other status, so the four status counts always add up
        // to the row total, as do the four photo-comparison counts.
        return new(manifest.Device,manifest.BiosVersion,comparisons.Length,comparisons.Count(x=>x.Status=="LiveValue"),comparisons.Count(x=>x.Status=="SnapshotValue"),comparisons.Count(x=>x.Status=="OfflineBindingUnverified"),comparisons.Count(x=>x.Status is not "LiveValue" and not "SnapshotValue" and not "OfflineBindingUnverified"),comparisons)
        { HistoricalMatches=comparisons.Count(x=>x.PhotoComparison=="HistoricalMatch"), HistoricalDifferences=comparisons.Count(x=>x.PhotoComparison=="HistoricalDifference"), ContextUncertain=comparisons.Count(x=>x.PhotoComparison=="ContextUncertain"), NotCompared=comparisons.Count(x=>x.PhotoComparison=="NotComparable") };
    }
    /// <summary>
    /// Returns option text only when exactly one option has this value; no match or duplicate
    /// values give null.
    /// </summary>
    static string? DecodeChoice(RENDAREN.Firmware.Core.Machine.EffectiveSetting setting, ulong value) { var options=setting.Options.Where(x=>x.Value==value).ToArray(); return options.Length==1?options[0].Text:null; }
    /// <summary>
    /// The target path is resolved to a full path and its directory created first, so relative
    /// paths and new folders work; an existing file is overwritten.
    /// </summary>
    public static void Save(SetupValueEvidenceReport report,string path) { var full=Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(full)!); File.WriteAllText(full, System.Text.Json.JsonSerializer.Serialize(report, new System.Text.Json.JsonSerializerOptions{WriteIndented=true})); }
}
