/*
 * Decides whether the program, folder, console or shell object a tool points to is present on this
 * machine, and draws a tool as a self-painted clickable tile. ToolAvailability.Inspect resolves
 * the target through ResolvePath and then checks the file system or the registry, depending on the
 * tool's kind. ToolCard paints everything itself in OnPaint: the frame and optional backdrop, the
 * icon, the title, a line-trimmed description, the badge, the chevron and the padlock. Each
 * property setter that changes what is drawn calls Invalidate, and hovering repaints the card in
 * non-classic palettes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using RENDAREN.Core;

namespace RENDAREN.App;

/// <summary>
/// Detail is empty when Installed is true; otherwise it holds the text to show the user.
/// </summary>
internal sealed record ToolAvailability(bool Installed, string Detail)
{
    /// <summary>
    /// Set only on a missing result, where it carries the resolved path that was checked.
    /// </summary>
    internal string? TechnicalDetails { get; init; }

    /// <summary>
    /// Absolute path behind the tool, relative targets resolved against the system directory;
    /// MMC consoles resolve to their localized console file.
    /// </summary>
    internal static string ResolvePath(ToolEntry tool)
    {
        // Environment variables are expanded first. A rooted target makes Path.Combine return the
        // target unchanged, so only relative targets land in the system directory: "notepad.exe"
        // becomes SystemDirectory\notepad.exe. GetFullPath then folds any ".." segments.
        var path = Path.GetFullPath(
            Path.Combine(Environment.SystemDirectory, Environment.ExpandEnvironmentVariables(tool.Target)));
        // Only the MmcSnapIn kind goes through ConsoleFiles.Localized; every other kind returns
        // the combined path as it is.
        return tool.Kind != ToolKind.MmcSnapIn ? path : ConsoleFiles.Localized(path);
    }

    /// <summary>Is what the tool starts present? A module's tools are; Windows targets are never present elsewhere.</summary>
    internal static ToolAvailability Inspect(ToolEntry tool)
    {
        // Kinds outside this list have nothing to look for and count as installed, with an empty
        // detail.
        if (tool.Kind is not (ToolKind.Mmc or ToolKind.Executable or ToolKind.Applet or ToolKind.Folder or ToolKind.Shell
            or ToolKind.Settings or ToolKind.ManagedApplication)) return new(true, "");
        // On other systems every listed kind is reported missing, before any path or registry
        // lookup runs.
        if (!OperatingSystem.IsWindows()) return new(false, Strings.Availability_WindowsOnly);
        // Shell targets that do not start with "::{" are assumed present. A CLSID target's
        // 38-character braced GUID, starting at index 2, must exist under HKCR\CLSID. Settings and
        // ManagedApplication fall through to true.
        var present = tool.Kind switch
        {
            ToolKind.Mmc or ToolKind.Executable or ToolKind.Applet => File.Exists(ResolvePath(tool)),
            ToolKind.Folder => Directory.Exists(ResolvePath(tool)),
            ToolKind.Shell => !tool.Target.StartsWith("::{", StringComparison.Ordinal)
                || Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + tool.Target.Substring(2, 38)) is not null,
            _ => true
        };
        // When the target is missing, the tool's own Prerequisite text is preferred over the
        // generic message if it is non-empty.
        return present ? new(true, "") : new(false, tool.Prerequisite.Length > 0 ? tool.Prerequisite : Strings.Availability_Missing)
            { TechnicalDetails = ResolvePath(tool) };
    }
}

/// <summary>
/// A Button whose whole surface is drawn in OnPaint, so the flat style set in the constructor only
/// removes the native border.
/// </summary>
public class ToolCard : Button, TextForms.ITextFormsContent, RENDAREN.UI.WinForms.IPaletteAware
{
    public void ApplyPalette(RENDAREN.Theming.ThemePalette palette) => SuitePalette.Apply(this, palette);

    /// <summary>
    /// Title and description on separate lines, for a text rendering of the card.
    /// </summary>
    public string TerminalText => Title + "\n" + Description;

    private string title = "Titel", description = "Beschreibung", symbol = "⚙";

    /// <summary>
    /// The title also becomes AccessibleName, so assistive tools announce the card by its visible
    /// title.
    /// </summary>
    [DefaultValue("Titel")] public string Title { get => title; set { title = value; AccessibleName = value; Invalidate(); } }
    [DefaultValue("Beschreibung")] public string Description { get => description; set { description = value; Invalidate(); } }
    /// <summary>Locked cards show a padlock.</summary>
    private bool locked;
    /// <summary>
    /// Setting the same value returns early and skips a repaint.
    /// </summary>
    [DefaultValue(false)] public bool Locked { get => locked; set { if (locked == value) return; locked = value; Invalidate(); } }
    public string? ThemeTileId { get; set; }
    /// <summary>
    /// Renders the tile's icon at the requested size; null on a bare card.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Func<int, Image?>? IconProvider { get; set; }

    /// <summary>
    /// Owned by the card: disposed when it is replaced and in Dispose.
    /// </summary>
    private Image? tileBackdrop;

    /// <summary>
    /// Image drawn behind the tile and covered by OverlayOpacity of the tile's own BackColor,
    /// so the tile's colour stays visible while the image supplies the theme.
    /// </summary>
    public void SetBackdrop(byte[]? png)
    {
        // The old image is released and cleared first, so if decoding throws, the card is left
        // with no backdrop rather than a disposed one.
        tileBackdrop?.Dispose();
        tileBackdrop = null;
        if (png is not null)
        {
            using var stream = new MemoryStream(png, writable: false);
            using var image = Image.FromStream(stream);
            tileBackdrop = new Bitmap(image);       // own a copy, so the Image can be released here
        }
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { tileBackdrop?.Dispose(); tileBackdrop = null; }
        base.Dispose(disposing);
    }
    /// <summary>0 keeps a backdrop image at full brightness, 1 hides it — the tile's BackColor alone.</summary>
    public float OverlayOpacity { get; set; } = 0.75f;

    /// <summary>Tool still has to be installed — the badge is shown highlighted.</summary>
    [DefaultValue(false)] public bool InstallationRequired { get; set; }
    [DefaultValue("⚙")] public string Symbol { get => symbol; set { symbol = value; Invalidate(); } }
    [DefaultValue("")] public string Badge { get; set; } = "";
    [DefaultValue(true)] public bool ShowChevron { get; set; } = true;
    [DefaultValue(false)] public bool Compact { get; set; }

    public ToolCard()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        // Double-buffered user painting. Together with the empty OnPaintBackground, OnPaint alone
        // draws every pixel without flicker, and any resize repaints.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    /// <summary>
    /// Scales 96-DPI layout units to device pixels: at 144 DPI, P(98) is 147.
    /// </summary>
    private int P(int logical) => this.LogicalToDeviceUnits(logical);

    protected override void OnPaint(PaintEventArgs e)
    {
        // The rectangle is inset by one pixel on each side, leaving room for the outline stroke
        // inside the control.
        var client = new Rectangle(1, 1, Width - 3, Height - 3);
        var palette = SuitePalette.For(this);
        // The classic palette draws a raised face and a focus rectangle only: no rounding,
        // backdrop or hover emphasis.
        if (palette.ClassicRendering) { e.Graphics.Clear(palette.Surface); RENDAREN.UI.WinForms.ClassicControlPaint.Face(e.Graphics, client, palette.Raised, this.DeviceDpi, false); if (Focused && ShowFocusCues) RENDAREN.UI.WinForms.ClassicControlPaint.Focus(e.Graphics, client, palette.Text, palette.Raised, this.DeviceDpi); }
        else
        {
            // The parent's background is painted first, so the area outside the rounded corners
            // matches whatever sits behind the card.
            RENDAREN.UI.WinForms.PaletteControls.PaintParentBackground(this, e.Graphics, Parent?.BackColor ?? BackColor);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var rounded = RENDAREN.UI.WinForms.ThemePainter.RoundedPath(client, palette.CornerRadius * this.DeviceDpi / 96f);
            using (var fill = new SolidBrush(BackColor)) e.Graphics.FillPath(fill, rounded);
            if (tileBackdrop is not null)
            {
                var clip = e.Graphics.Save();
                e.Graphics.SetClip(rounded);
                // Cover scaling: the larger ratio fills both dimensions. A 300x100 client with a
                // 200x200 image gives scale 1.5 and a 300x300 draw, centred vertically, with the
                // excess cut off by the rounded clip.
                float scale = Math.Max((float)client.Width / tileBackdrop.Width, (float)client.Height / tileBackdrop.Height);
                float w = tileBackdrop.Width * scale, h = tileBackdrop.Height * scale;       // right-anchored so a head keeps its face
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(tileBackdrop, new RectangleF(client.Right - w, client.Top + (client.Height - h) / 2, w, h));
                // The overlay alpha is the clamped opacity times 255, truncated, so the default
                // 0.75 gives 191.
                using (var overlay = new SolidBrush(Color.FromArgb((int)(Math.Clamp(OverlayOpacity, 0f, 1f) * 255), BackColor))) e.Graphics.FillPath(overlay, rounded);
                // Restoring the saved state drops the rounded clip before the glow and outline are
                // drawn.
                e.Graphics.Restore(clip);
            }
            // Hover is read from the current cursor position at paint time; OnMouseEnter and
            // OnMouseLeave trigger those repaints.
            bool emphasized = Focused || ClientRectangle.Contains(PointToClient(Control.MousePosition));
            var emphasis = palette.Focus;
            if (emphasized && emphasis?.Background is { } backgroundFill)
                RENDAREN.UI.WinForms.ThemePainter.Background(e.Graphics, client, palette.CornerRadius * this.DeviceDpi / 96f, backgroundFill, palette.Selection, emphasis.BackgroundOpacity);
            if (emphasized) RENDAREN.UI.WinForms.ThemePainter.Glow(e.Graphics, client, palette.CornerRadius * this.DeviceDpi / 96f, palette.Glow, this.DeviceDpi);
            // The outline is skipped only when the card is emphasised and the palette's focus
            // style sets a border width of 0. Without a focus style, the width defaults to 1.
            if (!emphasized || (emphasis?.BorderWidth ?? 1) > 0)
                RENDAREN.UI.WinForms.ThemePainter.Outline(e.Graphics, client, palette.CornerRadius * this.DeviceDpi / 96f, emphasized ? emphasis?.Border : null, emphasized ? palette.Accent : palette.Border, emphasized ? (emphasis?.BorderWidth ?? 1) * this.DeviceDpi / 96f : 1f);
        }
        using var titleFont = palette.ClassicRendering ? new Font(Font, FontStyle.Bold) : new Font("Segoe UI Semibold", Compact ? 10 : 12);
        int textLeft = P(Compact ? 60 : 98);
        int iconSize = P(Compact ? 40 : 50);
        // Compact cards pin the icon 17 units from the top; full cards centre it vertically.
        var iconRect = new Rectangle(P(Compact ? 12 : 22), Compact ? P(17) : (Height - iconSize) / 2, iconSize, iconSize);
        // The icon comes from IconProvider first, then the button's Image. Without either, a
        // generic tool line icon is drawn six units inside the icon box.
        var image = IconProvider?.Invoke(iconRect.Width) ?? Image;
        if (image is not null) e.Graphics.DrawImage(image, iconRect);
        else if (palette.ClassicRendering) RENDAREN.UI.WinForms.LineIcons.Draw(e.Graphics, RENDAREN.UI.WinForms.LineIcon.AppTool, Rectangle.Inflate(iconRect, -P(6), -P(6)), palette.Text);
        else RENDAREN.UI.WinForms.LineIcons.DrawAccent(e.Graphics, RENDAREN.UI.WinForms.LineIcon.AppTool, Rectangle.Inflate(iconRect, -P(6), -P(6)), palette.Accent, palette.IsDark);
        // The wider inset keeps text clear of the chevron, which is drawn only on full cards.
        int rightInset = P(ShowChevron && !Compact ? 40 : 14);
        bool showBadge = !Compact && Badge.Length > 0;
        using var badgeFont = new Font(Font, FontStyle.Bold);
        // An install badge too wide for one line switches to a taller, word-wrapped action box,
        // which also pushes the description's bottom limit up.
        bool showAction = showBadge && InstallationRequired &&
            TextRenderer.MeasureText(e.Graphics, Badge, badgeFont).Width > Width - textLeft - rightInset;
        TextRenderer.DrawText(e.Graphics, Title, titleFont, new Rectangle(textLeft, P(16), Width - textLeft - rightInset, P(Compact ? 36 : showBadge ? 45 : 25)), ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis);
        var muted = palette.Muted;
        int descriptionTop = P(Compact ? 57 : showBadge ? 66 : 40);
        // The description height is trimmed to whole lines so it clears the badge below.
        int lineHeight = Math.Max(1, TextRenderer.MeasureText(e.Graphics, "Ag", Font, Size.Empty, TextFormatFlags.NoPadding).Height);
        // The height is floored to whole lines. With a 150-pixel card at 96 DPI, a plain badge and
        // 15-pixel lines: (150 − 66 − 34) / 15 = 3 lines, 45 pixels. Max(0) stops a negative
        // height on short cards.
        int descriptionHeight = Math.Max(0, (Height - descriptionTop - P(showBadge ? (showAction ? 55 : 34) : 4)) / lineHeight * lineHeight);
        TextRenderer.DrawText(e.Graphics, Description, Font, new Rectangle(textLeft, descriptionTop, Width - textLeft - rightInset, descriptionHeight), muted, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        if (showBadge)
        {
            // The badge is bottom-anchored: 23 high and 29 above the bottom, or 43 and 49 for the
            // action box, leaving 6 units below it either way.
            var badgeRect = new Rectangle(textLeft, Height - P(showAction ? 49 : 29), Width - textLeft - rightInset, P(showAction ? 43 : 23));
            if (InstallationRequired)
            {
                using var fill = new SolidBrush(palette.Selection);
                e.Graphics.FillRectangle(fill, badgeRect);
                TextRenderer.DrawText(e.Graphics, Badge, badgeFont, badgeRect, palette.Text, TextFormatFlags.VerticalCenter | (showAction ? TextFormatFlags.WordBreak : TextFormatFlags.EndEllipsis));
            }
            else TextRenderer.DrawText(e.Graphics, Badge, Font, badgeRect, muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
        if (ShowChevron && !Compact)
        {
            using var pen = new Pen(muted, 1.5f * this.DeviceDpi / 96f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round };
            // The chevron is a 6-by-12-unit arrow, vertically centred, 24 units in from the right
            // edge.
            int x = Width - P(24), y = Height / 2;
            e.Graphics.DrawLines(pen, new Point[] { new(x - P(3), y - P(6)), new(x + P(3), y), new(x - P(3), y + P(6)) });
        }
        // The padlock sits in the top-right corner, in the palette's warning colour.
        if (locked) RENDAREN.UI.WinForms.LineIcons.Draw(e.Graphics, RENDAREN.UI.WinForms.LineIcon.Lock, new RectangleF(Width - P(26), P(8), P(16), P(16)), palette.Warning);
    }

    /// <summary>
    /// Classic rendering has no hover emphasis, so entering and leaving the card repaint nothing.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (!SuitePalette.For(this).ClassicRendering) Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (!SuitePalette.For(this).ClassicRendering) Invalidate(); }
}
