/*
 * Shows one captured piece of external tool evidence for a finding as a title, a metadata line, an
 * interpretation text, a result table and a copy button, all stacked in a single-column layout.
 * Callers move the panel between four states through Reset, SetLoading, SetFailure and ShowResult,
 * and each of them rewrites the labels and the table. The copy button is enabled only when
 * ShowResult leaves data with records behind. A layout handler keeps the scrollable extent equal
 * to the stacked content height.
 */
using RENDAREN.ExternalTools;
using RENDAREN.SDK;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System.Text.Json;

namespace RENDAREN.Admin;

internal sealed class SysinternalsEvidencePanel : UserControl, IPaletteAware
{
    private readonly Label title;
    private readonly Label metadata;
    private readonly Label interpretation;
    private readonly RendarenResultTable raw;
    /// <summary>
    /// Holds the data behind the copy button; null means there is nothing to copy.
    /// </summary>
    private DiagnosticData? currentData;
    private readonly RendarenButton copy;

    internal SysinternalsEvidencePanel()
    {
        title = new() { AutoSize = true, Dock = DockStyle.Fill, Font = new(SystemFonts.MessageBoxFont?.FontFamily ?? SystemFonts.DefaultFont.FontFamily, 13, FontStyle.Bold), Name = "sysinternalsEvidenceTitle" };
        metadata = new() { AutoSize = true, Dock = DockStyle.Fill, Name = "sysinternalsEvidenceMeta" };
        interpretation = new() { AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new(900, 0), Name = "sysinternalsEvidenceInterpretation" };
        raw = new() { Dock = DockStyle.Fill, Name = "findingDiagnosticResults" };
        copy = new() { AutoSize = true, Name = "sysinternalsEvidenceCopy" };
        Dock = DockStyle.Fill;
        AutoScroll = true;
        Name = "sysinternalsEvidencePanel";
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(16, 12, 16, 12), ColumnCount = 1, RowCount = 5 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        copy.Text = Strings.External_Copy;
        copy.Enabled = false;
        // The button can be clicked only while enabled, but the null check still stops an empty
        // copy after a state change.
        copy.Click += (_, _) => { if (currentData is not null) Clipboard.SetText(JsonSerializer.Serialize(currentData)); };
        var footer = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        footer.Controls.Add(copy);
        layout.Controls.Add(title, 0, 0); layout.Controls.Add(metadata, 0, 1); layout.Controls.Add(interpretation, 0, 2); layout.Controls.Add(raw, 0, 3); layout.Controls.Add(footer, 0, 4);
        Controls.Add(layout);
        // Setting MinimumSize or AutoScrollMinSize below can raise Layout again, so this flag
        // stops the handler from re-entering itself.
        bool updatingExtent = false;
        var updateExtent = () =>
        {
            if (updatingExtent || IsDisposed || Disposing || !RendarenApplication.CanDispatch(this)) return;
            updatingExtent = true;
            try
            {
                int width = Math.Max(1, layout.ClientSize.Width - layout.Padding.Horizontal);
                // The table gets at least 100 logical units, scaled to the current DPI. For
                // example, at 100% scale with a table needing 40 pixels, 24 pixels of padding and
                // a table margin of 6, the height starts at 100 + 24 + 6 = 130 before the other
                // rows are added.
                int height = Math.Max(this.LogicalToDeviceUnits(100), raw.AutoScrollMinSize.Height) + layout.Padding.Vertical + raw.Margin.Vertical;
                foreach (var child in new Control[] { title, metadata, interpretation, footer })
                {
                    // Each row is measured at the usable width minus its own margin, so wrapped
                    // labels report their real wrapped height.
                    height += child.GetPreferredSize(new(Math.Max(1, width - child.Margin.Horizontal), 0)).Height + child.Margin.Vertical;
                }
                // Width is left at 0, so only the vertical extent is enforced and the panel
                // scrolls vertically instead of horizontally.
                var desired = new Size(0, height);
                if (layout.MinimumSize != desired) layout.MinimumSize = desired;
                if (AutoScrollMinSize != desired) AutoScrollMinSize = desired;
            }
            finally { updatingExtent = false; }
        };
        layout.Layout += (_, _) => updateExtent(); raw.Layout += (_, _) => updateExtent();
        Reset();
    }

