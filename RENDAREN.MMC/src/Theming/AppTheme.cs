/*
 * Holds one process-wide ThemeContext and keeps Windows Forms UI in step with it. Mode changes and
 * host console colours both resolve to a palette that is pushed into the context, and the
 * context's Changed event reinstalls the global ToolStrip renderer and then raises ThemeChanged.
 * Apply binds a form to the context through one of three paths: dialog, chrome form, or an
 * attached host. ApplyToHostedControlTree walks snap-in controls recursively and records each
 * control's first colours so that clearing the gate can restore them. The colour properties read
 * Context.Current on every access, so callers always see the palette in effect.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.MMC.Forms;
using RENDAREN.MMC.Hosting;
using RENDAREN.MMC.Native;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MMC.Theming;

/// <summary>Process-owned theme context plus Windows Forms semantic binding and chrome fallback.</summary>
internal static class AppTheme
{
    internal enum Mode { System, Light, Dark }

    /// <summary>
    /// Static field initializers run before the static constructor body, so Context already exists
    /// when the constructor subscribes to Changed.
    /// </summary>
    internal static ThemeContext Context { get; } = new(ThemeResolver.LoadActive());
    private static Mode _mode = Mode.System;
    /// <summary>
    /// Starts on, so hosted content is recoloured until a caller clears the gate.
    /// </summary>
    private static bool _forceHostedColors = true;
    /// <summary>
    /// Null until SetPalette maps console colours; while null, SelectedPalette falls back to the
    /// built-in palettes.
    /// </summary>
    private static ThemePalette? legacyLight;
    private static ThemePalette? legacyDark;
    /// <summary>
    /// Weak keys let a closed form be collected; the host itself is disposed from the form's
    /// Disposed event.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, RendarenThemeHost> Hosts = new();
    /// <summary>
    /// Presence-only set of dividers that already carry the Paint handler, so repeated Apply calls
    /// do not stack handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> _dividers = new();
    private sealed class ColorPair
    {
        public Color Back { get; init; }
        public Color Fore { get; init; }
    }
    /// <summary>
    /// Only the first colours seen are stored, so later passes cannot overwrite the originals with
    /// themed colours.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, ColorPair> _forcedOriginals = new();
    /// <summary>
    /// Guards the check-then-add and get-then-remove pairs on _forcedOriginals.
    /// </summary>
    private static readonly object _forcedLock = new();

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string? pszSubAppName, string? pszSubIdList);

    static AppTheme()
    {
        Context.Changed += (_, _) =>
        {
            InstallRenderer();
            ThemeChanged?.Invoke();
        };
    }

    public static event Action? ThemeChanged;

    /// <summary>Compatibility gate for the same legacy palette that hosted MMC content
    /// adopts. RENDAREN shell chrome is independent of this value; <see langword="false"/> restores
    /// the adopted content colours to their originals.
    /// </summary>
    public static bool ForceHostedContentColors
    {
        get => _forceHostedColors;
        set
        {
            // Changing the gate leaves the palette untouched and only raises ThemeChanged.
            if (_forceHostedColors == value) return;
            _forceHostedColors = value;
            ThemeChanged?.Invoke();
        }
    }

    public static Mode CurrentMode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            // With Mode.System this re-reads the active theme from ThemeResolver on every change.
            SetSuitePalette(SelectedPalette());
        }
    }

    /// <summary>True when the current palette is dark.</summary>
    public static bool IsDark => Context.Current.IsDark;

    internal static ThemePalette SuitePalette => Context.Current;

    internal static bool HasPalette => true;

    internal static void SetSuitePalette(ThemePalette palette)
    {
        // A null palette falls back to the one the current mode selects.
        Context.Apply(palette ?? SelectedPalette());
    }

    /// <summary>
    /// Light and Dark prefer the console-mapped palette over the built-in one.
    /// </summary>
    private static ThemePalette SelectedPalette() => _mode switch
    {
        Mode.Light => legacyLight ?? ThemePalette.Light,
        Mode.Dark => legacyDark ?? ThemePalette.Dark,
        _ => ThemeResolver.LoadActive()
    };

    /// <summary>Translate the host console's colours into the suite palette.</summary>
    internal static void SetPalette(ConsoleThemeColors? light, ConsoleThemeColors? dark)
    {
        legacyLight = Map(light, ThemePalette.Light);
        legacyDark = Map(dark, ThemePalette.Dark);
        // The variant is chosen by whether the palette now in effect is dark, not by CurrentMode.
        // If that variant was not supplied, SelectedPalette() is used instead.
        SetSuitePalette((IsDark ? legacyDark : legacyLight) ?? SelectedPalette());
    }

    /// <summary>
    /// Current palette colours under the legacy system-colour names used by hosted-content code.
    /// </summary>
    public static Color Window => Context.Current.Surface;
    public static Color WindowText => Context.Current.Text;
    /// <summary>
    /// Control maps to Canvas, while Window maps to Surface.
    /// </summary>
    public static Color Control => Context.Current.Canvas;
    public static Color ControlText => Context.Current.Text;

    public static Color GrayText => Context.Current.Muted;

    public static Color HotTrack => Context.Current.Accent;

    /// <summary>Pressed/selected affordance.</summary>
    public static Color Accent => Context.Current.Selection;

    public static Color Separator => Context.Current.Border;

    public static Color HeaderBack => Context.Current.Header;

    public static void InstallRenderer()
    {
        // A new renderer is installed globally on each context change.
        ToolStripManager.Renderer = new DarkToolStripRenderer();
    }

    public static void Apply(Form form)
    {
        // Null or disposed forms are ignored.
        if (form is null || form.IsDisposed) return;
        if (form is RendarenDialog dialog)
        {
            // Dialogs bind themselves and return, skipping the divider and invalidate steps below.
            dialog.UseThemeContext(Context);
            return;
        }
        if (form is RendarenChromeForm chrome) chrome.UseThemeContext(Context);
        else Hosts.GetValue(form, window =>
        {
            var host = new RendarenThemeHost(window, Context);
            // The host's lifetime is tied to the form's.
            window.Disposed += (_, _) => host.Dispose();
            return host;
        });
        if (form is MainForm main)
        {
            // Explorer dividers are not a shared native widget, so they get an explicit Paint.
            foreach (var divider in main.Dividers) AttachDivider(divider);
            main.ApplyRendarenOwnedMenus(Context.Current);
        }
        // Passing true also repaints child controls.
        form.Invalidate(true);
    }

    private static void AttachDivider(Control divider)
    {
        // A divider that is already attached is only invalidated, so it repaints with the new
        // palette. For null, the conditional call does nothing.
        if (divider is null || _dividers.TryGetValue(divider, out _))
        {
            divider?.Invalidate();
            return;
        }
        _dividers.Add(divider, new());
        divider.Paint += (_, e) =>
        {
            // Paints whenever a palette is present, in light and dark alike.
            if (!IsDark && !HasPalette) return;
            bool vertical;
            Rectangle bounds;
            // A SplitContainer paints only its splitter bar. Other controls use their whole client
            // area and count as vertical when docked left or right.
            if (divider is SplitContainer split)
            {
                bounds = split.SplitterRectangle;
                vertical = split.Orientation == Orientation.Vertical;
            }
            else
            {
                bounds = divider.ClientRectangle;
                vertical = divider.Dock is DockStyle.Left or DockStyle.Right;
            }
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            // The background is filled first, then a 1px line is drawn at the centre. For example,
            // bounds at x=10 with width 5 give a vertical line at x=12.
            using (var back = new SolidBrush(Control)) e.Graphics.FillRectangle(back, bounds);
            using var line = new SolidBrush(Separator);
            if (vertical)
                e.Graphics.FillRectangle(line, bounds.Left + bounds.Width / 2, bounds.Top, 1, bounds.Height);
            else
                e.Graphics.FillRectangle(line, bounds.Left, bounds.Top + bounds.Height / 2, bounds.Width, 1);
        };
        divider.Invalidate();
    }

    /// <summary>
    /// Host-only transitional colour coverage. Standard controls receive a generic recursive
    /// pass because some snap-ins instantiate Forms/UserControls without pointing us at their
    /// rows. When the gate is off, the original colours are restored.
    /// </summary>
    public static void ApplyToHostedControlTree(Control? root)
    {
        if (root is null) return;
        // High contrast turns this off, so those systems take the restore path.
        bool on = HasPalette && ForceHostedContentColors && !SystemInformation.HighContrast;
        SnapInDiagnostics.TraceLoadedWpfAssembliesOnce();
        try
        {
            // ElementHost is matched by type name rather than by type.
            if (root.GetType().Name == "ElementHost")
            {
                if (on) WpfDarkTheme.Apply(root); else WpfDarkTheme.Restore(root);
            }
            // Strict standard allow-list; the WPF handling above applies regardless.
            if (IsThemableStandardControl(root))
            {
                if (on)
                {
                    var original = new ColorPair { Back = root.BackColor, Fore = root.ForeColor };
                    // The first original is kept, so repeated on passes do not replace it.
                    lock (_forcedLock) if (!_forcedOriginals.TryGetValue(root, out _)) _forcedOriginals.Add(root, original);
                    // Editable and list controls take the window colour; the rest the control colour.
                    root.BackColor = root is TextBoxBase or ListControl or TreeView or ListView ? Window : Control;
                    root.ForeColor = WindowText;
                }
                else
                {
                    ColorPair? original;
                    lock (_forcedLock)
                    {
                        _forcedOriginals.TryGetValue(root, out original);
                        // The entry is removed after the lookup, so the next on pass records fresh
                        // originals.
                        if (original is not null) _forcedOriginals.Remove(root);
                    }
                    if (original is not null)
                    {
                        root.BackColor = original.Back;
                        root.ForeColor = original.Fore;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // One hostile row/control must not sever restore for its siblings.
        }
        // The recursion runs outside the try, so a node that throws still has its children
        // visited.
        foreach (Control child in root.Controls) ApplyToHostedControlTree(child);
    }

    /// <summary>
    /// The arms are checked in order: AxHost, ElementHost and ChromiumWebBrowser are excluded
    /// first. Subclasses of the listed types match from any namespace. Anything else qualifies only
    /// if its type lives in System.Windows.Forms, so a UserControl subclass from a snap-in
    /// namespace is skipped.
    /// </summary>
    private static bool IsThemableStandardControl(Control control) => control switch
    {
        AxHost => false,
        _ when control.GetType().Name is "ElementHost" or "ChromiumWebBrowser" => false,
        Label or Button or CheckBox or RadioButton or GroupBox => true,
        TextBoxBase or ListControl or TreeView or ListView => true,
        Panel or TabControl or SplitContainer => true,
        ToolStrip => true,
        _ => control.GetType().Namespace == "System.Windows.Forms"
    };

    private static void SetExplorerTheme(Control control)
    {
        if (!control.IsHandleCreated)
        {
            // The handler is never removed, so a recreated handle gets the theme applied again.
            control.HandleCreated += (_, _) => SetExplorerTheme(control);
            return;
        }
        // The theme name follows IsDark at the moment the handle exists. A missing uxtheme.dll is
        // tolerated silently.
        try { SetWindowTheme(control.Handle, IsDark ? "DarkMode_Explorer" : "Explorer", null); }
        catch (DllNotFoundException) { }
    }

    /// <summary>
    /// Copies the console's colours onto a base palette; no colours gives no palette.
    /// </summary>
    internal static ThemePalette? Map(ConsoleThemeColors? value, ThemePalette basis)
        => value is null ? null : basis with
        {
            Canvas = value.Control,
            Surface = value.Window,
            Raised = value.Control,
            Text = value.WindowText,
            Muted = value.GrayText,
            Accent = value.HotTrack,
            Selection = value.Accent,
            Border = value.Separator,
            Header = value.HeaderBack
        };
}
