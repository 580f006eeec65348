/*
 * Scrolls a multiline TextBox so the given line and column sit at its top-left, through
 * TextBoxPresenter when a TerminalSession is attached, otherwise by sending Win32 edit-control
 * messages to its window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TextForms.Presenters;

namespace TextForms;

/// <summary>
/// Moves the content of any multiline TextBox by complete lines.
/// </summary>
public static class TextBoxViewport {
    private const uint EmGetFirstVisibleLine = 206;
    private const uint EmLineScroll = 182;
    private const uint WmHScroll = 276;
    private const int SbLeft = 6;

    public static void ScrollTo(TextBox textBox, int firstLine, int firstColumn = 0) {
        ArgumentNullException.ThrowIfNull(textBox);
        ObjectDisposedException.ThrowIf(textBox.IsDisposed, textBox);
        ArgumentOutOfRangeException.ThrowIfNegative(firstLine);
        ArgumentOutOfRangeException.ThrowIfNegative(firstColumn);
        if(!textBox.Multiline) throw new ArgumentException("A multiline TextBox is required.", nameof(textBox));

        // Boxes bound to a TerminalSession are scrolled by TextBoxPresenter instead of by native
        // messages.
        if(TerminalSession.FindFor(textBox) is not null) {
            TextBoxPresenter.ScrollTo(textBox, firstLine, firstColumn);
            return;
        }

        var window = textBox.Handle;
        int current = (int)SendMessage(window, EmGetFirstVisibleLine, 0, 0);
        // Scrolling fully left first makes firstColumn an absolute column rather than an offset.
        SendMessage(window, WmHScroll, SbLeft, 0);
        SendMessage(window, EmLineScroll, firstColumn, firstLine - current);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, uint message, nint wParam, nint lParam);
}
