/*
 * Checks a JSON manifest of expected setup-menu entries against a presentation model of firmware
 * forms, and writes the results as an indented JSON report. Load reads and validates the manifest.
 * Evaluate matches each manifest entry to exactly one form entry by menu title, prompt and
 * optional question id. It then compares options, the reference target, the visibility state and
 * whether the menu can be reached. Reachability comes from NavigationPaths, a walk outward from
 * the model's pages that keeps the first path found to each form. The three public methods share
 * no state.
 */
using System.Text.Json;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware;

// SetupPhotoManifest/SetupPhotoReference: SetupPhotoManifest.cs; SetupPhotoAuditReport/SetupPhotoResult: SetupPhotoModels.cs.

/// <summary>
/// Applies a second-party BIOS-photo contract to one firmware projection. This is a
/// linter, not a layout engine: the firmware page supplies properties and navigation; the
/// photo supplies only the independent labels/options being checked.
/// </summary>
internal static class SetupPhotoAudit
{
    /// <summary>
    /// Throws InvalidDataException when the manifest is null, lacks a device or BIOS version, has
    /// no entries, or has any entry without a menu or prompt. JSON property names match regardless
    /// of case.
    /// </summary>
    public static SetupPhotoManifest Load(string path)
    {
        SetupPhotoManifest? manifest = JsonSerializer.Deserialize<SetupPhotoManifest>(File.ReadAllText(Path.GetFullPath(path)), new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Device) || string.IsNullOrWhiteSpace(manifest.BiosVersion) || manifest.Entries is not { Length: > 0 })
            throw new InvalidDataException("BIOS-photo manifest needs device, BIOS version and at least one entry.");
        if (manifest.Entries.Any(x => string.IsNullOrWhiteSpace(x.Menu) || string.IsNullOrWhiteSpace(x.Prompt)))
            throw new InvalidDataException("Each BIOS-photo entry must specify an exact menu title and prompt.");
        return manifest;
    }

    public static SetupPhotoAuditReport Evaluate(SetupPresentationModel model, SetupPhotoManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(manifest);
        var paths = NavigationPaths(model);
        var results = new List<SetupPhotoResult>();
        foreach (var expected in manifest.Entries)
        {
            // Titles and prompts are compared ignoring case and surrounding whitespace. A question
            // id in the manifest narrows the matches, and entries without a question never match
            // it.
            var matches = model.Forms
                .Where(f => string.Equals(f.Title.Trim(), expected.Menu.Trim(), StringComparison.OrdinalIgnoreCase))
                .SelectMany(f => f.Entries.Select(e => (Form: f, Entry: e)))
                .Where(x => string.Equals(x.Entry.Setting.Prompt.Trim(), expected.Prompt.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    (expected.QuestionId is null || x.Entry.Entry.Question?.QuestionId == expected.QuestionId))
                .ToArray();
            // Zero matches gives Missing and several give Ambiguous. Such rows carry no form data,
            // and all later checks are skipped for them.
            if (matches.Length != 1)
            {
                results.Add(new SetupPhotoResult(expected.Menu, expected.Prompt, expected.QuestionId,
                    matches.Length == 0 ? "Missing" : "Ambiguous", null, null, null, null, null, false, false,
                    [], [matches.Length == 0 ? "No matching IFR entry in the expected menu." : "Several matching IFR entries; cannot select one without more evidence."]));
                continue;
            }

            var (form, entry) = matches[0];
            var options = entry.Setting.Options.Select(x => x.Text.Trim()).ToArray();
            var findings = new List<string>();
            // Each expected option is looked up among the entry's trimmed option texts, ignoring
            // case. Extra firmware options are not reported.
            foreach (var option in expected.Options ?? [])
                if (!options.Contains(option.Trim(), StringComparer.OrdinalIgnoreCase))
                    findings.Add("Expected BIOS choice missing from IFR: " + option);
            // When TargetMenu is set, an entry with no resolved Target also counts as a mismatch.
            // The finding then names the recorded navigation issue, if any.
            if (expected.TargetMenu is not null && !string.Equals(entry.Target?.Title.Trim(), expected.TargetMenu.Trim(), StringComparison.OrdinalIgnoreCase))
                findings.Add("Expected REF target " + expected.TargetMenu + "; IFR resolves to " + (entry.Target?.Title ?? entry.NavigationIssue ?? "nothing"));
            // Precedence runs suppressed, then unknown conditions, then disabled, then grayed out.
            // Only an entry with none of these is CandidateVisible.
            var visibility = entry.State.Suppressed ? "Suppressed" :
                entry.State.HasUnknownConditions ? "Unknown" :
                entry.State.Disabled ? "Disabled" :
                entry.State.GrayedOut ? "GrayedOut" : "CandidateVisible";
            if (entry.State.HasUnknownConditions)
                findings.Add("Visibility depends on runtime values absent from this capture.");
            if (!paths.ContainsKey(form))
                findings.Add("No path from the model's firmware tabs to this menu.");

            // Only findings beginning with "Expected" (the option and target checks) make the
            // status Mismatch. The unknown-visibility and unreachable notes leave it Found.
            results.Add(new SetupPhotoResult(expected.Menu, expected.Prompt, expected.QuestionId,
                findings.Any(x => x.StartsWith("Expected", StringComparison.Ordinal)) ? "Mismatch" : "Found", form.Title,
                entry.Entry.Question?.QuestionId, form.FormSet?.DefinitionSource.ToString(), paths.GetValueOrDefault(form),
                visibility, entry.Setting.Capabilities.CanRead, entry.Setting.Capabilities.CanWrite,
                options, findings.ToArray()));
        }

        var rows = results.ToArray();
        // Besides the per-status counts, the report totals distinct non-null form sets, forms,
        // entries whose question has a Reference but no resolved Target, and entries with unknown
        // conditions. These totals cover the whole model, not just the matched rows.
        return new SetupPhotoAuditReport(manifest.Device, manifest.BiosVersion, rows.Length,
            rows.Count(x => x.Status == "Found"), rows.Count(x => x.Status == "Missing"),
            rows.Count(x => x.Status == "Ambiguous"), rows.Count(x => x.Status == "Mismatch"),
            model.Forms.Select(x => x.FormSet).Where(x => x is not null).Distinct().Count(), model.Forms.Count,
            model.Forms.Sum(f => f.Entries.Count(e => e.Entry.Question?.Reference is not null && e.Target is null)),
            model.Forms.Sum(f => f.Entries.Count(e => e.State.HasUnknownConditions)), rows);
    }

    public static void Save(SetupPhotoAuditReport report, string path)
    {
        var full = Path.GetFullPath(path);
        // Creates the parent directory first, so saving to a new folder does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static Dictionary<SetupPresentationForm, string> NavigationPaths(SetupPresentationModel model)
    {
        // Forms are keyed by reference identity, so two records with equal values stay separate
        // forms.
        var paths = new Dictionary<SetupPresentationForm, string>(ReferenceEqualityComparer.Instance);
        var queue = new Queue<SetupPresentationForm>();
        void Discover(SetupPresentationForm form, string path)
        {
            // TryAdd keeps the first path for a form and enqueues each form once, which also stops
            // cycles among REF targets.
            if (!paths.TryAdd(form, path)) return;
            queue.Enqueue(form);
        }

        // A form owning an entry shown on a tab gets the bare tab name. A tab entry's target gets
        // the tab name plus the prompt: tab Advanced with entry "CPU Configuration" pointing to
        // form F gives F the path "Advanced > CPU Configuration".
        foreach (var (tabName, tab) in model.Pages)
        {
            foreach (var form in model.Forms)
                if (form.Entries.Any(entry => tab.Entries.Any(tabEntry => ReferenceEquals(tabEntry, entry))))
                    Discover(form, tabName.ToString());
            foreach (var entry in tab.Entries)
                if (entry.Target is { } target)
                    Discover(target, tabName + " > " + entry.Setting.Prompt.Trim());
        }
        // Extends each dequeued form's path with the prompt of every reference it holds. Forms
        // never reached get no key, which Evaluate reports as unreachable.
        while (queue.TryDequeue(out var current))
            foreach (var entry in current.Entries)
                if (entry.Target is { } target)
                    Discover(target, paths[current] + " > " + entry.Setting.Prompt.Trim());
        return paths;
    }
}
