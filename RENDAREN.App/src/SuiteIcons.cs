using System.Drawing.Drawing2D;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>Module icons for the suite window: hand-drawn, open glyphs.</summary>
internal static class SuiteIcons {
	/// <summary>Dynamically registered module icons (category → source bitmap).</summary>
	private static readonly Dictionary<string, Bitmap> modules = new();

	/// <summary>Scaled copies cache, keyed by <c>(category, size)</c>.</summary>
	private static readonly Dictionary<(string category, int size), Bitmap> cache = [];

	/// <summary>True when <paramref name="category"/> is a built-in module whose icon cannot be overridden
	/// (<see cref="RENDAREN.Core.ToolCategories"/>); a community manifest cannot claim one either.</summary>
	public static bool IsBuiltIn(string category)
		=> RENDAREN.Core.ToolCategories.IsBuiltIn(category);

	/// <summary>Registers (or replaces) the icon for a community module, passed exactly as the manifest's optional
	/// <c>icon</c> field supplies it: a base64 PNG. Returns <see langword="false"/> for a built-in module (reserved, so a
	/// community icon can never displace one) or an unreadable PNG, leaving any existing icon untouched. Scaling to the
	/// requested size happens when the icon is fetched (<see cref="Get"/>).</summary>
	public static bool Register(string category, byte[] png)
	{
		if (IsBuiltIn(category))
			return false;

		Bitmap? icon = ToolIcons.FromPng(png);
		if (icon is null)
			return false;

		modules[category] = icon;

		// Drop any cached rendering of this icon so the next draw picks up the new image.
		foreach ((string Category, int) key in cache.Keys.Where(k => k.category == category).ToArray())
			cache.Remove(key);

		return true;
	}

	/// <summary>Forgets a community module's icon, falling back to the uniform placeholder. A no-op for a built-in module.</summary>
	public static void Unregister(string category)
	{
		if (IsBuiltIn(category))
			return;

		modules.Remove(category);

		foreach ((string Category, int) key in cache.Keys.Where(k => k.category == category).ToArray())
			cache.Remove(key);
	}

