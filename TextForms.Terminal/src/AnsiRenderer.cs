/*
 * Keeps a copy of what the terminal last showed and, on each Present call, sends only the cells
 * that differ from it, as ANSI escape sequences in a single Write. Present reads a terminal-sized
 * viewport of the screen buffer and moves the terminal cursor only when a changed cell does not
 * directly follow the last one written. It re-sends style codes only when the style changes. A
 * change of terminal size or effective color depth clears the screen and redraws every cell.
 * AppendColor reduces colors to the effective depth, using ToAnsi256 and ToAnsi16 for RGB colors.
 */
using System.Text;
using System.Drawing;

namespace TextForms.Terminal;

/// <summary>
/// 画面バッファの差分を ANSI エスケープシーケンスで端末へ出力します。
/// </summary>
public sealed class AnsiRenderer
{
	private readonly ITerminal _terminal;
	private const string Escape = "\u001b[";

	/// <summary>
	/// Row-major copy of the terminal: the cell at column x, row y is at y * width + x, for the
	/// width in _frontSize.
	/// </summary>
	private Cell[] _front = Array.Empty<Cell>();
	private Size _frontSize;
	private Point _cursorPosition = new Point(-1, -1);
	private bool _cursorVisible;
	private TerminalColorDepth? _lastColorDepth;

	/// <summary>
	/// TerminalColorDepth を取得または設定します。
	/// </summary>
	public TerminalColorDepth ColorDepth { get; set; } = TerminalColorDepth.Auto;

	/// <summary>
	/// AnsiRenderer を初期化します。
	/// </summary>
	/// <param name="terminal">terminal。</param>
	public AnsiRenderer(ITerminal terminal)
	{
		_terminal = terminal ?? throw new ArgumentNullException(nameof(terminal));
	}

	/// <summary>
	/// EffectiveColorDepth を取得します。
	/// </summary>
	public TerminalColorDepth EffectiveColorDepth
	{
		get
		{
			// An explicit ColorDepth wins; otherwise the terminal's reported depth is used,
			// falling back to Ansi16 when it reports none or reports Auto.
			return ColorDepth != TerminalColorDepth.Auto
	? ColorDepth
	: (_terminal.Capabilities.ColorDepth ?? TerminalColorDepth.Ansi16) is var depth && depth != TerminalColorDepth.Auto
	? depth
	: TerminalColorDepth.Ansi16;
		}
	}

	/// <summary>
	/// キャッシュを破棄します。
	/// </summary>
	public void Invalidate()
	{
		// An empty size never equals a positive terminal size, so the next Present reallocates the
		// copy and redraws everything.
		_frontSize = Size.Empty;
	}

	/// <summary>
	/// Present を実行します。
	/// </summary>
	/// <param name="screen">screen。</param>
	/// <param name="viewportOrigin">viewportOrigin。</param>
	/// <param name="cursor">cursor。</param>
	public void Present(ScreenBuffer screen, Point viewportOrigin, Point? cursor)
	{
		ArgumentNullException.ThrowIfNull(screen);

		var effectiveColorDepth = EffectiveColorDepth;
		// Cached cells were encoded for the old depth, so a depth change forces a full redraw.
		if (_lastColorDepth != effectiveColorDepth)
		{
			Invalidate();
			_lastColorDepth = effectiveColorDepth;
		}

		Size terminalSize = _terminal.Size;
		// With a zero-sized terminal nothing is written and all cached state is kept.
		if (terminalSize.Width <= 0 || terminalSize.Height <= 0) return;
		StringBuilder output = new();
		bool sizeChanged = terminalSize != _frontSize;
		if (sizeChanged)
		{
			_front = new Cell[terminalSize.Width * terminalSize.Height];
			_frontSize = terminalSize;
			// Resets attributes and clears the screen, since the new front array holds default
			// cells that match nothing on screen.
			output.Append(Escape).Append("0m").Append(Escape).Append("2J");
		}

		CellStyle? activeStyle = null;
		// Starting at -2 keeps x == cursorX + 1 false for the first changed cell at column 0, so
		// that cell is always positioned.
		int cursorX = -2;
		int cursorY = -1;
		for (int y = 0; y < terminalSize.Height; y++)
		{
			for (int x = 0; x < terminalSize.Width; x++)
			{
				Cell cell = screen[viewportOrigin.X + x, viewportOrigin.Y + y];
				// Control characters become spaces before the comparison, so they can never be
				// written raw.
				if (char.IsControl(cell.Character)) cell = cell with { Character = ' ' };
				ref Cell frontCell = ref _front[y * terminalSize.Width + x];
				if (frontCell == cell) continue;
				frontCell = cell;
				// Writing a character advances the terminal cursor one column. Changes at columns
				// 3, 4 and 6 of a row therefore need only two positioning sequences.
				if (y != cursorY || x != cursorX + 1)
				{
					AppendCursorPosition(output, x, y);
				}

				if (activeStyle != cell.Style)
				{
					AppendStyle(output, cell.Style);
					activeStyle = cell.Style;
				}

				output.Append(cell.Character);
				cursorX = x;
				cursorY = y;
			}
		}

		// A non-null activeStyle means at least one cell was written, and the trailing reset
		// returns the terminal to default attributes.
		bool styleChanged = activeStyle.HasValue;
		if (styleChanged) output.Append(Escape).Append("0m");
		Point? visibleCursor = null;
		if (cursor is { } logicalCursor)
		{
			// Converts the cursor into terminal coordinates; a cursor outside the terminal is
			// hidden.
			Point localCursor = new Point(logicalCursor.X - viewportOrigin.X, logicalCursor.Y - viewportOrigin.Y);
			if (localCursor.X >= 0 &&
	localCursor.Y >= 0 &&
	localCursor.X < terminalSize.Width &&
	localCursor.Y < terminalSize.Height)
			{
				visibleCursor = localCursor;
			}
		}

		if (visibleCursor is { } targetCursor)
		{
			// Writing cells or clearing the screen moves the terminal cursor, so it must be placed
			// again even if its target did not change.
			if (styleChanged || sizeChanged || !_cursorVisible || targetCursor != _cursorPosition)
			{
				AppendCursorPosition(output, targetCursor.X, targetCursor.Y);
				output.Append(Escape).Append("?25h");
			}

			_cursorVisible = true;
			_cursorPosition = targetCursor;
		}
		else if (_cursorVisible || sizeChanged)
		{
			output.Append(Escape).Append("?25l");
			_cursorVisible = false;
		}

		if (output.Length == 0) return;
		if (styleChanged)
		{
			// Wraps the frame in private mode 2026 and hides the cursor at the start. With no
			// visible cursor, that hide remains in effect.
			output.Insert(0, "\u001b[?2026h\u001b[?25l");
			if (visibleCursor is null) _cursorVisible = false;
			output.Append(Escape).Append("?2026l");
		}

		_terminal.Write(output.ToString());
	}

