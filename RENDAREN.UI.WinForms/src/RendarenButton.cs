/*
 * Draws a themed push button with its own OnPaint and can gate its Click behind a management
 * permission. Either a raised classic face or a rounded token fill is painted, depending on the
 * current palette, and the hot and down fields set the hover and pressed look. While the button
 * has a handle and a Permission is set, it listens to ManagementClient.Changed and refreshes the
 * lock marker on the UI thread. OnClick asks RendarenPermissions.Demand first and drops the click
 * if it returns false.
 */
using RENDAREN.Management;
using RENDAREN.Theming;
using System.ComponentModel;

namespace RENDAREN.UI.WinForms;

// Button used by RENDAREN forms: line icons, accent treatment, token-driven hover/press
// fills, and focus outline. Classic schemes paint a raised push-button face.
public class RendarenButton : Button {
	/// <summary>
	/// Source of the palette; while it is null, OnPaint falls back to ThemePalette.Light.
	/// </summary>
	ThemeContext? context;

	public ThemeContext? ThemeContext {
		get => context;
		// Moves the Changed subscription from the old context to the new one; the early return for
		// the same value keeps the handler from being added twice.
		set {
			if (context == value) return;
			if (context != null) context.Changed -= ThemeChanged;
			context = value;
			if (context != null) context.Changed += ThemeChanged;
			Invalidate();
		}
	}

	/// <summary>
	/// hot follows the mouse being over the button; down is set only by a left press and cleared on
	/// mouse up or leave.
	/// </summary>
	bool hot, down;
	LineIcon icon;
	bool accent;
	string? permission;
	bool locked;
	bool watching;  // subscribed to ManagementClient.Changed while attached with a permission

	public RendarenButton() {
		FlatStyle = FlatStyle.Flat;
		FlatAppearance.BorderSize = 0;
		// UserPaint with a flat, borderless base leaves all drawing to OnPaint and
		// OnPaintBackground.
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
				 ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
	}

	[DefaultValue(LineIcon.None)]
	public LineIcon Icon {
		get => icon;
		set {
			if (icon == value) return;
			icon = value;
			// The preferred width depends on whether an icon is shown, so the parent has to lay
			// out again.
			Parent?.PerformLayout(this, nameof(Icon));
			Invalidate();
		}
	}

	public override Size GetPreferredSize(Size proposedSize) {
		Size size = base.GetPreferredSize(proposedSize);
		// Adds 34 logical units for the icon column: the glyph starts at 10 and the text at 30,
		// with 4 spare on the right.
		if (Icon != LineIcon.None && Text.Length > 0)
			size.Width = Math.Max(size.Width, TextRenderer.MeasureText(Text, Font).Width + this.LogicalToDeviceUnits(34));
		// With a maximum width the text wraps, so the height grows to fit it. For example, at 96
		// DPI with MaximumSize.Width 200, horizontal padding 12 and an icon, text is measured
		// 200-12-34-12 = 142 wide.
		if (MaximumSize.Width > 0) {
			int iconArea = Icon == LineIcon.None ? 0 : this.LogicalToDeviceUnits(34);
			int textWidth = Math.Max(1, MaximumSize.Width - Padding.Horizontal - iconArea - this.LogicalToDeviceUnits(12));
			int textHeight = TextRenderer.MeasureText(Text, Font,
				new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak).Height;
			size.Width = Math.Min(size.Width, MaximumSize.Width);
			size.Height = Math.Max(size.Height, textHeight + Padding.Vertical + this.LogicalToDeviceUnits(12));
		}
		return size;
	}

	[DefaultValue(false)]
	public bool Accent {
		get => accent;
		set {
			accent = value;
			Invalidate();
		}
	}

	// Management permission controlling the action (null = no gate). The button demands
	// it before raising Click and shows a lock marker while the user lacks it.
	[DefaultValue(null)]
	public string? Permission {
		get => permission;
		set {
			if (permission == value) return;
			permission = value;
			// Subscribes only once a handle exists; before that, OnHandleCreated does it.
			if (IsHandleCreated) Watch(value != null);
			UpdateLock();
		}
	}

	internal bool ShowsLock => locked;

	// Only controls gated through the management shell are subscribed; ungated buttons
	// cost nothing when the connection changes.
	void Watch(bool on) {
		// Repeat calls with the same value do nothing, so the handler is never added twice or
		// removed when absent.
		if (on == watching) return;
		watching = on;
		if (on) ManagementClient.Changed += LockChanged;
		else ManagementClient.Changed -= LockChanged;
	}

	void LockChanged(object? sender, EventArgs e) {
		// BeginInvoke queues UpdateLock on the control's UI thread, whatever thread raised
		// Changed.
		if (IsHandleCreated && !IsDisposed) BeginInvoke(UpdateLock);
	}

	void UpdateLock() {
		// The button is locked only when a permission is set and ManagementClient.IsAllowed
		// rejects it; a null permission never locks.
		bool lack = permission != null && !ManagementClient.IsAllowed(permission);
		// Repaints only when the lock state actually flips.
		if (lack == locked) return;
		locked = lack;
		Invalidate();
	}

