/*
 * Draws a rounded, themed panel whose top row holds a bold title and, on the right, an Actions
 * flow panel. The header height is taken off the top of DisplayRectangle so that docked children
 * lay out below the title row. GetPreferredSize adds up the docked children's preferred heights at
 * the given width. The Actions panel stays hidden until a control is first added to it.
 */
using RENDAREN.Theming;
using System.ComponentModel;
using TextForms;

namespace RENDAREN.UI.WinForms;

// A themed surface with a bold heading and a right-aligned action row.
// Add() controls go into the card through DisplayRectangle so it can reserve
// the title row on its own, and Actions are just buttons added to the Actions
// property.
public class RendarenCard : Panel, IPaletteAware, ITextFormsContent {
	public string TerminalText => Title;
	ThemePalette palette = ThemePalette.Light;
	string title = "";
	Font? titleFont;
	/// <summary>
	/// Set by the first control added to Actions and never cleared, so the header row stays after
	/// the actions are removed.
	/// </summary>
	bool hasActions;

	public RendarenCard() {
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
				 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
		Padding = new Padding(14, 10, 14, 12);
		Actions = new FlowLayoutPanel {
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			WrapContents = false,
			Margin = Padding.Empty,
			Padding = Padding.Empty,
			Visible = false,
		};
		// Each added action shows the panel and lays out again so the header height and the
		// Actions position update.
		Actions.ControlAdded += (_, _) => { hasActions = true; Actions.Visible = true; PerformLayout(); };
		Controls.Add(Actions);
	}

	[Browsable(false)]
	public FlowLayoutPanel Actions { get; }

	[DefaultValue("")]
	public string Title {
		get => title;
		// A null title is stored as an empty string, which removes the title row unless there are
		// actions.
		set { title = value ?? ""; PerformLayout(); Invalidate(); }
	}

	public void ApplyPalette(ThemePalette palette) {
		this.palette = palette;
		BackColor = palette.Surface;
		Actions.BackColor = palette.Surface;
		Invalidate();
	}

	/// <summary>
	/// Created lazily at 1.05 times the base size and bold; OnFontChanged disposes it so it is
	/// rebuilt from the new font.
	/// </summary>
	Font TitleFont => titleFont ??= new Font(Font.FontFamily, Font.Size * 1.05f, FontStyle.Bold);

	protected override void OnFontChanged(EventArgs e) {
		titleFont?.Dispose();
		titleFont = null;
		base.OnFontChanged(e);
	}

	/// <summary>
	/// For example, with a title font 20 high, actions 28 high and 96 DPI, the header is max(20,
	/// 28) + 8 = 36.
	/// </summary>
	int HeaderHeight => title.Length == 0 && !hasActions
		? 0
		: Math.Max(TitleFont.Height, hasActions ? Actions.Height : 0) + this.LogicalToDeviceUnits(8);

	public override Rectangle DisplayRectangle {
		get {
			Rectangle raw = base.DisplayRectangle;
			int header = HeaderHeight;
			// Shifting the rectangle down reserves the header for docked children; the height is
			// clamped at zero on small cards.
			return new Rectangle(raw.X, raw.Y + header, raw.Width, Math.Max(0, raw.Height - header));
		}
	}

	public override Size GetPreferredSize(Size proposedSize) {
		// Width carries the proposal out so wrapping children can report their real
		// height; falling back to the current width keeps a composed layout's size
		// stable instead of collapsing, which is what TableLayoutPanel actually passes.
		int width = proposedSize.Width > 0 && proposedSize.Width < int.MaxValue
			? proposedSize.Width : Width;
		int client = Math.Max(0, width - Padding.Horizontal);
		int height = Padding.Vertical + HeaderHeight;
		// Only docked Fill, Top and Bottom children are added up, each asked for its height at the
		// client width.
		foreach (Control child in Controls)
			if (child != Actions && child.Dock is DockStyle.Fill or DockStyle.Top or DockStyle.Bottom)
				height += child.GetPreferredSize(new Size(client, 0)).Height;
		return new Size(width, height);
	}

	protected override void OnLayout(LayoutEventArgs levent) {
		base.OnLayout(levent);
		if (!hasActions) return;
		Rectangle area = base.DisplayRectangle;
		// Uses the base rectangle so the actions sit in the header row, not below it. When the
		// actions are taller than the title font, the offset clamps to zero and they align to the
		// top.
		Actions.Location = new Point(area.Right - Actions.Width,
			area.Top + Math.Max(0, (TitleFont.Height - Actions.Height) / 2));
	}

	protected override void OnPaint(PaintEventArgs e) {
		Graphics graphics = e.Graphics;
		PaletteControls.PaintParentBackground(this, graphics, palette.Canvas);
		graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		float radius = palette.CornerRadius * this.DeviceDpi / 96f;
		// The half-pixel inset keeps the antialiased one-pixel outline within the control's
		// bounds.
		var bounds = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
		ThemePainter.Background(graphics, bounds, radius, null, BackColor, 1f);
		ThemePainter.Outline(graphics, bounds, radius, null, palette.Border, 1f);

		if (title.Length > 0) {
			Rectangle area = base.DisplayRectangle;
			// The title stops 8 logical units short of the Actions panel and ends in an ellipsis
			// when it does not fit.
			int titleRight = hasActions ? Actions.Left - this.LogicalToDeviceUnits(8) : area.Right;
			TextRenderer.DrawText(graphics, title, TitleFont,
				new Rectangle(area.Left, area.Top, Math.Max(0, titleRight - area.Left), TitleFont.Height + this.LogicalToDeviceUnits(2)),
				palette.Text, TextFormatFlags.Left | TextFormatFlags.SingleLine |
					TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
		}
	}

	protected override void Dispose(bool disposing) {
		if (disposing) titleFont?.Dispose();
		base.Dispose(disposing);
	}
}
