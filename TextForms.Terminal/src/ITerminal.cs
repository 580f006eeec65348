using System.Diagnostics.CodeAnalysis;
using System.Drawing;

namespace TextForms.Terminal;

/// <summary>A character terminal that TextForms draws onto and reads input from.</summary>
public interface ITerminal
{
    /// <summary>Gets the known output capabilities.</summary>
    TerminalCapabilities Capabilities { get; }
    /// <summary>Gets the size in cells.</summary>
    Size Size { get; }
    /// <summary>Gets the pixel size of one cell, when the terminal reports it.</summary>
    Size? CellPixelSize { get; }
    /// <summary>Gets whether the terminal is in application mode.</summary>
    bool IsEntered { get; }
    /// <summary>Switches the terminal into application mode.</summary>
    void Enter();
    /// <summary>Restores the terminal.</summary>
    void Leave();
    /// <summary>Writes escape-sequence output.</summary>
    void Write(string data);
    /// <summary>Waits up to <paramref name="timeout"/> for one input event.</summary>
    bool TryReadInput(TimeSpan timeout, [NotNullWhen(true)] out InputEvent? input);
    /// <summary>Rings the bell when the terminal supports one.</summary>
    bool RequestBell();
}

/// <summary>A decoded terminal input event.</summary>
public abstract record InputEvent;

/// <summary>A key press.</summary>
public sealed record KeyInputEvent(ConsoleKey Key, char KeyChar, ConsoleModifiers Modifiers) : InputEvent;

/// <summary>A mouse event in zero-based cell coordinates; <see cref="WheelDelta"/> is positive upwards.</summary>
public sealed record MouseInputEvent(Point Position, MouseAction Action, MouseButton Button, int WheelDelta = 0) : InputEvent;
