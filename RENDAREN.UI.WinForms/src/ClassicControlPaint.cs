/*
 * Paints classic bevelled control faces, edges, focus rectangles and progress bars with GDI+,
 * scaling line widths and margins from the given DPI against a 96 DPI baseline. Face fills the
 * background and then calls Edge for the bevel. Progress draws a pressed face and fills a track
 * inside it.
 */
using System.Drawing.Drawing2D;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public static class ClassicControlPaint
{
	public static void Face(
		 Graphics graphics, Rectangle bounds, ThemePalette palette, int dpi, bool pressed = false) =>
		 Face(graphics, bounds, palette.Raised, dpi, pressed);

	public static void Face(Graphics graphics, Rectangle bounds, Color color,
		 int dpi, bool pressed = false)
	{
		using var brush = new SolidBrush(color);
		graphics.FillRectangle(brush, bounds);
		Edge(graphics, bounds, dpi, pressed);
	}

	public static void Edge(Graphics graphics, Rectangle bounds, int dpi, bool sunken = false)
	{
		if (bounds.Width < 4 || bounds.Height < 4)
			return;
		// The graphics state is saved and restored, so the smoothing and pixel-offset settings
		// that keep the bevel lines sharp never reach the caller.
		var saved = graphics.Save();
		try
		{
			graphics.SmoothingMode = SmoothingMode.None;
			graphics.PixelOffsetMode = PixelOffsetMode.Default;
			// This is one pixel per 96 DPI, so 192 DPI gives 2. The outer ring pairs white with
			// dark grey and the inner ring pairs lighter greys, sunken swaps the light and dark
			// sides, and a ring is skipped once it no longer fits.
			var thickness = Math.Max(1, (int)Math.Round(dpi / 96f));
			for (var ring = 0; ring < 2; ++ring)
			{
				var offset = ring * thickness;
				var outer = Rectangle.Inflate(bounds, -offset, -offset);
				if (outer.Width <= thickness * 2)
					break;
				if (outer.Height <= thickness * 2)
					break;
				var light = ring == 0 ? Color.White : Color.FromArgb(223, 223, 223);
				var dark = ring == 0 ? Color.FromArgb(64, 64, 64) : Color.FromArgb(128, 128, 128);
				using var lightBrush = new SolidBrush(sunken ? dark : light);
				using var darkBrush = new SolidBrush(sunken ? light : dark);
				graphics.FillRectangle(lightBrush, outer.Left, outer.Top, outer.Width, thickness);
				graphics.FillRectangle(lightBrush, outer.Left, outer.Top, thickness, outer.Height);
				graphics.FillRectangle(
					 darkBrush, outer.Left, outer.Bottom - thickness, outer.Width, thickness);
				graphics.FillRectangle(
					 darkBrush, outer.Right - thickness, outer.Top, thickness, outer.Height);
			}
		}
		finally
		{
			graphics.Restore(saved);
		}
	}

	public static void Focus(
		 Graphics graphics, Rectangle bounds, Color text, Color background, int dpi)
	{
		// The margin is 4 px at 96 DPI and 8 px at 192 DPI, and never less than 3 px.
		var margin = Math.Max(3, (int)Math.Round(4 * dpi / 96f));
		var inner = Rectangle.Inflate(bounds, -margin, -margin);
		if (inner.Width > 0 && inner.Height > 0)
			ControlPaint.DrawFocusRectangle(graphics, inner, text, background);
	}

	public static void Progress(Graphics graphics, Rectangle bounds, ThemePalette palette,
		 int dpi, double ratio, bool rightToLeft)
	{
		Face(graphics, bounds, palette, dpi, true);
		var border = Math.Max(3, (int)Math.Round(3 * dpi / 96f));
		var track = Rectangle.Inflate(bounds, -border, -border);
		// The filled width is truncated, so a 100 px track at a ratio of 0.456 fills 45 px.
		// Right-to-left anchors the fill to the right edge.
		var width = (int)(Math.Max(0, track.Width) * Math.Clamp(ratio, 0, 1));
		if (track.Height <= 0 || width <= 0)
			return;
		if (rightToLeft)
			track.X = track.Right - width;
		using var brush = new SolidBrush(palette.Accent);
		graphics.FillRectangle(brush, track.X, track.Y, width, track.Height);
	}
}
