/*
 * Draws into a ScreenBuffer through a Canvas and presents it with AnsiRenderer to a
 * ScriptedTerminal, then checks the exact escape sequences written. The first frame clears the
 * screen and paints every cell, an unchanged frame writes nothing, and a later frame writes only
 * the changed cell. A second test checks how one RGB colour is lowered to each colour depth.
 */
using System.Drawing;
using TextForms.Terminal;
using Xunit;

public class AnsiRenderingTests
{
    private static readonly CellStyle Plain = new(TerminalColor.White, TerminalColor.Blue);

    [Fact]
    public void SmallScreenRendersAsAnsiAndRedrawsOnlyChanges()
    {
        var terminal = new ScriptedTerminal(6, 3);
        var screen = new ScreenBuffer(6, 3);
        var canvas = new Canvas(screen);
        canvas.DrawBox(new Rectangle(0, 0, 6, 3), BoxStyle.Single, Plain);
        canvas.DrawText(1, 1, "Hi".AsSpan(), Plain with { Attributes = TextAttributes.Bold });
        var renderer = new AnsiRenderer(terminal);

        // The third argument is the cursor cell: Point(3, 1) is written as the 1-based position
        // "2;4H" and the cursor is shown.
        renderer.Present(screen, Point.Empty, new Point(3, 1));
        string first = terminal.Output.ToString();
        Assert.Contains("\u001b[2J", first);
        Assert.Contains("\u001b[1;1H\u001b[0;37;44m┌────┐", first);
        Assert.Contains("\u001b[0;1;37;44mHi", first);
        Assert.EndsWith("\u001b[2;4H\u001b[?25h\u001b[?2026l", first);

        terminal.Output.Clear();
        renderer.Present(screen, Point.Empty, new Point(3, 1));
        Assert.Equal("", terminal.Output.ToString());

        canvas.Set(2, 1, 'o', Plain);
        renderer.Present(screen, Point.Empty, null);
        // With a null cursor the cursor stays hidden, and only cell (2, 1) is sent, as 1-based
        // "2;3H", before the synchronized update ends.
        Assert.Equal("\u001b[?2026h\u001b[?25l\u001b[2;3H\u001b[0;37;44mo\u001b[0m\u001b[?25l\u001b[?2026l", terminal.Output.ToString());
    }

    [Theory]
    [InlineData(TerminalColorDepth.TrueColor, "38;2;255;128;0")]
    [InlineData(TerminalColorDepth.Ansi256, "38;5;208")]
    [InlineData(TerminalColorDepth.Ansi16, "0;33;49m")]
    [InlineData(TerminalColorDepth.Monochrome, "\u001b[0mX")]
    public void RgbFallsBackToTheTerminalsColorDepth(TerminalColorDepth depth, string expected)
    {
        var terminal = new ScriptedTerminal(1, 1);
        var screen = new ScreenBuffer(1, 1);
        screen.Set(0, 0, new Cell('X', new CellStyle(TerminalColor.Rgb(255, 128, 0), TerminalColor.Default)));
        new AnsiRenderer(terminal) { ColorDepth = depth }.Present(screen, Point.Empty, null);
        Assert.Contains(expected, terminal.Output.ToString());
    }
}
