using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO.Compression;
using Svg;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// A position in the terminal's scrollable window: an absolute line (buffer order) and a column.
/// Absolute lines keep selection anchored when the terminal trims scrollback; trimmed lines are
/// clamped by the buffer.
/// </summary>
internal readonly record struct TerminalPosition(long Line, int Column) : IComparable<TerminalPosition>
{
    public int CompareTo(TerminalPosition other)
    {
        var line = Line.CompareTo(other.Line);
        return line != 0 ? line : Column.CompareTo(other.Column);
    }
}

/// <summary>
/// One cell's presentation. Colours use the shell's indexed format: -1 default, 0-15 ANSI,
/// 16-255 the xterm cube, 16777216+ an explicit RGB value packed as 24 bits.
/// </summary>
internal readonly record struct TerminalStyle(
    int Foreground = TerminalStyle.Default,
    int Background = TerminalStyle.Default,
    bool Bold = false,
    bool Underline = false,
    bool Inverse = false)
{
    public const int Default = -1;
    public const int Rgb = 16777216;

    public static readonly TerminalStyle Plain = new(Default, Default);
}

/// <summary>A single character with its presentation.</summary>
internal readonly record struct TerminalCell(char Glyph, TerminalStyle Style);

/// <summary>
/// The terminal's scrollable history: styled cells grouped by line (one per "\n"),
/// with control sequences feeding it applied rather than printed as text.
///
/// This only understands the escape sequences the RENDAREN console emits (SGR colours, carriage
/// return, backspace, cursor motion, erase) plus OSC strings such as window titles, which it
/// strips so they cannot print as literal text.
/// </summary>
internal sealed class TerminalBuffer
{
	private readonly List<List<TerminalCell>> lines = [new()];
	private TerminalStyle style = TerminalStyle.Plain;
	private Mode mode;
	private readonly StringBuilder parameters = new();

	/// <summary>Bumped on every change, so the control can tell its scrollbar to follow.</summary>
	internal int Version { get; private set; }

	/// <summary>How many lines of scrollback are kept.</summary>
	public int MaxLines { get; set; } = 2000;

	/// <summary>The absolute position of the first (oldest) line.</summary>
	public long FirstLine { get; private set; }

	public int Count => lines.Count;
	public int CursorColumn { get; private set; }
	public IReadOnlyList<TerminalCell> this[int index] => lines[index];

	/// <summary>The cell count of the given line, or zero for one the buffer no longer holds.</summary>
	public int LineLength(int index) => index >= 0 && index < lines.Count ? lines[index].Count : 0;

	/// <summary>Whether a connected shell has produced anything yet.</summary>
	public bool HasText => lines.Count > 1 || lines[0].Count > 0;

	public TerminalStyle Style => style;

	public void Clear()
	{
		Version++;
		FirstLine += lines.Count;
		lines.Clear();
		lines.Add([]);
		CursorColumn = 0;
		style = TerminalStyle.Plain;
		mode = Mode.Text;
	}

	public void Write(string text)
	{
		Version++;
		foreach (var c in text)
		{
			switch (mode)
			{
				case Mode.Escape:
					mode = c switch
					{
						'[' => Mode.Csi,
						']' => Mode.Osc,

						// A single character sequence this buffer has nothing to do with.
						_ => Mode.Text
					};
					parameters.Clear();
					continue;

				case Mode.Csi:
					if (c is >= '@' and <= '~')
					{
						Csi(c);
						mode = Mode.Text;
					}
					else
					{
						parameters.Append(c);
					}
					continue;

				case Mode.Osc:
					// Titles end with BEL or, more rarely, the string terminator. Either way
					// the content must not reach the text.
					if (c == '\u0007') mode = Mode.Text;
					else if (c == '\u001b') mode = Mode.OscEscape;
					continue;

				case Mode.OscEscape:
					mode = c == '\\' ? Mode.Text : Mode.Osc;
					continue;
			}

			switch (c)
			{
				case '\u001b':
					mode = Mode.Escape;
					break;

				case '\n':
					NewLine();
					break;

				case '\r':
					CursorColumn = 0;
					break;

				case '\b':
					CursorColumn = Math.Max(0, CursorColumn - 1);
					break;

				case '\t':
					do { Put(' '); } while (CursorColumn % 8 != 0);
					break;

				case >= ' ' and not '\u007f':
					Put(c);
					break;
			}
		}

		Trim();
	}

	private List<TerminalCell> Current => lines[^1];

	private void Put(char c)
	{
		var line = Current;

		// Cursor motion can leave the cursor past the line's end; the gap is padded with blanks.
		while (line.Count < CursorColumn)
		{
			line.Add(new TerminalCell(' ', TerminalStyle.Plain));
		}

		if (CursorColumn < line.Count)
		{
			line[CursorColumn] = new TerminalCell(c, style);
		}
		else
		{
			line.Add(new TerminalCell(c, style));
		}

		CursorColumn++;
	}

	private void NewLine()
	{
		lines.Add([]);
		CursorColumn = 0;
	}

	/// <summary>Drops the oldest lines beyond <see cref="MaxLines"/>.</summary>
	private void Trim()
	{
		var excess = lines.Count - MaxLines;
		if (excess <= 0) return;

		lines.RemoveRange(0, excess);
		FirstLine += excess;
	}