	private static void AppendCursorPosition(StringBuilder output, int x, int y)
	{
		// ANSI positions are 1-based row;column, so (0,0) becomes ESC[1;1H.
		output.Append(Escape).Append(y + 1).Append(';').Append(x + 1).Append('H');
	}

	private void AppendStyle(StringBuilder output, CellStyle style)
	{
		// Each style starts with 0 so attributes from the previous style do not carry over.
		output.Append(Escape).Append('0');
		if ((style.Attributes & TextAttributes.Bold) != 0) output.Append(";1");
		if ((style.Attributes & TextAttributes.Italic) != 0) output.Append(";3");
		if ((style.Attributes & TextAttributes.Underline) != 0) output.Append(";4");
		if ((style.Attributes & TextAttributes.Inverse) != 0) output.Append(";7");
		if ((style.Attributes & TextAttributes.Strikeout) != 0) output.Append(";9");

		AppendColor(output, style.Foreground, false);
		AppendColor(output, style.Background, true);
		output.Append('m');
	}

	private void AppendColor(StringBuilder output, TerminalColor color, bool background)
	{
		if (EffectiveColorDepth == TerminalColorDepth.Monochrome) return;
		switch (color.Kind)
		{
			case TerminalColorKind.Default:
				output.Append(background ? ";49" : ";39");
				break;
			case TerminalColorKind.Ansi16:
				AppendPaletteColor(output, color.AnsiIndex, background);
				break;
			default:
				if (EffectiveColorDepth == TerminalColorDepth.TrueColor)
				{
					output.Append(background ? ";48;2;" : ";38;2;").Append(color.R).Append(';')
	.Append(color.G).Append(';').Append(color.B);
				}
				else if (EffectiveColorDepth == TerminalColorDepth.Ansi256)
				{
					output.Append(background ? ";48;5;" : ";38;5;").Append(ToAnsi256(color.R, color.G, color.B));
				}
				else
				{
					AppendPaletteColor(output, ToAnsi16(color.R, color.G, color.B), background);
				}

				break;
		}
	}

	private void AppendPaletteColor(StringBuilder output, int index, bool background)
	{
		// Ansi8 folds bright indices 8–15 onto 0–7.
		if (EffectiveColorDepth == TerminalColorDepth.Ansi8) index %= 8;
		// A foreground index of 9 gives 91, and a background index of 3 gives 43.
		int code = index < 8
	? (background ? 40 : 30) + index
	: (background ? 100 : 90) + index - 8;
		output.Append(';').Append(code);
	}

	internal static int ToAnsi256(byte r, byte g, byte b)
	{
		static int ToCubeLevel(byte value)
			=> value < 48 ? 0 : value < 115 ? 1 : ((value - 35) / 40);
		// Equal channels use the gray ramp 232–255. For r = 128, (120 / 247) * 24 rounds to 12,
		// giving 244.
		if (r == g && g == b)
		{
			if (r < 8) return 16;
			if (r > 248) return 231;
			return 232 + (int)Math.Round((r - 8) / 247.0 * 24);
		}

		return 16 + 36 * ToCubeLevel(r) + 6 * ToCubeLevel(g) + ToCubeLevel(b);
	}

	internal static int ToAnsi16(byte r, byte g, byte b)
	{
		// Picks the palette entry with the smallest squared RGB distance. On a tie, the earlier
		// index is kept.
		int best = 0;
		int bestDistance = int.MaxValue;
		var palette = TerminalColor.VgaPalette;
		for (int i = 0; i < palette.Length; i++)
		{
			int dr = r - palette[i].Item1;
			int dg = g - palette[i].Item2;
			int db = b - palette[i].Item3;
			int distance = dr * dr + dg * dg + db * db;
			if (distance < bestDistance)
			{
				bestDistance = distance;
				best = i;
			}
		}

		return best;
	}
}
