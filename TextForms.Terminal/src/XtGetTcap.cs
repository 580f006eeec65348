/*
 * Intercepts key events that form replies to XTGETTCAP capability queries, so they never reach the
 * application as typed keys, and folds recognised replies into Capabilities. Push holds keys that
 * start with ESC P or the single-character DCS introducer. It keeps them while they still match a
 * success or failure header and parses the payload once a string terminator arrives. Keys that
 * stop matching, or a partial header older than 50 ms, are released in order to Input. Replies
 * with no terminator within one second are dropped, and Expire applies these timeouts without new
 * input.
 */
using System.Globalization;
using System.Text;

namespace TextForms.Terminal;
sealed class XtGetTcap(TimeProvider time, Queue<InputEvent> input)
{
    internal const string Queries = "\x1bP+q436f\x1b\\\x1bP+q524742\x1b\\\x1bP+q62656c\x1b\\";
    private readonly List<InputEvent> _held = [];
    private readonly StringBuilder _text = new();
    private long _started;
    private bool _rgb;
    private readonly TimeProvider _time = time;
    internal Queue<InputEvent> Input { get; } = input;
    internal TerminalCapabilities Capabilities { get; private set; } = new() { Evidence = "XTGETTCAP" };

    internal void Push(InputEvent input)
    {
        Expire();
        // Non-key events and keys that cannot begin a reply pass straight through. A half-matched
        // header held before them is flushed first so key order is kept, while a confirmed reply
        // stays held.
        if (input is not KeyInputEvent { KeyChar: > (char)0 } key || _held.Count == 0 && key.KeyChar is not '\x1b' and not '\u0090')
        {
            if (!IsResponse()) Release();
            Input.Enqueue(input); return;
        }
        // Timing starts at the first held key, and Expire measures both timeouts from it.
        if (_held.Count == 0) _started = _time.GetTimestamp();
        _held.Add(input);
        _text.Append(key.KeyChar);
        string text = _text.ToString();
        string intro = text[0] == '\u0090' ? "\u0090" : "\x1bP";
        string success = intro + "1+r", failure = intro + "0+r";
        // The text is still a prefix of a header, for example ESC then P, so wait for more.
        if (success.StartsWith(text, StringComparison.Ordinal) || failure.StartsWith(text, StringComparison.Ordinal)) return;
        // The text has left both headers, so flush the earlier keys as typed input and re-run the
        // current key, which may itself open a new sequence.
        if (!text.StartsWith(success, StringComparison.Ordinal) && !text.StartsWith(failure, StringComparison.Ordinal))
        {
            _held.RemoveAt(_held.Count - 1);
            Release();
            Push(input);
            return;
        }
        // The terminator is either ESC backslash (length 2) or the single 0x9C (length 1), and
        // that length is trimmed off the payload. Failure replies are discarded with no effect.
        int terminator = text.EndsWith("\x1b\\", StringComparison.Ordinal) ? 2 : text.EndsWith('\u009c') ? 1 : 0;
        if (terminator != 0)
        {
            if (text.StartsWith(success, StringComparison.Ordinal)) Apply(text[success.Length..^terminator]);
            Clear(); return;
        }
        // Discards a reply that never terminates once it reaches 4096 keys.
        if (_held.Count >= 4096) Clear();
    }

    internal void Expire()
    {
        if (_held.Count == 0) return;
        bool response = IsResponse();
        // Confirmed replies get 1000 ms and are then dropped. Unconfirmed prefixes get only 50 ms,
        // so a lone Escape press reaches the application quickly.
        if (_time.GetElapsedTime(_started) < TimeSpan.FromMilliseconds(response ? 1000 : 50)) return;
        if (response) Clear(); else Release();
    }

    private bool IsResponse()
    {
        string text = _text.ToString();
        return text.StartsWith("\x1bP1+r", StringComparison.Ordinal) || text.StartsWith("\x1bP0+r", StringComparison.Ordinal)
            || text.StartsWith("\u00901+r", StringComparison.Ordinal) || text.StartsWith("\u00900+r", StringComparison.Ordinal);
    }

    private void Release() { foreach (var key in _held) Input.Enqueue(key); Clear(); }
    private void Clear() { _held.Clear(); _text.Clear(); }

    private void Apply(string payload)
    {
        // Each semicolon-separated entry is a hex-encoded ASCII name, optionally followed by '='
        // and a hex value. Entries with bad hex are skipped.
        foreach (string entry in payload.Split(';'))
        {
            int assignment = entry.IndexOf('=');
            string name, value;
            try
            {
                name = Encoding.ASCII.GetString(Convert.FromHexString(assignment < 0 ? entry : entry[..assignment]));
                value = assignment < 0 ? "" : Encoding.ASCII.GetString(Convert.FromHexString(entry[(assignment + 1)..]));
            }
            catch (FormatException) { continue; }
            // Any RGB value except "0" means direct color, and _rgb stops a later color count from
            // downgrading it. Otherwise a count maps down through thresholds, so 256 gives Ansi256
            // and 88 gives Ansi16. A bell entry counts only when its value is the BEL character.
            if (name == "RGB" && value != "0")
            {
                _rgb = true;
                Capabilities = Capabilities with { ColorDepth = TerminalColorDepth.TrueColor, VirtualTerminal = true, Evidence = "XTGETTCAP RGB" };
            }
            else if ((name == "Co" || name == "colors") && !_rgb && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int count) && count >= 0)
                Capabilities = Capabilities with { ColorDepth = count >= 1 << 24 ? TerminalColorDepth.TrueColor : count >= 256 ? TerminalColorDepth.Ansi256 : count >= 16 ? TerminalColorDepth.Ansi16 : count >= 8 ? TerminalColorDepth.Ansi8 : TerminalColorDepth.Monochrome, VirtualTerminal = true, Evidence = $"XTGETTCAP Co={count}" };
            else if ((name == "bel" || name == "bl") && value == "\a")
                Capabilities = Capabilities with { Bell = true, Evidence = Capabilities.Evidence + "; XTGETTCAP bel" };
        }
    }
}
