namespace RENDAREN.App;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Drawing;
using RENDAREN.UI.WinForms;
using System.Windows.Forms;
using RENDAREN.Theming;

/// <summary>
/// Zeigt technische und rechtliche Programminformationen fuer den Suite-Host an.
/// </summary>
sealed class AboutDialog : RendarenDialog {
    /// <summary>
    /// The dark flag picks the palette and is passed on to the legal-document dialogs. The module
    /// list is shown sorted, but the clipboard text keeps the caller's order.
    /// </summary>
    internal AboutDialog(IReadOnlyList<string> moduleNames, bool dark) {
        var colors = SuitePalette.For(dark);
        var appAssembly = typeof(AboutDialog).Assembly;
        // Fallback chain: the informational version attribute, then the assembly version, then the
        // literal "unknown", so the value is never null.
        var version = appAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? appAssembly.GetName().Version?.ToString() ?? "unknown";
        // The build is the file version of the assembly on disk. If that is missing, it takes the
        // version string as it stands before the next line trims it.
        var build = FileVersionInfo.GetVersionInfo(appAssembly.Location).FileVersion ?? version;
        var copyright = appAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
        // Drops everything from the first '+' on, so "1.4.0+meta" is shown as "1.4.0". A string
        // without '+' is kept whole.
        version = version.Split('+')[0];
        Name = "AboutDialog";
        Text = Strings.About_Title;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 670);
        MinimumSize = new Size(570, 560);
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 10F);
        BackColor = colors.Canvas;
        ForeColor = colors.Text;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 1, RowCount = 3, BackColor = colors.Canvas };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Root rows: the header band has a fixed 175 px, the content panel takes all remaining
        // height, and the button row sizes to its buttons.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 175F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var hero = new HeroPanel { Dock = DockStyle.Fill, BackColor = colors.Header, Padding = new Padding(24, 18, 24, 12), Margin = new Padding(0, 0, 0, 16) };
        var heroLayout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, ColumnCount = 1, RowCount = 3 };
        heroLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        heroLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        heroLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        heroLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var heading = new Label { Text = "RENDAREN", AutoSize = true, BackColor = Color.Transparent, ForeColor = colors.Text, Font = new Font("Segoe UI Semibold", 27F, FontStyle.Bold), Margin = Padding.Empty };
        var hint = new Label { Text = Strings.About_Description, AutoSize = true, BackColor = Color.Transparent, ForeColor = colors.Muted, Font = new Font("Segoe UI", 10.5F), Margin = new Padding(1, 4, 0, 8) };
        var versionInfo = new Label { Name = "aboutVersionInfo", Text = $"{Strings.About_Version} {version}", AutoSize = true, BackColor = Color.Transparent, ForeColor = colors.Accent, Font = new Font("Segoe UI Semibold", 10F, FontStyle.Bold), Margin = new Padding(1, 0, 0, 0) };
        heroLayout.Controls.Add(heading, 0, 0);
        heroLayout.Controls.Add(hint, 0, 1);
        heroLayout.Controls.Add(versionInfo, 0, 2);
        hero.Controls.Add(heroLayout);
        root.Controls.Add(hero, 0, 0);
        var content = new Panel { Dock = DockStyle.Fill, BackColor = colors.Surface, Padding = new Padding(20, 16, 20, 18), Margin = Padding.Empty };
        var inner = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = colors.Surface, ColumnCount = 1, RowCount = 6 };
        inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        inner.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the last row stretches, so the module list absorbs any resizing while the labels
        // above keep their natural height.
        inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        inner.Controls.Add(new Label { Text = $"{Strings.About_Build}: {build}", AutoSize = true, ForeColor = colors.Muted, BackColor = colors.Surface, Margin = new Padding(0, 0, 0, 4) }, 0, 0);
        inner.Controls.Add(new Label { Name = "aboutCopyrightInfo", Text = $"{Strings.About_Copyright}: {copyright}", AutoSize = true, ForeColor = colors.Muted, BackColor = colors.Surface, Margin = new Padding(0, 0, 0, 16) }, 0, 1);
        var licenseInfo = new Label {
            Name = "aboutLicenseInfo",
            Text = LicensePresentation.Text(),
            AutoSize = true,
            Dock = DockStyle.Top,
            ForeColor = colors.Text,
            BackColor = colors.Surface,
            Margin = new Padding(0, 0, 0, 18)
        };
        inner.Controls.Add(licenseInfo, 0, 2);
        // 30000 ms is 30 seconds. A Windows Forms timer raises Tick on the UI thread, so the
        // handler can set the label text directly.
        var licenseTimer = new System.Windows.Forms.Timer {
            Interval = 30000
        };
        licenseTimer.Tick += (_, _) => licenseInfo.Text = LicensePresentation.Text();
        licenseTimer.Start();
        // The timer is not owned by any control, so it is disposed together with the form.
        // Otherwise it would keep ticking after the dialog closes.
        Disposed += (_, _) => licenseTimer.Dispose();
        // The count is the raw number of entries passed in, so duplicates are counted too.
        inner.Controls.Add(new Label { Text = $"{Strings.About_Modules} ({moduleNames.Count})", AutoSize = true, ForeColor = colors.Text, BackColor = colors.Surface, Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4) }, 0, 3);
        inner.Controls.Add(new Label { Text = Strings.About_Modules, AutoSize = true, ForeColor = colors.Muted, BackColor = colors.Surface, Margin = new Padding(0, 0, 0, 10) }, 0, 4);
        var modules = new ListBox { Name = "aboutInstalledModules", Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = colors.Surface, ForeColor = colors.Text, Font = new Font("Segoe UI", 10.5F) };
        // Sorts a copy, ignoring case under the current culture: "beta", "Alpha" becomes "Alpha",
        // "beta". Duplicates stay, and the caller's list is not changed.
        modules.Items.AddRange([.. moduleNames.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Cast<object>()]);
        inner.Controls.Add(modules, 0, 5);
        content.Controls.Add(inner);
        root.Controls.Add(content, 0, 1);
        // With right-to-left flow, the first button added sits rightmost. The order on screen is
        // therefore Third-party, EULA, Copy, Close, read from left to right.
        var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, BackColor = colors.Canvas, Margin = new Padding(0, 16, 0, 0) };
        var close = new RendarenButton { Text = Strings.Window_Close, AutoSize = true, DialogResult = DialogResult.Cancel };
        var copy = new RendarenButton { Text = Strings.About_Copy, AutoSize = true };
        // The license line is read again at click time, so it matches the current status. Modules
        // follow in input order, not sorted, with CRLF line breaks.
        copy.Click += (_, _) => Clipboard.SetText($"RENDAREN {version}\r\n{Strings.About_Build}: {build}\r\n{Strings.About_Copyright}: {copyright}\r\n{LicensePresentation.Text()}\r\n{Strings.About_Modules}:\r\n{string.Join("\r\n", moduleNames)}");
        buttons.Controls.Add(close);
        buttons.Controls.Add(copy);
        var eula = new RendarenButton { Name = "aboutEula", Text = Strings.About_Eula, AutoSize = true };
        eula.Click += (_, _) => {
            // true opens the license agreement; the third-party button below passes false. The
            // child dialog is modal, owned by this form and disposed when it closes.
            using var dialog = new LegalDocumentDialog(true, dark);
            dialog.ShowDialog(this);
        };
        var thirdParty = new RendarenButton { Name = "aboutThirdParty", Text = Strings.About_ThirdParty, AutoSize = true };
        thirdParty.Click += (_, _) => {
            using var dialog = new LegalDocumentDialog(false, dark);
            dialog.ShowDialog(this);
        };
        buttons.Controls.Add(eula);
        buttons.Controls.Add(thirdParty);
        root.Controls.Add(buttons, 0, 2);
        Controls.Add(root);
        // Scaling is based on 96 DPI, so the pixel sizes and paddings above are the 100 % values.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Close is both the accept and the cancel button, so Enter and Esc both close the dialog
        // with a Cancel result.
        AcceptButton = close;
        CancelButton = close;
        UseTheme(colors);
    }
}