	protected override void OnHandleCreated(EventArgs e) {
		base.OnHandleCreated(e);
		// Starts the subscription and reads the current lock state as soon as the handle exists.
		Watch(permission != null);
		UpdateLock();
	}

	protected override void OnHandleDestroyed(EventArgs e) {
		// Drops the static event subscription when the handle goes away, so the event no longer
		// references this button.
		Watch(false);
		base.OnHandleDestroyed(e);
	}

	protected override void OnClick(EventArgs e) {
		if (permission != null) {
			Form? form = FindForm();
			// The name passed to Demand is the text, then AccessibleName, then an empty string.
			string name = Text.Length > 0 ? Text : AccessibleName ?? "";
			// When Demand returns false, base.OnClick is skipped and no Click event is raised.
			if (!RendarenPermissions.Demand(form, permission, name)) return;
		}
		base.OnClick(e);
	}

	void PaintLock(Graphics graphics, Color color) {
		if (!locked) return;
		int size = this.LogicalToDeviceUnits(12), inset = this.LogicalToDeviceUnits(3);
		LineIcons.Draw(graphics, LineIcon.Lock,
			new RectangleF(Width - size - inset, inset, size, size), color);
	}

	public static Color ContrastText(Color background) {
		// sRGB channel to linear light, as used by the WCAG relative luminance formula.
		double Linear(byte value) => value / 255.0 <= 0.04045
			? value / 255.0 / 12.92
			: Math.Pow((value / 255.0 + 0.055) / 1.055, 2.4);
		// Worked example: mid grey (128,128,128) gives a linear value of about 0.216 per channel,
		// so relative is 0.216, which is above 0.179, and black is returned.
		double relative = 0.2126 * Linear(background.R) + 0.7152 * Linear(background.G) +
						  0.0722 * Linear(background.B);
		// WCAG: paint white when white has the higher contrast.
		return relative > 0.179 ? Color.Black : Color.White;
	}

	void ThemeChanged(object? sender, EventArgs e) => Invalidate();

	protected override void OnPaintBackground(PaintEventArgs e) { }

	protected override void OnMouseEnter(EventArgs e) {
		base.OnMouseEnter(e);
		hot = true;
		// The classic face has no hover look, so hover changes repaint only in token rendering.
		if (context?.Current.ClassicRendering != true) Invalidate();
	}

	protected override void OnMouseLeave(EventArgs e) {
		base.OnMouseLeave(e);
		bool wasDown = down;
		hot = down = false;
		// Leaving while pressed must still repaint in classic mode to release the sunken face.
		if (wasDown || context?.Current.ClassicRendering != true) Invalidate();
	}

	// Lets a borderless RendarenToolButton share one hover model with the button it wraps.
	internal void SetChromeHover(bool value) {
		if (hot == value) return;
		// Goes through the normal enter and leave handlers so the hover state and repaint rules
		// stay the same.
		if (value) OnMouseEnter(EventArgs.Empty);
		else OnMouseLeave(EventArgs.Empty);
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		base.OnMouseDown(e);
		if (e.Button == MouseButtons.Left) { down = true; Invalidate(); }
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		base.OnMouseUp(e);
		down = false;
		Invalidate();
	}

	protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
	protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

