/*
 * Runs the process's own terminal as a full-screen text interface. Enter saves the tty settings,
 * switches to raw mode and sends the setup sequences and capability queries, and Leave undoes them
 * in reverse order. TryReadInput reads raw input through poll and read (or Console.ReadKey on
 * Windows) into a pending text buffer. Decode splits that buffer into key, mouse and
 * device-control events and passes every one to the probe object. Events are dequeued from the
 * queue that the constructor shares with that probe. Capabilities overlays whatever the probe has
 * reported on the environment-based detection.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace TextForms.Terminal;

/// <summary>The process's own terminal: a Unix tty in raw mode on the alternate screen with SGR mouse reporting.</summary>
public sealed class ConsoleTerminal : ITerminal
{
    private const string Escape = "\u001b";
    /// <summary>
    /// Detected once, from environment variables, when the terminal is constructed.
    /// </summary>
    private readonly TerminalCapabilities _detected =
        TerminalCapabilities.Detect(Environment.GetEnvironmentVariable, OperatingSystem.IsWindows());
    private readonly Queue<InputEvent> _input = new();
    private readonly XtGetTcap _tcap;
    private readonly Stream _output = Console.OpenStandardOutput();
    /// <summary>
    /// A stateful decoder keeps a UTF-8 sequence split across two reads, so its remaining bytes
    /// combine with the next read.
    /// </summary>
    private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// Characters read but not yet turned into events, such as an escape sequence whose tail has
    /// not arrived.
    /// </summary>
    private readonly StringBuilder _pending = new();
    private readonly byte[] _readBuffer = new byte[4096];
    private readonly char[] _charBuffer = new char[4096];
    /// <summary>
    /// Set only when Enter actually changed the tty mode, so Leave restores only what it changed.
    /// </summary>
    private byte[]? _savedMode;

    /// <summary>Creates a terminal on standard input and output.</summary>
    public ConsoleTerminal() => _tcap = new XtGetTcap(TimeProvider.System, _input);

    /// <inheritdoc />
    public TerminalCapabilities Capabilities => _tcap.Capabilities switch
    {
        { ColorDepth: { } depth } probed => _detected with { ColorDepth = depth, Bell = probed.Bell ?? _detected.Bell, VirtualTerminal = true, Evidence = probed.Evidence },
        { Bell: { } bell } => _detected with { Bell = bell },
        _ => _detected,
    };

    /// <inheritdoc />
    public Size Size => WindowSize() is { } size && size.Columns > 0 && size.Rows > 0
        ? new Size(size.Columns, size.Rows)
        : new Size(80, 24);

    /// <inheritdoc />
    public Size? CellPixelSize => WindowSize() is { Columns: > 0, Rows: > 0, Width: > 0, Height: > 0 } size
        ? new Size(size.Width / size.Columns, size.Height / size.Rows)
        : null;

    /// <inheritdoc />
    public bool IsEntered { get; private set; }

    /// <inheritdoc />
    public void Enter()
    {
        // Without this guard, a second Enter would save the raw mode as the original and Leave
        // could not restore the real one.
        if (IsEntered) return;
        if (!OperatingSystem.IsWindows() && isatty(0) == 1)
        {
            // The termios structure is handled as opaque bytes, filled by tcgetattr and changed by
            // cfmakeraw.
            var mode = new byte[256];
            if (tcgetattr(0, mode) == 0)
            {
                // The copy is taken before cfmakeraw edits the buffer in place.
                _savedMode = (byte[])mode.Clone();
                cfmakeraw(mode);
                // Action 0 is TCSANOW, which applies the change at once.
                tcsetattr(0, 0, mode);
            }
        }
        IsEntered = true;
        // Alternate screen, hidden cursor, button and drag mouse reporting with SGR encoding, then
        // the capability queries, whose replies come back as input.
        Write(Escape + "[?1049h" + Escape + "[?25l" + Escape + "[?1000h" + Escape + "[?1002h" + Escape + "[?1006h" + XtGetTcap.Queries);
    }

    /// <inheritdoc />
    public void Leave()
    {
        if (!IsEntered) return;
        // Disables in reverse order and resets attributes before leaving the alternate screen.
        Write(Escape + "[?1006l" + Escape + "[?1002l" + Escape + "[?1000l" + Escape + "[0m" + Escape + "[?25h" + Escape + "[?1049l");
        if (_savedMode is not null) tcsetattr(0, 0, _savedMode);
        _savedMode = null;
        IsEntered = false;
    }

    /// <inheritdoc />
    public void Write(string data)
    {
        // Flushed on every call so that output reaches the terminal without waiting.
        var bytes = Encoding.UTF8.GetBytes(data);
        _output.Write(bytes, 0, bytes.Length);
        _output.Flush();
    }

    /// <inheritdoc />
    public bool RequestBell()
    {
        // Only an explicit false suppresses the bell, and an unknown (null) value still rings it.
        if (Capabilities.Bell == false) return false;
        Write("\a");
        return true;
    }

    /// <inheritdoc />
    public bool TryReadInput(TimeSpan timeout, [NotNullWhen(true)] out InputEvent? input)
    {
        // For example, a 100 ms timeout gives a deadline 100 ms after the current tick; each pass
        // waits only for what remains.
        long deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (true)
        {
            _tcap.Expire();
            if (_input.TryDequeue(out input)) return true;
            // If an escape arrives and nothing follows within 30 ms, the next pass calls
            // Decode(true), which turns the lone escape into the Escape key. When the time is used
            // up and nothing is pending, Read(0) still polls once before the method returns false.
            long remaining = Math.Max(0, deadline - Environment.TickCount64);
            // A lone escape waits briefly for the rest of its sequence.
            if (Read((int)(_pending.Length > 0 ? Math.Min(remaining, 30) : remaining))) Decode(false);
            else if (_pending.Length > 0) Decode(true);
            else if (remaining == 0) return false;
        }
    }

    private bool Read(int timeoutMilliseconds)
    {
        if (OperatingSystem.IsWindows())
        {
            // Windows sleeps through the whole timeout when no key is waiting and returns one
            // character per call.
            if (!Console.KeyAvailable) { Thread.Sleep(timeoutMilliseconds); return false; }
            _pending.Append(Console.ReadKey(true).KeyChar);
            return true;
        }
        // Event bit 1 is POLLIN, and the same bit in Revents confirms there is data to read.
        var poll = new PollFd { Fd = 0, Events = 1 };
        if (Poll(ref poll, 1, timeoutMilliseconds) <= 0 || (poll.Revents & 1) == 0) return false;
        // A count of 0 (end of input) or a negative count (error) is treated as nothing read.
        int count = read(0, _readBuffer, (IntPtr)_readBuffer.Length).ToInt32();
        if (count <= 0) return false;
        int chars = _decoder.GetChars(_readBuffer, 0, count, _charBuffer, 0);
        _pending.Append(_charBuffer, 0, chars);
        return true;
    }

    // Turns the pending characters into events; an unfinished sequence stays unless final is set.
    private void Decode(bool final)
    {
        // DecodeOne returns how many characters it consumed, and 0 means the sequence is
        // incomplete, so the rest stays pending.
        string text = _pending.ToString();
        int index = 0;
        while (index < text.Length)
        {
            int used = DecodeOne(text, index, final);
            if (used == 0) break;
            index += used;
        }
        _pending.Remove(0, index);
    }

    private int DecodeOne(string text, int start, bool final)
    {
        char first = text[start];
        if (first != '\u001b' && first != '\u0090')
        {
            _tcap.Push(Key(first));
            return 1;
        }
        // An escape at the very end may be the start of a sequence, so it waits unless final.
        if (start + 1 >= text.Length)
        {
            if (!final) return 0;
            _tcap.Push(new KeyInputEvent(ConsoleKey.Escape, first, 0));
            return 1;
        }
        char second = text[start + 1];
        // A device control string starts with the C1 byte or with ESC P, and ends with the
        // matching C1 terminator or ESC backslash. The consumed length includes the terminator,
        // and if final is set while no terminator has arrived, the remainder is passed on as it
        // is.
        if (first == '\u0090' || second == 'P')
        {
            // A device control string (an XTGETTCAP reply) goes to the probe character by character.
            int end = text.IndexOf(first == '\u0090' ? "\u009c" : "\u001b\\", start + 1, StringComparison.Ordinal);
            if (end < 0 && !final) return 0;
            int length = end < 0 ? text.Length - start : end - start + (first == '\u0090' ? 1 : 2);
            for (int i = 0; i < length; i++) _tcap.Push(new KeyInputEvent(0, text[start + i], 0));
            return length;
        }
        if (second is '[' or 'O')
        {
            int end = start + 2;
            while (end < text.Length && text[end] is >= '0' and <= '?' or ';' or '<') end++;
            if (end >= text.Length)
            {
                if (!final) return 0;
                // When final is set, the last character stands in as the final character.
                end = text.Length - 1;
            }
            string parameters = text.Substring(start + 2, end - start - 2);
            // A '<' after the bracket marks an SGR mouse report.
            if (second == '[' && parameters.StartsWith("<", StringComparison.Ordinal)) PushMouse(parameters.Substring(1), text[end]);
            else if (Special(second, parameters, text[end]) is { } key) _tcap.Push(key);
            return end - start + 1;
        }
        // Escape followed by a key is that key with Alt.
        var alt = Key(second);
        _tcap.Push(alt with { Modifiers = alt.Modifiers | ConsoleModifiers.Alt });
        return 2;
    }

    /// <summary>
    /// Enter, Tab and Backspace are matched before the range 1 to 26, which also contains their
    /// codes; the remaining control codes map to Ctrl plus a letter, so 0x03 becomes C with
    /// Control.
    /// </summary>
    private static KeyInputEvent Key(char character) => character switch
    {
        '\r' or '\n' => new(ConsoleKey.Enter, '\r', 0),
        '\t' => new(ConsoleKey.Tab, '\t', 0),
        '\u007f' or '\b' => new(ConsoleKey.Backspace, '\b', 0),
        '\u001b' => new(ConsoleKey.Escape, character, 0),
        '\0' => new(ConsoleKey.Spacebar, ' ', ConsoleModifiers.Control),
        >= '\u0001' and <= '\u001a' => new(ConsoleKey.A + character - 1, character, ConsoleModifiers.Control),
        >= 'a' and <= 'z' => new(ConsoleKey.A + character - 'a', character, 0),
        >= 'A' and <= 'Z' => new(ConsoleKey.A + character - 'A', character, ConsoleModifiers.Shift),
        >= '0' and <= '9' => new(ConsoleKey.D0 + character - '0', character, 0),
        ' ' => new(ConsoleKey.Spacebar, ' ', 0),
        _ => new(0, character, 0),
    };

    private static KeyInputEvent? Special(char introducer, string parameters, char final)
    {
        string[] fields = parameters.Split(';');
        // The number defaults to 1, and the modifier field is one more than a bit mask: 5 gives 4,
        // which is Control; 2 gives 1, which is Shift.
        int number = int.TryParse(fields[0], out int n) ? n : 1;
        int modifier = fields.Length > 1 && int.TryParse(fields[1], out int m) ? m - 1 : 0;
        var modifiers = (ConsoleModifiers)0;
        if ((modifier & 1) != 0) modifiers |= ConsoleModifiers.Shift;
        if ((modifier & 2) != 0) modifiers |= ConsoleModifiers.Alt;
        if ((modifier & 4) != 0) modifiers |= ConsoleModifiers.Control;
        // With '~', 15 gives F5, 17 gives F6 and 24 gives F12.
        ConsoleKey key = final switch
        {
            'A' => ConsoleKey.UpArrow, 'B' => ConsoleKey.DownArrow, 'C' => ConsoleKey.RightArrow, 'D' => ConsoleKey.LeftArrow,
            'H' => ConsoleKey.Home, 'F' => ConsoleKey.End, 'P' => ConsoleKey.F1, 'Q' => ConsoleKey.F2, 'R' => ConsoleKey.F3, 'S' => ConsoleKey.F4,
            'Z' => ConsoleKey.Tab,
            '~' => number switch
            {
                1 or 7 => ConsoleKey.Home, 2 => ConsoleKey.Insert, 3 => ConsoleKey.Delete, 4 or 8 => ConsoleKey.End,
                5 => ConsoleKey.PageUp, 6 => ConsoleKey.PageDown,
                >= 11 and <= 15 => ConsoleKey.F1 + number - 11, >= 17 and <= 21 => ConsoleKey.F6 + number - 17,
                23 or 24 => ConsoleKey.F11 + number - 23,
                _ => 0,
            },
            _ => 0,
        };
        // CSI Z is back-tab, reported as Shift+Tab.
        if (final == 'Z') modifiers |= ConsoleModifiers.Shift;
        // An unrecognised sequence yields null, but DecodeOne has still consumed it.
        return key == 0 ? null : new KeyInputEvent(key, key == ConsoleKey.Tab ? '\t' : '\0', modifiers);
    }

    // SGR mouse report: button;column;row, ending in M (press, motion) or m (release); columns and rows count from 1.
    private void PushMouse(string parameters, char final)
    {
        string[] fields = parameters.Split(';');
        // A malformed report is dropped.
        if (fields.Length < 3 || !int.TryParse(fields[0], out int code) || !int.TryParse(fields[1], out int x) || !int.TryParse(fields[2], out int y)) return;
        var position = new Point(x - 1, y - 1);
        // Bit 64 marks the wheel, and its low bit selects the direction: code 64 gives +1 and code
        // 65 gives -1.
        if ((code & 64) != 0)
        {
            _tcap.Push(new MouseInputEvent(position, MouseAction.Wheel, MouseButton.None, (code & 1) == 0 ? 1 : -1));
            return;
        }
        // The low two bits select the button, bit 32 marks motion, and a final 'm' marks a
        // release.
        var button = (code & 3) switch { 0 => MouseButton.Left, 1 => MouseButton.Middle, 2 => MouseButton.Right, _ => MouseButton.None };
        var action = final == 'm' ? MouseAction.Release : (code & 32) != 0 ? MouseAction.Drag : MouseAction.Press;
        _tcap.Push(new MouseInputEvent(position, action, button));
    }

    private (int Rows, int Columns, int Width, int Height)? WindowSize()
    {
        // Windows reports no pixel size, so CellPixelSize is null there.
        if (OperatingSystem.IsWindows()) return (Console.WindowHeight, Console.WindowWidth, 0, 0);
        var size = new ushort[4];
        // Request 0x5413 is Linux's TIOCGWINSZ on standard output, which fills rows, columns,
        // pixel width and pixel height in that order.
        return ioctl(1, (UIntPtr)0x5413, size) == 0 ? (size[0], size[1], size[2], size[3]) : null;
    }

    /// <summary>
    /// Sequential layout matches the native pollfd that poll reads and writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] private static extern int isatty(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, UIntPtr request, ushort[] size);
    [DllImport("libc", EntryPoint = "poll", SetLastError = true)] private static extern int Poll(ref PollFd fds, uint count, int timeout);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
}
