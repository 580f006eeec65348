/*
 * Builds a modal consent dialog for an external tool. It shows a message chosen by whether only
 * the licence needs accepting, an optional capture description, a link that opens the licence
 * page, and Accept and Cancel buttons whose DialogResult closes the form.
 */
using RENDAREN.ExternalTools;
using RENDAREN.UI.WinForms;
using System.Diagnostics;
using System.Globalization;

namespace RENDAREN.SDK;

/// <summary>Asks before a Sysinternals tool is installed or its licence is accepted; answers <see cref="DialogResult.Yes"/> on consent.</summary>
public sealed class RendarenExternalToolConsentDialog : RendarenDialog
{
    public RendarenExternalToolConsentDialog(ExternalTool tool, bool licenseOnly, string? captureDescription = null)
    {
        Text = tool.Name;
        Name = "externalToolConsent";
        ClientSize = new Size(560, 260);
        MinimumSize = new Size(480, 260);
        MinimizeBox = MaximizeBox = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The tool name fills the placeholder of whichever text applies; a capture description
        // follows after a blank line.
        var text = string.Format(CultureInfo.CurrentCulture, licenseOnly ? ToolText.ConsentLicense : ToolText.ConsentInstall, tool.Name);
        if (captureDescription is not null)
            text += Environment.NewLine + Environment.NewLine + captureDescription;
        layout.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill }, 0, 0);
        var terms = new LinkLabel { Text = ToolText.LicenseTerms, AutoSize = true, Margin = new Padding(0, 8, 0, 12) };
        terms.LinkClicked += (_, _) =>
        {
            // Shell execution hands the page address to its default handler; the returned Process
            // is only disposed.
            using var browser = Process.Start(new ProcessStartInfo(SysinternalsCatalog.LicensePage) { UseShellExecute = true });
        };
        layout.Controls.Add(terms, 0, 1);
        var accept = new RendarenButton { Text = ToolText.Accept, AutoSize = true, Accent = true, DialogResult = DialogResult.Yes, MinimumSize = new Size(110, 34) };
        var cancel = new RendarenButton { Text = ToolText.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel, MinimumSize = new Size(110, 34) };
        // Right-to-left flow puts Cancel, added first, at the right edge and Accept to its left.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        actions.Controls.Add(cancel);
        actions.Controls.Add(accept);
        layout.Controls.Add(actions, 0, 2);
        Controls.Add(layout);
        // Enter chooses Accept, which answers Yes, and Escape chooses Cancel.
        AcceptButton = accept;
        CancelButton = cancel;
    }
}