	/// <summary>Returns a cached or freshly drawn icon of the requested side.</summary>
	public static Image Get(string category, int size = 64)
	{
		// A token-coloured raster from the suite's icon pack wins and is used as is.
		if (ThemeIcons.Get(ThemeIcons.Category(category), size) is { } token)
			return token;

		if (cache.TryGetValue((category, size), out Bitmap? cached))
			return cached;

		// A module's own icon, scaled to the requested size and cached under that size.
		if (modules.TryGetValue(category, out Bitmap? module))
			return cache[(category, size)] = RendarenIcons.Scale(module, size);

		// A neutral placeholder for any future category without a bespoke icon yet.
		Bitmap bitmap = new(size, size);
		using Graphics g = Graphics.FromImage(bitmap);
		g.SmoothingMode = SmoothingMode.AntiAlias;
		g.ScaleTransform(size / 64f, size / 64f);

		using LinearGradientBrush fill = new(new Rectangle(0, 0, 64, 64), Color.FromArgb(58, 198, 252), Color.FromArgb(0, 78, 173), 55);
		using LinearGradientBrush shell = new(new Rectangle(0, 0, 64, 64), Color.FromArgb(204, 214, 225), Color.FromArgb(89, 101, 115), 70);
		using Pen edge = new(Color.FromArgb(72, 99, 129), 2f);

		switch (RENDAREN.Core.ToolCategories.Key(category))
		{
			case "system":
				using (SolidBrush dark = new(Color.FromArgb(82, 94, 106)))
				{
					g.FillRectangle(dark, 28, 44, 8, 10);
					using GraphicsPath barefoot = RENDAREN.UI.WinForms.ThemePainter.RoundedPath(new RectangleF(18, 53, 28, 4), 2);
					g.FillPath(dark, barefoot);
				}
				using (GraphicsPath monitor = RENDAREN.UI.WinForms.ThemePainter.RoundedPath(new RectangleF(5, 9, 54, 37), 3))
				{
					g.FillPath(shell, monitor);
					g.DrawPath(edge, monitor);
				}
				g.FillRectangle(fill, 8, 12, 48, 30);
				break;
			case "devices":
				g.FillRectangle(shell, 15, 5, 34, 24);
				using (SolidBrush screen = new(Color.FromArgb(242, 247, 252)))
					g.FillRectangle(screen, 19, 9, 26, 17);
				using (GraphicsPath stand = RENDAREN.UI.WinForms.ThemePainter.RoundedPath(new RectangleF(5, 24, 54, 29), 6))
				{
					g.FillPath(shell, stand);
					g.DrawPath(edge, stand);
				}
				g.FillRectangle(Brushes.WhiteSmoke, 17, 41, 30, 18);
				g.DrawRectangle(edge, 17, 41, 30, 18);
				g.FillEllipse(Brushes.LightSkyBlue, 11, 30, 5, 5);
				g.DrawLine(Pens.SlateGray, 22, 47, 42, 47);
				g.DrawLine(Pens.SlateGray, 22, 52, 42, 52);
				break;
			case "apps":
				(int X, int Y, Color Start, Color End)[] tiles =
				[
					(6, 6, Color.FromArgb(79, 157, 247), Color.FromArgb(30, 111, 217)),
					(34, 6, Color.FromArgb(60, 207, 182), Color.FromArgb(17, 156, 138)),
					(6, 34, Color.FromArgb(255, 183, 74), Color.FromArgb(240, 138, 28)),
					(34, 34, Color.FromArgb(165, 139, 255), Color.FromArgb(115, 83, 224))
				];
				for (int i = 0; i < tiles.Length; i++)
				{
					(int x, int y, Color start, Color end) = tiles[i];
					using GraphicsPath tile = RENDAREN.UI.WinForms.ThemePainter.RoundedPath(new RectangleF(x, y, 24, 24), 5);
					using LinearGradientBrush brush = new(new Rectangle(x, y, 24, 24), start, end, 90);
					g.FillPath(brush, tile);
				}
				break;
			case "network":
				using (LinearGradientBrush globe = new(new Rectangle(5, 5, 54, 54), Color.FromArgb(151, 231, 255), Color.FromArgb(72, 169, 244), 70))
					g.FillEllipse(globe, 5, 5, 54, 54);
				using (Pen cyan = new(Color.FromArgb(0, 109, 220), 3.5f))
				{
					g.DrawEllipse(cyan, 5, 5, 54, 54);
					g.DrawEllipse(cyan, 20, 5, 24, 54);
					g.DrawLine(cyan, 6, 23, 58, 23);
					g.DrawLine(cyan, 6, 41, 58, 41);
				}
				break;
			case "users":
				g.FillEllipse(fill, 20, 4, 25, 25);
				using (GraphicsPath body = new())
				{
					body.AddBezier(9, 60, 7, 28, 57, 28, 55, 60);
					body.CloseFigure();
					g.FillPath(fill, body);
				}
				break;
			case "security":
				using (GraphicsPath shield = new())
				{
					shield.AddLines([new Point(32, 3), new Point(57, 13), new Point(55, 36)]);
					shield.AddBezier(55, 36, 51, 47, 42, 55, 32, 61);
					shield.AddBezier(32, 61, 12, 49, 7, 39, 7, 13);
					shield.CloseFigure();
					g.FillPath(fill, shield);
				}
				using (SolidBrush shine = new(Color.FromArgb(50, 255, 255, 255)))
					g.FillPolygon(shine, [new Point(32, 4), new Point(8, 14), new Point(10, 34), new Point(32, 58)]);
				break;
			default:
				PointF[] gear = new PointF[48];
				for (int i = 0; i < gear.Length; i++)
				{
					double angle = 2 * Math.PI * i / gear.Length;
					int step = i % 6;
					float radius = step is 1 or 2 or 3 ? 29 : 23;
					gear[i] = new PointF(32 + (float)Math.Cos(angle) * radius, 32 + (float)Math.Sin(angle) * radius);
				}
				g.FillPolygon(shell, gear);
				g.DrawPolygon(edge, gear);
				g.FillEllipse(Brushes.WhiteSmoke, 22, 22, 20, 20);
				g.DrawEllipse(edge, 22, 22, 20, 20);
				break;
		}

		cache[(category, size)] = bitmap;
		return bitmap;
	}
}
