/*
 * Chooses whether a Windows Forms main form runs natively or inside a terminal session, and holds
 * the options that configure the terminal path. Run resolves the mode first. Native runs detach
 * any owned console and hand the form to Application.Run. Terminal runs use the supplied
 * ITerminal, or else attach a console and wrap it in a ConsoleTerminal, before a TerminalSession
 * drives the form.
 */
using System.Drawing;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Presenters;
using TextForms.Terminal;
using Console = TextForms.Interop.NativeConsole;

namespace TextForms;

public static class TextFormsApplication
{
    public const string ModeEnvironmentVariable = "TEXTFORMS_MODE";

    /// <summary>Indica si <paramref name="control"/> está alojado actualmente dentro de una TextForms.</summary>
    public static bool HasSession(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return TerminalSession.FindFor(control) is not null;
    }

    public static void Run(Form mainForm, TextFormsOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(mainForm);
        options ??= new TextFormsOptions();
        if (ResolveMode(options.Mode) == TextFormsMode.Native)
        {
            Console.DetachIfOwned();
            Application.Run(mainForm);
            return;
        }

        ITerminal? terminal = options.Terminal;
        if (terminal is null)
        {
            Console.EnsureAttached();
            terminal = new ConsoleTerminal();
        }
        // The session is disposed when session.Run returns or throws.
        using var session = new TerminalSession(terminal, options);
        session.Run(mainForm);
    }

    /// <summary>
    /// Skips the first command-line element, which is the executable path, and feeds the real
    /// environment into the overload below.
    /// </summary>
    public static TextFormsMode ResolveMode(TextFormsMode requested = TextFormsMode.Auto)
        => ResolveMode(requested, Environment.GetCommandLineArgs().Skip(1),
            Environment.GetEnvironmentVariable, Environment.UserInteractive);

    /// <summary>
    /// Checks, in order: an explicit non-Auto request, then command-line switches, then the
    /// TEXTFORMS_MODE variable, then interactivity and SSH variables.
    /// </summary>
    internal static TextFormsMode ResolveMode(
        TextFormsMode requested,
        IEnumerable<string> arguments,
        Func<string, string?> getEnvironmentVariable,
        bool userInteractive)
    {
        if (requested != TextFormsMode.Auto) return requested;
        // The first matching switch wins, compared case-insensitively. For example, the arguments
        // "--GUI --tui" resolve to Native.
        foreach (string argument in arguments)
        {
            if (argument.Equals("--tui", StringComparison.OrdinalIgnoreCase)) return TextFormsMode.Terminal;
            if (argument.Equals("--gui", StringComparison.OrdinalIgnoreCase)) return TextFormsMode.Native;
        }

        // A missing variable yields null, and an unrecognized value matches no case; both fall
        // through to the check below.
        string? environmentOverride = getEnvironmentVariable(ModeEnvironmentVariable)?.Trim().ToLowerInvariant();
        switch (environmentOverride)
        {
            case "tui" or "terminal" or "text":
                return TextFormsMode.Terminal;
            case "gui" or "native":
                return TextFormsMode.Native;
        }

        bool remote = !string.IsNullOrEmpty(getEnvironmentVariable("SSH_CONNECTION"))
            || !string.IsNullOrEmpty(getEnvironmentVariable("SSH_CLIENT"));
        // Native only when the process is interactive and both SSH variables are empty or unset.
        // For example, an interactive process with SSH_CLIENT set gets Terminal.
        return userInteractive && !remote ? TextFormsMode.Native : TextFormsMode.Terminal;
    }
}

public sealed class TextFormsOptions
{
    public ITerminal? Terminal { get; set; }
    public TextFormsMode Mode { get; set; }
    public bool UseBlockFonts { get; set; } = true;
    public float? ImageCellAspectRatio { get; set; }
    /// <summary>
    /// Get-only and created per options instance, so presenters are added to this collection rather
    /// than replaced.
    /// </summary>
    public PresenterCollection Presenters { get; } = new();
    public bool ShowImagePlaceholders { get; set; } = true;
    public Size MinimumScreenSize { get; set; } = new(100, 30);
    public SizeF CellScale { get; set; } = new(1, 1);
    public LayoutDensity Density { get; set; }
    public Theme Theme { get; set; } = new();
    public TerminalColorDepth ColorDepth { get; set; } = TerminalColorDepth.Auto;
    public TimeSpan IdleInterval { get; set; } = TimeSpan.FromMilliseconds(50);
}
