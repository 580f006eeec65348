/*
 * Shows diagnostic findings from a capture delegate as a sortable table with a text summary. Each
 * refresh, run from the constructor and from the Refresh button, rebuilds the whole table and
 * summary from a fresh snapshot. Activating a row asks the module context to navigate to the
 * finding's target. The optional support button turns the selected finding and its affected object
 * into a support request. Palette changes are passed on to the table and both buttons.
 */
using RENDAREN.UI.WinForms;
using System.Data;
using System.Linq;
using RENDAREN.Theming;
using RENDAREN.Contracts;

namespace RENDAREN.App;

internal sealed class FindingsView : UserControl, IRendarenView, IPaletteAware
{
    /// <summary>
    /// Called on every refresh, so each refresh reads the data anew rather than keeping earlier
    /// entries.
    /// </summary>
    private readonly Func<DiagnosticFindingSnapshot> capture;
    private readonly ModuleContext context;
    private readonly RendarenResultTable table = new() { Dock = DockStyle.Fill, Name = "sharedFindings" };
    private readonly RendarenToolbarButton refresh = new() { Text = Strings.Findings_Refresh, AutoSize = true };
    private readonly RendarenToolbarButton supportButton = new() { Name = "findingSupportPackage", Text = Strings.Support_Create, AutoSize = true };

    internal FindingsView(Func<DiagnosticFindingSnapshot> capture, ModuleContext context, Action<SupportRequest>? support = null)
    {
        this.capture = capture;
        this.context = context;
        FlowLayoutPanel bar = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.Add(refresh);
        if (support is not null) bar.Controls.Add(supportButton);
        // Does nothing unless the selected row's tag is a FindingEntry whose finding names an
        // affected object; the button is only added to the bar when a support callback was given.
        supportButton.Click += (_, _) => { if (table.SelectedTag is FindingEntry { Finding.AffectedObject: { } reference } entry) support?.Invoke(new(reference, entry.Finding)); };
        Controls.Add(table);
        Controls.Add(bar);
        refresh.Click += (_, _) => RefreshFindings();
        table.RecordActivated += (_, _) =>
        {
            // Rows whose finding has no navigation target are ignored on activation.
            if (table.SelectedTag is not FindingEntry { Finding.Navigation: { } navigation } entry) return;
            // A missing context or Navigate delegate counts as Unavailable, so the failure notice
            // below still shows a status.
            RendarenNavigationResult result = context?.Navigate?.Invoke(navigation) ?? new(RendarenNavigationStatus.Unavailable);
            if (!result.Succeeded) table.Notice = string.Format(Strings.Findings_NavigationFailed, result.Status);
        };
        // The table is filled once at construction so the view never opens empty.
        RefreshFindings();
    }

    internal void RefreshFindings()
    {
        DiagnosticFindingSnapshot snapshot = capture();
        // Enabled whenever the snapshot has entries; a click still needs a selected finding with
        // an affected object.
        supportButton.Enabled = snapshot.Entries.Count > 0;
        DataTable data = new("shared-findings");
        // Nine text columns in display order with localized captions; the values added per row
        // below must follow this same order.
        foreach ((string Name, string Caption) in (ReadOnlySpan<(string Name, string Caption)>)
            [("source", Strings.Findings_Source), ("computer", Strings.Findings_Computer), ("title", Strings.Findings_Finding), ("severity", Strings.Findings_Severity),
             ("state", Strings.Findings_State), ("confidence", Strings.Findings_Confidence), ("object", Strings.Findings_Object),
             ("checked", Strings.Findings_Checked), ("repair", Strings.Findings_Repair)])
            data.Columns.Add(new DataColumn(Name, typeof(string)) { Caption = Caption });
        // Holds the FindingEntry object itself as the row's last value, so each row keeps its
        // entry alongside the text.
        data.Columns.Add("__context", typeof(object));
        System.Text.StringBuilder summary = new(Strings.Findings_Description); summary.AppendLine();
        // Highest severity value first, then by module, then by title, so rows and summary share
        // one order.
        foreach (FindingEntry entry in snapshot.Entries.OrderByDescending(static e => e.Finding.Severity).ThenBy(static e => e.Module).ThenBy(static e => e.Finding.Title))
        {
            DiagnosticFinding f = entry.Finding;
            // Missing computer, object name or check time show the localized Unknown text; the
            // check time is converted to local time in short general format.
            data.Rows.Add(entry.Module + " / " + f.SourceProvider, f.Computer ?? Strings.Findings_Unknown, f.Title, Label("Severity", f.Severity), Label("State", f.State), Label("Confidence", f.Confidence), f.AffectedObject?.Name ?? Strings.Findings_Unknown, f.LastChecked?.ToLocalTime().ToString("g") ?? Strings.Findings_Unknown, Label("Repair", f.RepairEligibility), entry);
            // Each finding gets a summary block headed by module and id, followed by round-trip
            // (O) timestamps and raw enum values.
            summary.AppendLine().AppendLine(entry.Module + " / " + f.Id).AppendLine(f.Explanation);
			summary.AppendLine($"kind={f.Kind}; state={f.State}; computer={f.Computer ?? "unknown"}");
			summary.AppendLine($"object={f.AffectedObject?.Type}/{f.AffectedObject?.Id}; source={f.AffectedObject?.Source}");
			summary.AppendLine($"firstSeen={f.FirstSeen:O}; lastChecked={f.LastChecked:O}; resolvedAt={f.ResolvedAt:O}");
			summary.AppendLine($"repair={f.RepairId}; eligibility={f.RepairEligibility}; repairConfidence={f.RepairConfidence}");
			if (f.SuspectedCause is not null) summary.AppendLine(Strings.Findings_SuspectedCause + ": " + f.SuspectedCause);
			if (f.ConfirmedCause is not null) summary.AppendLine(Strings.Findings_ConfirmedCause + ": " + f.ConfirmedCause);
			// A null evidence list is treated as empty and null items are skipped.
			foreach (DiagnosticEvidence evidence in f.Evidence ?? [])
				if (evidence is not null) summary.AppendLine($"{evidence.ObservedAt:O} | {evidence.Source} | {evidence.Subject} | {evidence.Observation}");
            if (entry.Problems.Count > 0) summary.AppendLine(Strings.Findings_Incomplete + ": " + string.Join(", ", entry.Problems));
        }
        // Source errors are listed after all findings.
        foreach (string error in snapshot.SourceErrors) summary.AppendLine(Strings.Findings_SourceError + ": " + error);
        table.SetRecords(data, summary.ToString());
        // The last count adds source errors to entries that have problems; for example 2 source
        // errors and 3 such entries give 5.
        table.Notice = string.Format(Strings.Findings_Coverage, snapshot.SourceCount, snapshot.Entries.Count, snapshot.SourceErrors.Count + snapshot.Entries.Count(e => e.Problems.Count > 0));
        // Looks up a resource named from group and value, so a Severity value X reads
        // Findings_Severity_X; without such a resource the value's own text is shown.
        string Label(string group, object? value) => Strings.ResourceManager.GetString("Findings_" + group + "_" + value) ?? value!.ToString()!;
    }

    /// <summary>
    /// The control is its own content.
    /// </summary>
    public Control Content => this;
    /// <summary>
    /// Closing is never blocked, since the view holds no unsaved state.
    /// </summary>
    public bool CanClose() => true;
    public void ApplyPalette(ThemePalette palette)
    {
        BackColor = palette.Surface;
        ForeColor = palette.Text;
        table.ApplyPalette(palette);
        PaletteControls.Apply(refresh, palette);
        PaletteControls.Apply(supportButton, palette);
    }
}
