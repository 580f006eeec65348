/*
 * Chooses between desktop WinForms and a TextForms terminal presentation and keeps the active one
 * per thread. Start builds default options from the active theme, registers presenters, resolves
 * the mode, adjusts the Windows console for that mode and, in terminal mode, opens a
 * TerminalSession. The resulting Presentation is stored in current, which IsTerminal,
 * TerminalSize, ApplyTheme and Run read. Start must precede Run, and disposing the Presentation
 * clears current so Start can be called again on that thread.
 */
namespace RENDAREN.UI.WinForms;

using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using TextForms;
using TextForms.Presenters;
using TextForms.Terminal;

/// <summary>Selects the console presentation without importing window code.</summary>
public static class RendarenApplication
{
  /// <summary>
  /// ThreadStatic gives each thread its own slot, so the checks in Start, Run and Dispose see only
  /// the calling thread's presentation.
  /// </summary>
  [ThreadStatic]
  private static Presentation? current;

  [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
  private static extern nint GetConsoleWindow();

  [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
  private static extern bool AttachConsole(uint process);

  [DllImport("kernel32.dll", EntryPoint = "AllocConsole", SetLastError = true)]
  private static extern bool AllocConsole();

  [DllImport("kernel32.dll", EntryPoint = "GetConsoleProcessList", SetLastError = true)]
  private static extern uint GetConsoleProcessList(uint[] processes, uint count);

  [DllImport("kernel32.dll", EntryPoint = "FreeConsole", SetLastError = true)]
  private static extern bool FreeConsole();

  public static bool IsTerminal => current?.Session != null;

  internal static Size TerminalSize =>
    current?.Session is { } session ? new Size(session.Screen.Width, session.Screen.Height)
      : Size.Empty;

  /// <summary>Whether terminal presentation is requested (explicitly or by an unset mode).</summary>
  public static bool TerminalRequested =>
    TextFormsApplication.ResolveMode(TextFormsMode.Auto) == TextFormsMode.Terminal;

  /// <summary>Whether control events and queued actions can still reach this UI.</summary>
  public static bool CanDispatch(Control control)
  {
    // Either a window handle or a TextForms session counts as a route for events, but a control
    // that is ending is excluded regardless.
    return !ControlLifetime.IsEnding(control) && (control.IsHandleCreated ||
      TextFormsApplication.HasSession(control));
  }

  /// <summary>Shows the desktop-only notice in terminal presentation.</summary>
  public static bool RequireDesktop(string title, IWin32Window? owner = null)
  {
    if (!IsTerminal)
    {
      return true;
    }

    RendarenMessageBox.Show(owner, string.Format(UiStrings.Terminal_DesktopRequired, title), title,
      MessageBoxButtons.OK, MessageBoxIcon.Information);
    return false;
  }

  /// <summary>Removes mode selectors before passing arguments to the CLI parser.</summary>
  public static string[] FilterArguments(IEnumerable<string> arguments) =>
    [.. arguments.Where(value =>
      !value.Equals("--tui", StringComparison.OrdinalIgnoreCase) &&
      !value.Equals("--gui", StringComparison.OrdinalIgnoreCase))];

  /// <summary>Starts the active TextForms presentation.</summary>
  public static Presentation Start(TextFormsOptions? options)
  {
    return Start(options, null);
  }

  /// <summary>Starts the presentation after replacing presenters for this process.</summary>
  public static Presentation Start(TextFormsOptions? options = null, Action<PresenterCollection>? presenters = null)
  {
    // A second Start before the first presentation is disposed throws instead of replacing it.
    if (current != null)
    {
      throw new InvalidOperationException("A RENDAREN presentation is already active on this thread.");
    }

    // Hoisted before the presenters so the theme-aware ones resolve it; every session then starts on
    // the active theme.
    options ??= new TextFormsOptions { MinimumScreenSize = Size.Empty, Density = LayoutDensity.Compact,
      Theme = ThemeFor(Theming.ThemeResolver.LoadActive()) };
    // Set even on caller-supplied options. Rendaren presenters are registered first and the
    // callback runs after, so it can replace any of them.
    options.ShowImagePlaceholders = false;
    RendarenTerminalPresenters.Register(options.Presenters);
    if (presenters != null)
    {
      presenters(options.Presenters);
    }
    TextFormsMode mode = TextFormsApplication.ResolveMode(options.Mode);
    // GetConsoleProcessList reports how many processes share the console, and a count of 1 means
    // only this process uses it. With a buffer of 2, larger counts come back as the required size,
    // never 1, so a shared console is kept.
    if (mode == TextFormsMode.Native && OperatingSystem.IsWindows() && GetConsoleWindow() != 0 &&
      GetConsoleProcessList(new uint[2], 2) == 1)
    {
      // A private console created by Windows for a double-clicked executable closes with it.
      // Redirections and other active sessions still need their console.
      FreeConsole();
    }
    TerminalSession? session = null;
    if (mode == TextFormsMode.Terminal)
    {
      ITerminal? terminal = options.Terminal;
      if (terminal == null)
      {
        bool ssh = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CONNECTION")) ||
          !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CLIENT"));
        // With no console window, AttachConsole(uint.MaxValue) tries the parent process's console.
        // If that fails, a new console is allocated only for an interactive, non-SSH session;
        // otherwise, or if allocation fails, a Win32Exception carries the last error.
        if (OperatingSystem.IsWindows() && GetConsoleWindow() == 0 && !AttachConsole(uint.MaxValue) &&
          (ssh || !Environment.UserInteractive || !AllocConsole()))
        {
          throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot attach RENDAREN to a terminal.");
        }
        terminal = new ConsoleTerminal();
      }
      session = new TerminalSession(terminal, options);
    }
    return current = new(session, options);
  }

  // Hands the active theme to a running terminal session (the desktop renderer reads the theme live).
  internal static void ApplyTheme(Theming.ThemePalette palette)
  {
    // Without a session nothing changes; with one, the new Theme is written into the options the
    // session was created with.
    if (current?.Session != null)
    {
      current.options.Theme = ThemeFor(palette);
    }
  }

  // RENDAREN palette (24-bit) -> TextForms theme.
  private static Theme ThemeFor(Theming.ThemePalette p)
  {
    // Alpha is dropped; each color is sent as 24-bit RGB.
    static TerminalColor ColorOf(Color color) => TerminalColor.Rgb(color.R, color.G, color.B);

    // Several roles share one palette color: both border tones use Border, and most foregrounds,
    // including focus and selection, use Text.
    return new Theme
    {
      DesktopFill = ' ',
      DesktopBackground = ColorOf(p.Canvas),
      DesktopForeground = ColorOf(p.Muted),
      ControlBackground = ColorOf(p.Surface),
      ControlText = ColorOf(p.Text),
      WindowBackground = ColorOf(p.Surface),
      WindowText = ColorOf(p.Text),
      FocusBackground = ColorOf(p.Selection),
      FocusText = ColorOf(p.Text),
      MnemonicText = ColorOf(p.Accent),
      SelectionBackground = ColorOf(p.Selection),
      SelectionText = ColorOf(p.Text),
      InactiveSelectionBackground = ColorOf(p.Raised),
      InactiveSelectionText = ColorOf(p.Text),
      BorderLight = ColorOf(p.Border),
      BorderDark = ColorOf(p.Border),
      DisabledText = ColorOf(p.Muted),
      TitleBarBackground = ColorOf(p.Header),
      TitleBarText = ColorOf(p.Text),
      MenuBackground = ColorOf(p.Surface),
      MenuText = ColorOf(p.Text),
      Shadow = false,
    };
  }

  public static void Run(Form form)
  {
    if (current == null)
    {
      throw new InvalidOperationException("Call RendarenApplication.Start before creating the form.");
    }
    current.Run(form);
  }

  public sealed class Presentation : IDisposable
  {
    internal readonly TextFormsOptions options;

    internal Presentation(TerminalSession? session, TextFormsOptions options)
    {
      Session = session;
      this.options = options;
    }

    public TerminalSession? Session { get; }

    public void Run(Form form)
    {
      if (Session != null)
      {
        // The minimum size is cleared and the form maximized so it is laid out to the terminal
        // screen.
        form.MinimumSize = Size.Empty;
        form.WindowState = FormWindowState.Maximized;
        Session.Run(form);
      }
      else
      {
        Application.Run(form);
      }
    }

    public void Dispose()
    {
      // The finally block frees the thread's slot even if disposing the session throws;
      // ReferenceEquals keeps a Presentation that is no longer current from clearing the one that
      // is.
      try
      {
        Session?.Dispose();
      }
      finally
      {
        if (ReferenceEquals(current, this))
        {
          current = null;
        }
      }
    }
  }
}