	protected override void OnPaint(PaintEventArgs e) {
		ThemePalette palette = context?.Current ?? ThemePalette.Light;
		// The classic path paints the face, icon, text, focus cue and lock, then returns before
		// any token painting.
		if (palette.ClassicRendering) {
			ClassicControlPaint.Face(e.Graphics, ClientRectangle, palette, this.DeviceDpi, down && Enabled);
			var faceRect = ClientRectangle;
			// When pressed, the content shifts one device pixel right and down to match the sunken
			// face.
			int pressedOffset = down && Enabled ? this.LogicalToDeviceUnits(1) : 0;
			faceRect.Offset(pressedOffset, pressedOffset);
			Color color = Enabled ? palette.Text : palette.Muted;
			if (icon != LineIcon.None) {
				int iconSize = this.LogicalToDeviceUnits(16);
				// An icon without text is centred; with text it sits at 10 logical units, and the
				// text rectangle starts at 30.
				float x = Text.Length == 0 ? (Width - iconSize) / 2f : this.LogicalToDeviceUnits(10);
				LineIcons.Draw(e.Graphics, icon,
					new RectangleF(x + pressedOffset, (Height - iconSize) / 2f + pressedOffset, iconSize, iconSize), color);
				faceRect.X += this.LogicalToDeviceUnits(30);
				faceRect.Width = Math.Max(0, Width - this.LogicalToDeviceUnits(34));
			}
			TextRenderer.DrawText(e.Graphics, Text, Font, faceRect, color,
				TextFormatFlags.VerticalCenter | (icon == LineIcon.None ? TextFormatFlags.HorizontalCenter : 0) |
				TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
			if (Focused && ShowFocusCues)
				ClassicControlPaint.Focus(e.Graphics, ClientRectangle, color, palette.Raised, this.DeviceDpi);
			PaintLock(e.Graphics, palette.Warning);
			return;
		}
		var look = palette.Button;
		// Paints the parent background first because OnPaintBackground is empty, so the rounded
		// corners show what lies behind the button.
		PaletteControls.PaintParentBackground(this, e.Graphics, palette.Canvas);
		e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

		Rectangle rect = ClientRectangle;
		// The corner radius is stored in logical units, so it scales with DPI; a radius of 4
		// becomes 6 at 144 DPI.
		float radius = (look?.CornerRadius ?? palette.CornerRadius) * this.DeviceDpi / 96f;
		Color? fillOverride = null;
		// The computed accent fill is used only when the theme's button look gives no background
		// of its own.
		if (accent && look?.Background == null) {
			// Pressed and hover shades move toward white on a dark accent and toward black on a
			// light one.
			Color anchor = palette.Accent.GetBrightness() < 0.5f ? Color.White : Color.Black;
			Color Mix(Color y, Color cy, float dc) => Color.FromArgb(
				(int)(y.R + (cy.R - y.R) * dc),
				(int)(y.G + (cy.G - y.G) * dc),
				(int)(y.B + (cy.B - y.B) * dc));
			// Each channel moves by the given fraction toward the target; for example, R 0 toward
			// white at 0.22 becomes 56.
			Color fill = !Enabled ? Mix(palette.Accent, palette.Surface, 0.55f)
				: down ? Mix(palette.Accent, anchor, 0.22f)
				: hot ? Mix(palette.Accent, anchor, 0.12f)
				: palette.Accent;
			fillOverride = fill;
			ThemePainter.Background(e.Graphics, rect, radius, null, fill, 1f);
		} else {
			var fill = !Enabled ? look?.DisabledBackground
				: down ? look?.PressedBackground
				: hot ? look?.HoverBackground : look?.Background;
			// Token fills are chosen by state; the fallback colour is Selection while hovered or
			// pressed and Raised otherwise.
			ThemePainter.Background(e.Graphics, rect, radius, fill, hot || down ? palette.Selection : palette.Raised, 1f);
		}
		// An accent-filled button is drawn without a frame.
		if (fillOverride == null)
			ThemePainter.Frame(e.Graphics, rect, radius, null, look?.Border ?? palette.Border, Math.Max(1f, MathF.Round(this.DeviceDpi / 96f)));
		if (hot && Enabled)
			ThemePainter.Glow(e.Graphics, rect, radius, look?.HoverGlow, this.DeviceDpi);

		// The focus overlay is drawn over the fill and frame, using only the parts the palette's
		// Focus entry defines.
		if (Focused && palette.Focus is { } focus) {
			if (focus.Background != null)
				ThemePainter.Background(e.Graphics, rect, radius, focus.Background, palette.Selection, focus.BackgroundOpacity);
			if (focus.BorderWidth > 0)
				ThemePainter.Frame(e.Graphics, rect, radius, focus.Border, palette.Accent,
					Math.Max(1f, MathF.Round(focus.BorderWidth * this.DeviceDpi / 96f)));
		}

		var contentRect = ClientRectangle;
		if (icon != LineIcon.None) {
			int iconSize = this.LogicalToDeviceUnits(16);
			float x = Text.Length == 0 ? (Width - iconSize) / 2f : this.LogicalToDeviceUnits(10);
			var glyphRect = new RectangleF(x, (Height - iconSize) / 2f, iconSize, iconSize);
			// On an accent fill, the glyph uses the same contrast colour as the text.
			if (fillOverride is Color filled)
				LineIcons.Draw(e.Graphics, icon, glyphRect, ContrastText(filled));
			else if (Enabled)
				LineIcons.DrawAccent(e.Graphics, icon, glyphRect, palette.Accent, palette.IsDark);
			else
				LineIcons.Draw(e.Graphics, icon, glyphRect, palette.Muted);
			// With an icon, the text starts at 30 logical units and loses 34 of the width,
			// matching GetPreferredSize.
			contentRect = new Rectangle(this.LogicalToDeviceUnits(30), 0, Math.Max(0, Width - this.LogicalToDeviceUnits(34)), Height);
		}
		if (Text.Length > 0) {
			Color textColor = fillOverride is Color filled ? ContrastText(filled)
				: Enabled ? palette.Text : palette.Muted;
			TextRenderer.DrawText(e.Graphics, Text, Font, contentRect, textColor,
				TextFormatFlags.VerticalCenter | (icon == LineIcon.None ? TextFormatFlags.HorizontalCenter : 0) |
				TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
		}
		// The lock marker is drawn last, in the top-right corner, so it appears above the text.
		PaintLock(e.Graphics, fillOverride is Color shown ? ContrastText(shown) : palette.Warning);
	}

	protected override void Dispose(bool disposing) {
		// Unhooks from the theme context so it no longer calls Invalidate on a disposed control.
		if (disposing && context != null) context.Changed -= ThemeChanged;
		base.Dispose(disposing);
	}
}
