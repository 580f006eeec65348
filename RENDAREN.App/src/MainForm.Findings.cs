/*
 * Gathers diagnostic findings from every open view that is a finding source into one snapshot,
 * tagging each finding with its tab title and the fields it lacks, and opens the support package
 * dialog from a captured draft. A source that throws adds an error line and does not stop the
 * capture.
 */
using RENDAREN.Contracts;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

// Findings and support glue: the shared findings come from the open views that are finding sources.
public partial class MainForm
{
    internal DiagnosticFindingSnapshot CaptureFindings()
    {
        List<FindingEntry> entries = [];
        List<string> errors = [];
        int sources = 0;
        // The loop runs over a copy of the view map. The sources count includes every finding
        // source, even one that threw or yielded nothing.
        foreach (KeyValuePair<TabPage, IRendarenView> open in views.ToArray())
        {
            if (open.Value is not IRendarenDiagnosticFindingSource source) continue;
            sources++;
            try
            {
                foreach (DiagnosticFinding finding in source.Findings)
                    if (finding is not null) entries.Add(new(open.Key.Text, finding, Problems(finding)));
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // An error is recorded as "tab title: message" and the next view is still read.
                // Out-of-memory errors are not caught here.
                errors.Add(open.Key.Text + ": " + error.Message);
            }
        }
        return new(entries, errors, sources);
    }

    // What a shared finding lacks to be traced, supported or repaired.
    private static IReadOnlyList<string> Problems(DiagnosticFinding finding)
    {
        List<string> problems = [];
        if (string.IsNullOrWhiteSpace(finding.Id)) problems.Add("id");
        if (string.IsNullOrWhiteSpace(finding.Title)) problems.Add("title");
        if (finding.AffectedObject is null) problems.Add("object");
        if (finding.State == DiagnosticFindingState.Unknown) problems.Add("state");
        if (finding.LastChecked is null) problems.Add("lastChecked");
        // The list is empty when every field is present. A finding in Unknown state with no
        // LastChecked yields ["state", "lastChecked"].
        return problems;
    }

    // The built-in providers and those of modules that are object providers themselves.
    internal IReadOnlyList<IRendarenObjectProvider> ObjectProviders() => [.. BuiltInObjectProviders.All, .. modules.OfType<IRendarenObjectProvider>()];

    internal async void OpenSupport(SupportRequest request)
    {
        try
        {
            // Only an InvalidDataException from the capture or the dialog is turned into an error
            // dialog here.
            SupportDraft draft = await SupportDraft.CaptureAsync(request, ObjectProviders());
            using SupportPackageDialog dialog = new(draft, SuitePalette.For(dark));
            dialog.ShowDialog(this);
        }
        catch (InvalidDataException error)
        {
            RendarenErrorDialog.Show(this, Strings.Support_Title, Strings.Support_Invalid, error);
        }
    }
}
