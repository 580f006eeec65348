/*
 * Shows a list of findings, each drawn as a level symbol, wrapped text, optional muted evidence
 * and an optional underlined action link. Show stores the findings and calls Measure, which sets
 * Height to fit them. OnPaint then draws them with the same spacing and rebuilds links, the
 * rectangles the mouse handlers test for the hand cursor and for clicks. Measure and OnPaint must
 * add the same gaps (2, 3 and 6 logical px per item, plus 10 at the top and bottom), or the drawn
 * content will not fit the height.
 */
using System.Linq;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public sealed record RendarenFinding(RendarenFindingLevel Level, string Text, string? Evidence = null, string? Action = null, object? Tag = null);

/// <summary>A drawn block of level-colored findings with underlined action links.</summary>
public sealed class RendarenFindingsPanel : Panel, IPaletteAware
{
	/// <summary>
	/// Raised only for a left click on an action link; it passes the finding that was clicked.
	/// </summary>
	public event Action<RendarenFinding>? ActionClicked;
	ThemePalette palette = ThemeResolver.LoadActive().WithBaseColors();
	IReadOnlyList<RendarenFinding> items = Array.Empty<RendarenFinding>();
	/// <summary>
	/// Rebuilt on every paint, so clicks match only the links drawn last.
	/// </summary>
	readonly List<(Rectangle Link, RendarenFinding Finding)> links = new();

	public RendarenFindingsPanel() { DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true); }
	public IReadOnlyList<RendarenFinding> Findings => items;
	/// <summary>Empty collections collapse the control so no orphan Border gap remains.</summary>
	public void Show(IEnumerable<RendarenFinding> findings)
	{
		RendarenFinding[] next = findings.ToArray();
		// Records compare by value, so an identical list skips re-measuring and redrawing.
		if (items.SequenceEqual(next)) return; // refresh tick: no flicker/height churn
		items = next;
		Measure();
		Invalidate();
	}

	int P(int logical) => this.LogicalToDeviceUnits(logical);
	int Inset => P(12);
	/// <summary>
	/// Text is indented by the width of the warning glyph plus 8px, so wrapped lines line up after
	/// the symbol.
	/// </summary>
	int Indent => TextRenderer.MeasureText("⚠", Font, Size.Empty, TextFormatFlags.NoPadding).Width + P(8);
	/// <summary>
	/// Kept to at least 100 logical px, so a very narrow panel still wraps into measurable lines.
	/// </summary>
	int TextWidth => Math.Max(P(100), ClientSize.Width - Inset * 2 - Indent);

	/// <summary>Sets the height to fit the current text, evidence and action lines.</summary>
	public void Measure()
	{
		int width = TextWidth, height = 0;
		foreach (RendarenFinding item in items)
		{
			height += TextRenderer.MeasureText(item.Text, Font, new Size(width, 0), TextFormatFlags.WordBreak).Height;
			if (item.Evidence is not null) height += TextRenderer.MeasureText(item.Evidence, Font, new Size(width, 0), TextFormatFlags.WordBreak).Height + P(2);
			if (item.Action is not null) height += TextRenderer.MeasureText(item.Action, Font, new Size(width, 0), TextFormatFlags.WordBreak).Height + P(3);
			height += P(6);
		}
		// A panel with no findings gets height 0. Otherwise 10px of padding is added above and
		// below the items.
		Height = items.Count == 0 ? 0 : height + P(10) * 2;
	}

	protected override void OnSizeChanged(EventArgs e)
	{
		base.OnSizeChanged(e);
		// A width change alters the wrapping, so the height is worked out again. BeginInvoke runs
		// Measure after this handler returns, because Measure itself sets Height.
		if (items.Count > 0 && IsHandleCreated) BeginInvoke(new Action(Measure));
	}

	protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Measure(); }

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		links.Clear();
		Color secondary = palette.Muted;
		int y = P(10), width = TextWidth, indent = Indent;
		foreach (RendarenFinding item in items)
		{
			// Problem uses Danger and Notice uses Warning; any other level uses Info.
			Color tone = item.Level switch { RendarenFindingLevel.Problem => palette.Danger, RendarenFindingLevel.Notice => palette.Warning, _ => palette.Info };
			// Only Information gets the ⓘ symbol; every other level gets ⚠.
			string symbol = item.Level == RendarenFindingLevel.Information ? "ⓘ" : "⚠";
			TextRenderer.DrawText(e.Graphics, symbol, Font, new Point(Inset, y), tone, TextFormatFlags.NoPadding);
			Size textHeight = TextRenderer.MeasureText(item.Text, Font, new Size(width, 0), TextFormatFlags.WordBreak);
			TextRenderer.DrawText(e.Graphics, item.Text, Font, new Rectangle(Inset + indent, y, width, textHeight.Height), tone, TextFormatFlags.WordBreak);
			y += textHeight.Height;
			if (item.Evidence is not null)
			{
				Size evidenceHeight = TextRenderer.MeasureText(item.Evidence, Font, new Size(width, 0), TextFormatFlags.WordBreak);
				TextRenderer.DrawText(e.Graphics, item.Evidence, Font, new Rectangle(Inset + indent, y + P(2), width, evidenceHeight.Height), secondary, TextFormatFlags.WordBreak);
				y += evidenceHeight.Height + P(2);
			}
			if (item.Action is not null)
			{
				Size size = TextRenderer.MeasureText(item.Action, Font, new Size(width, 0), TextFormatFlags.WordBreak);
				// The hit rectangle is only as wide as the measured action text, capped at the
				// text width, so clicks to the right of a short link are ignored.
				Rectangle rect = new(Inset + indent, y + P(3), Math.Min(width, size.Width), size.Height);
				using Font underline = new(Font, FontStyle.Underline);
				TextRenderer.DrawText(e.Graphics, item.Action, underline, new Rectangle(rect.X, rect.Y, width, rect.Height), LinkColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
				links.Add((rect, item));
				y += size.Height + P(3);
			}
			y += P(6);
		}
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		Cursor = links.Any(l => l.Link.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
	}

	protected override void OnMouseClick(MouseEventArgs e)
	{
		base.OnMouseClick(e);
		// Only the first link under the point counts, and only if its finding has an Action.
		if (e.Button == MouseButtons.Left && links.FirstOrDefault(l => l.Link.Contains(e.Location)) is { Finding.Action: not null } hit)
			ActionClicked?.Invoke(hit.Finding);
	}

	static Color Blend(Color a, Color b, float amount) => Color.FromArgb(255, (int)(a.R + ((b.R - a.R) * amount)), (int)(a.G + ((b.G - a.G) * amount)), (int)(a.B + ((b.B - a.B) * amount)));
	public Color LinkColor { get; set; } = ThemeResolver.LoadActive().Accent;
	/// <summary>
	/// Applying a palette replaces any LinkColor set before with the palette's accent.
	/// </summary>
	public void ApplyPalette(ThemePalette value) { palette = value.WithBaseColors(); LinkColor = palette.Accent; Invalidate(); }
}
