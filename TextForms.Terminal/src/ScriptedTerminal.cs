using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Drawing;

namespace TextForms.Terminal;
/// <summary>Deterministic input/output terminal for tests and embedding examples.</summary>
public sealed class ScriptedTerminal : ITerminal
{
    private readonly Queue<InputEvent> _input = new();
    private int _emptyReads;
    /// <inheritdoc />
    public TerminalCapabilities Capabilities { get; set; } = new()
    {
        ColorDepth = TerminalColorDepth.TrueColor,
        VirtualTerminal = true,
        Mouse = true,
        Bell = true,
        Evidence = "Scripted terminal"
    };
    /// <summary>Gets the rendered escape-sequence output.</summary>
    public StringBuilder Output { get; } = new();
    /// <summary>Gets or sets how many idle reads are acceptable before failing a test.</summary>
    public int MaxEmptyReads { get; set; } = 50;
    /// <summary>Initializes scripted terminal dimensions.</summary><param name="width">Column count.</param><param name="height">Row count.</param>
    public ScriptedTerminal(int width=100, int height=30) { Size = new Size(width, height); }
    /// <inheritdoc />
    public Size Size { get; set; }
    /// <inheritdoc />
    public Size? CellPixelSize { get; set; }
    /// <inheritdoc />
    public bool IsEntered { get; private set; }
    /// <inheritdoc />
    public void Enter() { IsEntered = true; }
    /// <inheritdoc />
    public void Leave() { IsEntered = false; }
    /// <inheritdoc />
    public void Write(string data) { Output.Append(data); }
    /// <inheritdoc />
    public bool RequestBell() { if (Capabilities.Bell != true) return false; Write("\a"); return true; }
    /// <inheritdoc />
    public bool TryReadInput(TimeSpan timeout, [NotNullWhen(true)] out InputEvent? input)
    {
        if (_input.TryDequeue(out input)) { _emptyReads = 0; return true; }
        if (++_emptyReads > MaxEmptyReads) throw new InvalidOperationException("The scripted input is exhausted, but the session is still waiting for input.");
        return false;
    }
    /// <summary>Queues one input event.</summary><param name="input">The event to deliver.</param>
    public ScriptedTerminal Enqueue(InputEvent input) { _input.Enqueue(input); _emptyReads = 0; return this; }
    /// <summary>Queues a key event with optional modifiers.</summary>
    /// <param name="key">The logical key.</param><param name="modifiers">The modifiers.</param>
    public ScriptedTerminal Press(ConsoleKey key, ConsoleModifiers modifiers = 0) =>
        Enqueue(new KeyInputEvent(key, key switch
        {
            >= ConsoleKey.A and <= ConsoleKey.Z when modifiers.HasFlag(ConsoleModifiers.Control) => (char)(key - ConsoleKey.A + 1),
            >= ConsoleKey.A and <= ConsoleKey.Z => (char)((modifiers.HasFlag(ConsoleModifiers.Shift) ? 'A' : 'a') + key - ConsoleKey.A),
            >= ConsoleKey.D0 and <= ConsoleKey.D9 => (char)('0' + key - ConsoleKey.D0),
            ConsoleKey.Enter => '\r',
            ConsoleKey.Tab => '\t',
            ConsoleKey.Escape => '\u001b',
            ConsoleKey.Backspace => '\b',
            ConsoleKey.Spacebar => ' ',
            _ => default
        }, modifiers));
    /// <summary>Queues a button-1 press and release sequence.</summary><param name="x">Zero-based column.</param><param name="y">Zero-based row.</param>
    public ScriptedTerminal Click(int x, int y) => Enqueue(new MouseInputEvent(new(x, y), MouseAction.Press, MouseButton.Left)).Enqueue(new MouseInputEvent(new(x, y), MouseAction.Release, MouseButton.Left));
    /// <summary>Queues printable text as individual key events.</summary><param name="text">Text to type.</param>
    public ScriptedTerminal Type(string text)
    {
        foreach (char character in text) Enqueue(new KeyInputEvent(character switch
        {
            >= 'a' and <= 'z' => ConsoleKey.A + character - 'a',
            >= 'A' and <= 'Z' => ConsoleKey.A + character - 'A',
            >= '0' and <= '9' => ConsoleKey.D0 + character - '0',
            ' ' => ConsoleKey.Spacebar,
            _ => (ConsoleKey)0
        }, character, char.IsUpper(character) ? ConsoleModifiers.Shift : default));
        return this;
    }
}