    internal void Reset()
    {
        title.Text = Strings.External_Title; metadata.Text = Strings.External_NoSource;
        interpretation.Text = Strings.External_NoCapture;
        currentData = null; raw.ClearRecords(); copy.Enabled = false;
    }

    internal void SetLoading(string name)
    {
        title.Text = name; metadata.Text = Strings.External_Running; interpretation.Text = Strings.External_ReadOnly;
        currentData = null; raw.ClearRecords(); copy.Enabled = false;
    }

    internal void SetFailure(string name, Exception error)
    {
        // Calling Reset first clears the data and disables copying; only the texts and the
        // coverage notice are then replaced.
        Reset(); title.Text = name; metadata.Text = Strings.External_Error; interpretation.Text = error.Message;
        raw.Notice = RendarenDiagnosticResults.CoverageLabel("failed");
    }

    internal void ShowResult(SysinternalsFindingEvidence.Result result)
    {
        if (result.Tool == "Sysmon")
        {
            // Sysmon exit codes map as follows: 0 is complete, 1 is partial, 2 is unavailable and
            // 3 is denied. Any other code, such as -1 or 4, counts as failed.
            var status = result.ExitCode is 0 ? Strings.Sysmon_StatusComplete
                : result.ExitCode is 1 ? Strings.Sysmon_StatusPartial
                : result.ExitCode is 2 ? Strings.Sysmon_StatusUnavailable
                : result.ExitCode is 3 ? Strings.Sysmon_StatusDenied : Strings.Sysmon_StatusFailed;
            metadata.Text = string.Format(Strings.Sysmon_Metadata, result.CapturedAt.ToLocalTime().ToString("g"), status);
        }
        else metadata.Text = string.Format(Strings.External_Source, result.Tool, result.Version, result.CapturedAt.ToLocalTime().ToString("g"), result.ExitCode);
        interpretation.Text = result.Summary + Environment.NewLine + Strings.External_NotRepairAuthorization;
        // When the tool returns no parsed data, a record-less fallback keeps the raw content. It
        // is marked unsupported-format if the exit code was 0, or failed otherwise. Because it has
        // no records, the copy button stays disabled.
        currentData = result.Data ?? new("finding-evidence", result.Tool, result.Version, result.CapturedAt, result.ExitCode == 0 ? "unsupported-format" : "failed", Array.Empty<DiagnosticColumn>(), Array.Empty<DiagnosticRecord>(), result.Content, "");
        // The title comes from the data's feature, so it replaces any name set earlier by
        // SetLoading.
        title.Text = RendarenDiagnosticResults.FeatureTitle(currentData.Feature);
        RendarenDiagnosticResults.Present(raw, currentData);
        copy.Enabled = currentData.Records.Count > 0;
    }

    public void ApplyPalette(ThemePalette palette)
    {
        BackColor = palette.Surface;
        // Only direct children such as the layout get the surface colour; the table is then set to
        // the raised colour below.
        foreach (Control child in Controls) child.BackColor = palette.Surface;
        title.ForeColor = palette.Text; metadata.ForeColor = interpretation.ForeColor = palette.Muted;
        raw.BackColor = palette.Raised; raw.ForeColor = palette.Text; raw.ApplyPalette(palette);
        PaletteControls.Apply(copy, palette);
    }

    protected override void Dispose(bool disposing)
    {
        // The title font was created in the constructor, so this panel owns it and disposes it.
        if (disposing) title.Font.Dispose();
        base.Dispose(disposing);
    }
}