	/// <summary>
	/// Applies a control sequence: its parameters, then its final command character. Private
	/// mode sequences (ESC [ ? …) are ignored; they change state this buffer does not have.
	/// </summary>
	private void Csi(char command)
	{
		var raw = parameters.ToString();
		if (raw.StartsWith('?')) return;

		var values = raw.Split(';').Select(p => int.TryParse(p, out var v) ? v : -1).ToArray();

		// Absent and malformed parameters both take the command's default.
		int First(int fallback) => values.Length == 0 || values[0] < 0 ? fallback : values[0];

		switch (command)
		{
			case 'm':
				Sgr(values);
				break;

			case 'K':
				var line = Current;
				switch (First(0))
				{
					case 0 when CursorColumn < line.Count:
						line.RemoveRange(CursorColumn, line.Count - CursorColumn);
						break;

					case 1:
						for (var c = 0; c < Math.Min(CursorColumn + 1, line.Count); c++)
						{
							line[c] = new TerminalCell(' ', TerminalStyle.Plain);
						}
						break;

					case 2:
						line.Clear();
						break;
				}
				break;

			case 'J': // Erase the screen (all of it, for this buffer).
				if (First(0) is 2 or 3)
				{
					FirstLine += lines.Count - 1;
					lines.Clear();
					lines.Add([]);
					CursorColumn = 0;
				}
				break;

			case 'G': // Cursor to a column (1-based), which may be past the line's end.
				CursorColumn = Math.Max(0, First(1) - 1);
				break;

			case 'C':
				CursorColumn += Math.Max(1, First(1));
				break;

			case 'D':
				CursorColumn = Math.Max(0, CursorColumn - Math.Max(1, First(1)));
				break;
		}
	}

	/// <summary>
	/// Applies SGR styling: attributes, the standard and bright colours, and the extended
	/// indexed and RGB colours.
	/// </summary>
	private void Sgr(int[] values)
	{
		if (values.Length == 0)
		{
			style = TerminalStyle.Plain;
			return;
		}

		for (var i = 0; i < values.Length; i++)
		{
			var value = values[i] < 0 ? 0 : values[i];
			switch (value)
			{
				case 0: style = TerminalStyle.Plain; break;
				case 1: style = style with { Bold = true }; break;
				case 4: style = style with { Underline = true }; break;
				case 7: style = style with { Inverse = true }; break;
				case 22: style = style with { Bold = false }; break;
				case 24: style = style with { Underline = false }; break;
				case 27: style = style with { Inverse = false }; break;

				case >= 30 and <= 37: style = style with { Foreground = value - 30 }; break;
				case 39: style = style with { Foreground = TerminalStyle.Default }; break;
				case >= 40 and <= 47: style = style with { Background = value - 40 }; break;
				case 49: style = style with { Background = TerminalStyle.Default }; break;
				case >= 90 and <= 97: style = style with { Foreground = value - 82 }; break;
				case >= 100 and <= 107: style = style with { Background = value - 92 }; break;

				case 38 or 48:
					// 38;5;n or 38;2;r;g;b — the extended colour, in terms the shell emits.
					int color;
					if (i + 2 < values.Length && values[i + 1] == 5)
					{
						color = Math.Clamp(values[i + 2], 0, 255);
						i += 2;
					}
					else if (i + 4 < values.Length && values[i + 1] == 2)
					{
						color = TerminalStyle.Rgb
							| Math.Clamp(values[i + 2], 0, 255) << 16
							| Math.Clamp(values[i + 3], 0, 255) << 8
							| Math.Clamp(values[i + 4], 0, 255);
						i += 4;
					}
					else
					{
						i = values.Length;
						break;
					}

					style = value == 38 ? style with { Foreground = color } : style with { Background = color };
					break;
			}
		}
	}

	/// <summary>The text between two positions, lines separated by CRLF.</summary>
	public string Text(TerminalPosition from, TerminalPosition to)
	{
		var text = new StringBuilder();
		for (var line = Math.Max(from.Line, FirstLine); line <= to.Line && line < FirstLine + lines.Count; line++)
		{
			var cells = lines[(int)(line - FirstLine)];
			var start = line == from.Line ? Math.Min(from.Column, cells.Count) : 0;
			var end = line == to.Line ? Math.Min(to.Column, cells.Count) : cells.Count;

			var row = new StringBuilder();
			for (var c = start; c < end; c++)
			{
				row.Append(cells[c].Glyph);
			}

			// Trailing cell padding is not part of the text.
			text.Append(row.ToString().TrimEnd());
			if (line < to.Line && line + 1 < FirstLine + lines.Count)
			{
				text.Append("\r\n");
			}
		}

		return text.ToString();
	}

	/// <summary>
	/// The word at a position — letters, digits, and the punctuation a path, refinement or
	/// address is made of — for double-click selection.
	/// </summary>
	public (TerminalPosition Start, TerminalPosition End) Word(TerminalPosition at)
	{
		static bool Part(char c) => char.IsLetterOrDigit(c) || c is '.' or '/' or '\\' or '-' or '_' or ':' or '[' or ']' or '%' or '@';

		var cells = lines[(int)Math.Clamp(at.Line - FirstLine, 0, lines.Count - 1)];
		var at_ = Math.Min(at.Column, Math.Max(0, cells.Count - 1));

		if (cells.Count == 0 || !Part(cells[at_].Glyph))
		{
			var empty = at with { Column = Math.Min(at.Column + 1, cells.Count) };
			return (at, empty);
		}

		var start = at_;
		var end = at_ + 1;
		while (start > 0 && Part(cells[start - 1].Glyph)) start--;
		while (end < cells.Count && Part(cells[end].Glyph)) end++;

		// A trailing sentence point is almost always the line's full stop rather than part
		// of the word — 'http://host:port/path.' wants its period left out, while an IP
		// address or a version number's internal points stay in.
		while (end > start + 1 && cells[end - 1].Glyph is '.' or ':')
		{
			end--;
		}

		return (at with { Column = start }, at with { Column = end });
	}

	private enum Mode { Text, Escape, Csi, Osc, OscEscape }
}
