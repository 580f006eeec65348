/*
 * Offers to install a missing component for one tool, showing the tool's name, an offer line and
 * its badge text on a themed card. An Install button, which closes the dialog with OK, appears
 * only when the caller passes offer; Close always returns Cancel. Once shown, the window sizes its
 * height to whatever card content is visible, and the nested activity bar animates only while it
 * is visible.
 */
using System.Drawing;
using RENDAREN.Core;
using System.Windows.Forms;
using RENDAREN.Contracts;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>
/// Install a missing component from the tool that needs it (DESIGN.md §22.3).
///
/// <para>It never runs <c>pnputil</c>, PowerShell or anything else itself: the installation is
/// handed to the installer, and the dialog only shows progress, the outcome, guidance and the
/// detailed report.</para>
/// </summary>
internal sealed class RsatInstallationDialog : RendarenChromeForm
{
    /// <summary>
    /// Read once when the activity bar is built, so the bar starts hidden while this is false.
    /// </summary>
    private bool running;

    internal int ExitCode { get; private set; }

    private readonly Label title, status, guidance;
    private readonly TextBox details;
    private readonly LinkLabel showDetails;
    private readonly ComponentActivityBar progress;
    private readonly RendarenButton close;
    private readonly TableLayoutPanel root;
    private readonly TableLayoutPanel card;

    internal RsatInstallationDialog(string toolId, bool offer, ThemePalette palette)
    {
        Text = Strings.Rsat_Title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        Width = this.LogicalToDeviceUnits(560);
        InitializeRendarenChrome();
        // A tool id with no catalog entry is shown as the id itself rather than as a blank title.
        var name = ToolCatalog.All.FirstOrDefault(tool => tool.Id == toolId)?.Name ?? toolId;
        root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(20) };
        card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, Padding = new Padding(16) };
        title = new Label { Text = name, AutoSize = true, Font = new Font(Font.FontFamily, 13f), Margin = new Padding(0, 0, 0, 12) };
        status = new Label { Text = string.Format(Strings.Rsat_Offer, name), AutoSize = true, Dock = DockStyle.Fill };
        guidance = new Label { Text = RsatInstaller.BadgeFor(toolId), AutoSize = true, Dock = DockStyle.Fill };
        progress = new ComponentActivityBar { Height = this.LogicalToDeviceUnits(4), Dock = DockStyle.Fill, Visible = running };
        showDetails = new LinkLabel { AutoSize = true, Visible = false };
        details = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, Visible = false };
        card.Controls.AddRange([status, guidance, progress, showDetails, details]);
        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        close = new RendarenButton { Text = Strings.Window_Close, AutoSize = true, DialogResult = DialogResult.Cancel };
        body.Controls.Add(close);
        // The button row flows right to left, so Close, added first, stays rightmost and Install
        // sits to its left.
        if (offer)
        {
            var install = new RendarenButton { Text = Strings.Rsat_Install, AutoSize = true, DialogResult = DialogResult.OK };
            body.Controls.Add(install);
            AcceptButton = install;
        }
        // Escape triggers Close, so dismissing the dialog returns Cancel.
        CancelButton = close;
        root.Controls.Add(title, 0, 0);
        root.Controls.Add(card, 0, 1);
        root.Controls.Add(body, 0, 2);
        Controls.Add(root);
        // Docking runs from the back of the z-order to the front, so bringing the fill-docked root
        // forward lets it take only the space left by any other docked controls.
        root.BringToFront();
        UseTheme(palette);
        ApplySurfaces();
        // Measured on Shown rather than in the constructor, because the card's client width is
        // only settled after the first layout.
        Shown += (_, _) => FitContentHeight();
    }

    /// <summary>
    /// Fits the window height to the content that is currently visible, capped by the screen's
    /// working area.
    /// </summary>
    private void FitContentHeight()
    {
        // The floor of 100 pixels keeps the label measurement from being asked to wrap at a tiny
        // or negative width.
        var contentWidth = Math.Max(100, card.ClientSize.Width - card.Padding.Horizontal);
        var cardHeight = card.Padding.Vertical;
        foreach (var child in new Control[] { status, guidance, progress, showDetails, details })
        {
            if (!child.Visible) continue;
            // The multiline details box reserves a fixed 150 logical units, and the bar its own
            // height. Labels are measured wrapped to the card width, so a status that wraps onto
            // two lines adds two lines of height.
            var childHeight = child == details
                ? this.LogicalToDeviceUnits(150)
                : child == progress
                    ? progress.Height
                    : child.GetPreferredSize(new Size(contentWidth - child.Margin.Horizontal, 0)).Height;
            cardHeight += childHeight + child.Margin.Vertical;
        }
        var body = root.GetControlFromPosition(0, 2);
        // The two extra pixels give a little slack so rounding in the measured heights does not
        // clip the button row.
        var preferred = (ChromeHeader?.Height ?? 0)
            + root.Padding.Vertical
            + title.GetPreferredSize(new Size(contentWidth, 0)).Height
            + title.Margin.Vertical
            + cardHeight
            + card.Margin.Vertical
            + body.GetPreferredSize(new Size(root.Width, 0)).Height
            + 2;
        // The cap is the working area less 40 logical units, so a working area of 1040 pixels at
        // 96 DPI allows at most 1000.
        Height = Math.Min(
            preferred,
            Screen.FromControl(this).WorkingArea.Height - this.LogicalToDeviceUnits(40));
        PerformLayout();
    }

    private void ApplySurfaces()
    {
        root.BackColor = Palette.Canvas;
        card.BackColor = Palette.Surface;
        title.BackColor = Palette.Canvas;
        title.ForeColor = Palette.Text;
        status.BackColor = guidance.BackColor = details.BackColor = showDetails.BackColor = Palette.Surface;
        status.ForeColor = details.ForeColor = Palette.Text;
        guidance.ForeColor = Palette.Muted;
        showDetails.LinkColor = showDetails.ActiveLinkColor = Palette.Accent;
        progress.BackColor = Palette.Raised;
        progress.ForeColor = Palette.Accent;
    }

    // An indeterminate activity bar drawn by the dialog itself: a quarter-width segment sweeping
    // across the track while it is visible.
    private sealed class ComponentActivityBar : Control
    {
        /// <summary>
        /// A 40 ms interval gives about 25 repaints a second, and the timer runs only while the bar
        /// is visible.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new() { Interval = 40 };

        internal ComponentActivityBar()
        {
            // Double buffering with all painting in WM_PAINT keeps the frequent repaints from
            // flickering.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.UserPaint, true);
            AccessibleRole = System.Windows.Forms.AccessibleRole.ProgressBar;
            AccessibleName = Strings.Rsat_Installing;
            timer.Tick += (_, _) => Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            timer.Enabled = Visible;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            var segment = Math.Max(1, Width / 4);
            // The position comes from the clock rather than from a tick count, so a sweep takes
            // 1.6 seconds even when timer ticks arrive late. With a width of 400 the segment is
            // 100, so x runs from -100, fully off the left, through 150 at the halfway point, to
            // almost 400, off the right.
            var progress = Environment.TickCount64 % 1600L / 1600.0;
            var x = (int)((Width + segment) * progress) - segment;
            using var brush = new SolidBrush(ForeColor);
            e.Graphics.FillRectangle(brush, x, 0, segment, Height);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed only on an explicit dispose, along with the control.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
