/*
 * Recolours the WPF windows, popups and element brushes of a hosted management UI to a
 * ThemePalette, and themes their title bars and native surfaces. A primary instance inspects the
 * application's windows after dispatcher operations complete, accepts them by ownership and
 * assembly through BelongsToDsac, installs palette resources on them and schedules a walk of their
 * visual trees. That walk attaches an ElementTheme to each FrameworkElement, and its Watch objects
 * keep each authored brush while writing a palette-mapped brush (Map, MapColor) over it.
 * Process-wide class handlers forward Loaded, Unloaded and popup events to the theme held in a
 * thread-static weak reference, which is the theme most recently constructed on that thread.
 * Windows on other threads get secondary instances, and the primary forwards Apply and Dispose to
 * them on their own dispatchers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using RENDAREN.UI.WinForms;
using RENDAREN.UI.Wpf;
using RENDAREN.Theming;
// WPF names that the App's global WinForms and Drawing usings also hold.
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using Rectangle = System.Windows.Shapes.Rectangle;
using SystemColors = System.Windows.SystemColors;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using ToolTip = System.Windows.Controls.ToolTip;
using Color = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;

namespace RENDAREN.App.Hosting;

/// <summary>
/// Construct on the thread that runs main's dispatcher: active is thread-static, and Schedule's
/// queued walks only run while this instance is the active one on that thread.
/// </summary>
internal sealed class DsacTheme : IDisposable
{
    /// <summary>
    /// Attribute ids for DwmSetWindowAttribute in ApplyCaption; each value is passed as a 4-byte
    /// int.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    /// <summary>
    /// PreserveSig returns the HRESULT as an int; ApplyCaption discards it, so an attribute that is
    /// not applied is not reported.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// Each thread sees its own value; the class handlers, ThemeNativePage and AttachSecondary look
    /// the theme up here, and the weak reference means this field alone does not keep a theme
    /// alive.
    /// </summary>
    [ThreadStatic]
    private static WeakReference<DsacTheme>? active;
    /// <summary>
    /// Shared across threads and set only by non-secondary constructors; AttachSecondary uses it as
    /// the root and checks its disposed flag, since Dispose does not clear it.
    /// </summary>
    private static WeakReference<DsacTheme>? primary;
    /// <summary>
    /// Guards registered so the class handlers are added at most once per process, even when themes
    /// are constructed on several threads at the same time.
    /// </summary>
    private static readonly object registrationLock = new();
    private static bool registered;
    /// <summary>
    /// True for instances made by AttachSecondary: they skip the dispatcher hook and window
    /// discovery, and unlike the primary they do theme their own main window's caption.
    /// </summary>
    private readonly bool secondary;
    private bool disposed;
    private readonly Application application;
    private readonly Window main;
    private readonly IDisposable nativeMessages;
    /// <summary>
    /// Maps each observed element to its ElementTheme; filled by ObserveTree and Loaded and emptied
    /// by Unloaded, and BelongsToDsac and HasSemanticBackground also use its keys as the set of
    /// known elements.
    /// </summary>
    private readonly Dictionary<FrameworkElement, ElementTheme> elements = new();
    /// <summary>
    /// Top-level windows BelongsToDsac has accepted; a window owned by any of these is accepted as
    /// well. Entries are removed when the window closes.
    /// </summary>
    private readonly HashSet<Window> windows = new();
    /// <summary>
    /// Open context menus and tooltips that were accepted; Apply reinstalls resources on them so a
    /// palette change reaches an open popup.
    /// </summary>
    private readonly HashSet<FrameworkElement> popups = new();
    /// <summary>
    /// Roots with a walk already queued by Schedule; a second request for the same root is dropped
    /// until that walk runs.
    /// </summary>
    private readonly HashSet<DependencyObject> pending = new();
    /// <summary>
    /// Locked on every access because AttachSecondary, the Closed handlers of secondary windows and
    /// SecondaryWindows can run on other threads.
    /// </summary>
    private readonly List<DsacTheme> secondaryThemes = new();
    private readonly DsacNativeTheme native = new();
    /// <summary>
    /// Set while DiscoverWindows loops, so a call that arrives during a pass returns at once.
    /// </summary>
    private bool discovering;
    /// <summary>
    /// The constructor stores the palette and then calls Apply with the same value; without this
    /// flag the Equals check would return before anything was painted.
    /// </summary>
    private bool appliedOnce;
    private ThemePalette palette;

    internal int ObservedElements => elements.Count;
    internal bool Observes(FrameworkElement element) => elements.ContainsKey(element);

    // Applies the active palette to the native surface of a hosted page.
    internal static void ThemeNativePage(HwndHost host)
    {
        // Uses whichever theme is active on the calling thread, so a page on a secondary window's
        // thread gets that theme's palette; without a live theme or before the host has a handle,
        // nothing happens.
        if (active?.TryGetTarget(out var current) != true || current.disposed ||
            host.Handle == IntPtr.Zero) return;
        current.native.Apply(host.Handle, current.palette);
    }

    /// <summary>
    /// A snapshot taken under the lock, so callers can enumerate it while secondary windows attach
    /// or close.
    /// </summary>
    internal Window[] SecondaryWindows
    {
        get
        {
            lock (secondaryThemes)
                return secondaryThemes.Select(t => t.main).ToArray();
        }
    }

    /// <summary>
    /// If the calling thread already has a live theme, that theme classifies the window; otherwise
    /// a new secondary theme is built on this thread, seeded with the root's palette read under the
    /// lock, and it lives until the window closes. Nothing happens without a live, undisposed
    /// primary.
    /// </summary>
    internal static void AttachSecondary(Window window)
    {
        if (primary is null || !primary.TryGetTarget(out var root) || root.disposed) return;

        var seed = root.palette;

        // When a theme is already active on this thread, the window joins its
        // observation instead of getting a competing instance.
        if (active?.TryGetTarget(out var current) == true && !current.disposed)
        {
            current.BelongsToDsac(window);
            return;
        }

        DsacTheme? theme;
        lock (root.secondaryThemes)
        {
            // Dispose sets disposed before taking this same lock, so a theme added here is either
            // in the snapshot that Dispose forwards to, or is never created.
            if (root.disposed) return;
            seed = root.palette;
            // The constructor runs on the calling thread and makes the new theme the active one
            // there.
            theme = new DsacTheme(root.application, window, seed, secondary: true);
            root.secondaryThemes.Add(theme);
        }
        // Closed runs on the window's own thread, so the secondary is disposed there and then
        // removed from the root's list under the root's lock.
        window.Closed += (_, _) =>
        {
            theme.Dispose();
            lock (root.secondaryThemes) root.secondaryThemes.Remove(theme);
        };
    }

    /// <summary>
    /// Order matters: active is set before Apply because queued walks only run for the active
    /// theme; Apply paints main, BelongsToDsac(main) registers main as a management root and hooks
    /// its events, and DiscoverWindows then sweeps windows that already exist.
    /// </summary>
    internal DsacTheme(Application application, Window main, ThemePalette palette, bool secondary = false)
    {
        this.application = application;
        this.main = main;
        this.palette = palette;
        this.secondary = secondary;
        // WinForms MessageBox calls made from the WPF dispatcher thread are
        // themed to the same palette, installed for this thread only.
        nativeMessages = NativeMessageBoxTheme.AttachCurrentThread(() => this.palette);
        // Watch only the root. All existing and later top-level windows are classified
        // by ownership, so another application's window can never be repainted.
        if (!secondary)
            main.Dispatcher.Hooks.OperationCompleted += DiscoverWindows;
        active = new WeakReference<DsacTheme>(this);
        if (!secondary) primary = new WeakReference<DsacTheme>(this);
        lock (registrationLock)
            if (!registered)
            {
                registered = true;
                // Class handlers are registered once per process and always dispatch
                // to the theme that is currently active on the calling thread.
                EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
                    new RoutedEventHandler((sender, _) =>
                    {
                        if (active?.TryGetTarget(out var current) == true)
                            current.Loaded((FrameworkElement)sender);
                    }), true);
                EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.UnloadedEvent,
                    new RoutedEventHandler((sender, _) =>
                    {
                        if (active?.TryGetTarget(out var current) == true)
                            current.Unloaded((FrameworkElement)sender);
                    }), true);
                EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
                    new RoutedEventHandler((sender, _) =>
                    {
                        if (active?.TryGetTarget(out var current) == true)
                            current.OpenPopup((FrameworkElement)sender);
                    }), true);
                EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.ClosedEvent,
                    new RoutedEventHandler((sender, _) =>
                    {
                        if (active?.TryGetTarget(out var current) == true)
                            current.popups.Remove((FrameworkElement)sender);
                    }), true);
                EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
                    new RoutedEventHandler((sender, _) =>
                    {
                        if (active?.TryGetTarget(out var current) == true)
                            current.OpenPopup((FrameworkElement)sender);
                    }), true);
                EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.ClosedEvent,
                    new RoutedEventHandler((sender, _) =>
                    {
                        if (active?.TryGetTarget(out var current) == true)
                            current.popups.Remove((FrameworkElement)sender);
                    }), true);
            }
        // Runs in full here because appliedOnce is still false.
        Apply(palette);
        BelongsToDsac(main);
        // Passing null arguments is fine because DiscoverWindows uses neither.
        if (!secondary) DiscoverWindows(this, null);
    }

    /// <summary>
    /// For the primary this runs after each completed operation on main's dispatcher. Windows on
    /// another dispatcher or already known are skipped; rejected windows are never stored, so they
    /// are tested again on later passes, while accepted ones are added to windows by BelongsToDsac
    /// and get a walk queued.
    /// </summary>
    private void DiscoverWindows(object? sender, DispatcherHookEventArgs? e)
    {
        if (discovering) return;

        try
        {
            discovering = true;
            foreach (Window window in application.Windows)
                if (window.Dispatcher == main.Dispatcher && !windows.Contains(window) && BelongsToDsac(window))
                    Schedule(window);
        }
        finally
        {
            discovering = false;
        }
    }

    /// <summary>
    /// The walk runs at Loaded priority, after pending layout and render work, so templates have
    /// produced the visual children it visits.
    /// </summary>
    private void Schedule(DependencyObject root)
    {
        if (!pending.Add(root)) return;

        _ = main.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            pending.Remove(root);
            // Only the theme that is still active on this thread may walk the tree;
            // a replaced or disposed instance would paint with a stale palette.
            if (active?.TryGetTarget(out var current) != true || current != this) return;
            // A FrameworkElement that is not loaded yet is left alone; other roots are walked
            // whatever their state.
            if (root is not FrameworkElement pendingElement || pendingElement.IsLoaded)
                ObserveTree(root);
        }));
    }

    /// <summary>
    /// Context menus and tooltips are accepted through their placement target; an accepted popup
    /// gets resources at once, a queued walk, and stays in popups until its Closed event.
    /// </summary>
    private void OpenPopup(FrameworkElement popup)
    {
        if (!BelongsToDsac(popup)) return;
        popups.Add(popup);
        InstallResources(popup);
        Schedule(popup);
    }

    /// <summary>
    /// Resources are installed first so resource lookups see the new brushes, then main is walked
    /// to pick up new elements, then every watch is remapped. A palette equal to the current one is
    /// ignored after the first call.
    /// </summary>
    internal void Apply(ThemePalette next)
    {
        if (disposed) return;
        if (appliedOnce && Equals(palette, next)) return;

        appliedOnce = true;
        palette = next;
        InstallResources(main);
        // main is skipped here because it was handled on the line above.
        foreach (Window window in windows.Where(w => !ReferenceEquals(w, main)))
            InstallResources(window);
        foreach (var popup in popups.ToArray()) InstallResources(popup);

        ObserveTree(main);
        // A snapshot is iterated so handlers that run during the brush writes can change elements
        // without breaking the loop.
        foreach (var item in elements.Values.ToArray()) item.Apply();

        // Keep secondary windows in sync: each re-applies the palette on its
        // own dispatcher.
        lock (secondaryThemes)
        {
            foreach (var secondary in secondaryThemes.ToArray())
            {
                // Each secondary's state belongs to its own thread, so the palette is posted to
                // its dispatcher and that theme runs its own Apply; a dispatcher that is shutting
                // down is skipped.
                if (secondary.main.Dispatcher.HasShutdownStarted) continue;
                secondary.main.Dispatcher.BeginInvoke(new Action(() => secondary.Apply(next)));
            }
        }
    }

    /// <summary>
    /// Depth-first over the visual tree. An element already observed is not rebuilt, but its
    /// children are still visited, so new descendants under known elements are found. Roots are
    /// expected to be accepted already; no ownership check happens here.
    /// </summary>
    private void ObserveTree(DependencyObject root)
    {
        if (root is FrameworkElement fe && !elements.ContainsKey(fe))
        {
            var theme = new ElementTheme(this, fe);
            elements.Add(fe, theme);
            theme.Apply();
        }

        // A page HwndHost owns a native surface, not a WPF tree; paint it with
        // the current palette.
        if (root is HwndHost host && host.Handle != IntPtr.Zero)
            native.Apply(host.Handle, palette);

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) ObserveTree(VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Reapplies the watches of the element and every observed descendant; unobserved elements are
    /// passed over but still descended into. State handlers use this so, for example, a button's
    /// template parts repaint when IsMouseOver flips and Highlighted now picks the selection
    /// colour.
    /// </summary>
    private void RefreshTree(DependencyObject root)
    {
        if (root is FrameworkElement element && elements.TryGetValue(element, out var item))
            item.Apply();
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) RefreshTree(VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Accepts any FrameworkElement, including popups. Each call writes new frozen brushes under
    /// the system colour keys into this element's own Resources, replacing earlier ones, so
    /// descendants that resolve those keys through this element pick up the palette.
    /// </summary>
    private void InstallResources(FrameworkElement window)
    {
        // WPF system brushes used by hosted dialogs and controls follow the palette.
        void Resource(ResourceKey key, DrawingColor color) => window.Resources[key] = Solid(color);
        RendarenWpfTheme.Apply(window, palette);
        Resource(SystemColors.WindowBrushKey, palette.Surface);
        Resource(SystemColors.WindowTextBrushKey, palette.Text);
        Resource(SystemColors.ControlBrushKey, palette.Header);
        Resource(SystemColors.ControlTextBrushKey, palette.Text);
        Resource(SystemColors.MenuBrushKey, palette.Raised);
        Resource(SystemColors.MenuTextBrushKey, palette.Text);
        Resource(SystemColors.GrayTextBrushKey, palette.Muted);
        Resource(SystemColors.HighlightBrushKey, palette.Selection);
        Resource(SystemColors.HighlightTextBrushKey, palette.Text);
        Resource(SystemColors.HotTrackBrushKey, palette.Accent);
        Resource(SystemColors.ScrollBarBrushKey, palette.Raised);
        // The dialog header brush is looked up through a key published by
        // Microsoft.Management.UI, when that assembly is loaded.
        var resourceKey = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "Microsoft.Management.UI")
            ?.GetType("Microsoft.Management.UI.CommonResources")?.GetField("DialogHeaderForegroundBrushKey")?.GetValue(null);
        if (resourceKey is ResourceKey dialogHeaderKey) Resource(dialogHeaderKey, palette.Accent);
        // The palette's font is set once on the root so children inherit it.
        // SetCurrentValue: a live binding elsewhere must not be clobbered.
        if (!string.IsNullOrWhiteSpace(palette.FontFamily))
            window.SetCurrentValue(System.Windows.Controls.Control.FontFamilyProperty,
                new System.Windows.Media.FontFamily(palette.FontFamily));
        // Only real WPF windows have a caption to theme; popups and context
        // menus also pass through here.
        if (window is Window wpfWindow) ApplyCaption(wpfWindow);
    }

    /// <summary>
    /// The primary's main window keeps its caption as is. Before SourceInitialized the handle is
    /// zero and nothing happens; BelongsToDsac hooks SourceInitialized to call this again.
    /// </summary>
    private void ApplyCaption(Window window)
    {
        if (window == main && !secondary) return;

        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;

        int darkMode = palette.IsDark ? 1 : 0;
        // DWM expects red in the low byte, then green, then blue: a header of (0x20, 0x30, 0x40)
        // packs to 0x403020.
        int captionColor = palette.Header.R | (palette.Header.G << 8) | (palette.Header.B << 16);
        int textColor = palette.Text.R | (palette.Text.G << 8) | (palette.Text.B << 16);

        // The title bar follows the palette: dark mode, caption and caption text colours.
        DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));
        DwmSetWindowAttribute(handle, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));
        DwmSetWindowAttribute(handle, DWMWA_TEXT_COLOR, ref textColor, sizeof(int));

        // The window's native surface gets the palette too, after the caption attributes.
        native.Apply(handle, palette);
    }

    /// <summary>
    /// More than a test: the first time a top-level management window is seen it is added to
    /// windows, given resources and hooked. Elements on another dispatcher, or seen while a
    /// different Application is current, are rejected.
    /// </summary>
    private bool BelongsToDsac(FrameworkElement element)
    {
        if (element.Dispatcher != main.Dispatcher || Application.Current != application) return false;

        Window? owner = element as Window ?? Window.GetWindow(element);
        if (owner is null)
        {
            // Without an owning Window the visual parents decide: reaching main or an observed
            // element accepts, while a context menu, tooltip or popup defers to its placement
            // target, and a null target rejects.
            for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                if (current == main || current is FrameworkElement observed && elements.ContainsKey(observed))
                    return true;
                if (current is ContextMenu menu)
                    return menu.PlacementTarget is FrameworkElement { } menuTarget && BelongsToDsac(menuTarget);
                if (current is ToolTip tip)
                    return tip.PlacementTarget is FrameworkElement { } tipTarget && BelongsToDsac(tipTarget);
                if (current is Popup popup)
                    return popup.PlacementTarget is FrameworkElement { } target && BelongsToDsac(target);
            }
            return false;
        }

        // A window counts as a management window when it is main, comes from one of the listed
        // assemblies or the prefixed family, or is owned by main or by an already accepted window;
        // a dialog owned by an accepted dialog is therefore accepted once discovered.
        var isManagementRoot = owner == main ||
            owner.GetType().Assembly.GetName().Name is "dsac" or "ServerManager" or "Microsoft.Management.UI";
        var isManagementWindow = isManagementRoot ||
            owner.GetType().Assembly.GetName().Name?.StartsWith("Microsoft.Windows.ServerManager.", StringComparison.Ordinal) == true ||
            owner.Owner == main || owner.Owner is not null && windows.Contains(owner.Owner);
        if (isManagementWindow && windows.Add(owner))
        {
            InstallResources(owner);
            // Loaded and ContentRendered can both fire, but pending collapses them into one walk;
            // a window that is already loaded gets a walk now because its Loaded event has passed.
            owner.Loaded += (_, _) => Schedule(owner);
            owner.ContentRendered += (_, _) => Schedule(owner);
            owner.SourceInitialized += (_, _) => ApplyCaption(owner);
            owner.Closed += (_, _) => windows.Remove(owner);
            if (owner.IsLoaded) Schedule(owner);
        }
        return isManagementWindow;
    }

    /// <summary>
    /// Handles single elements as they load, including ones that appear inside trees already
    /// walked; elements on another dispatcher, already observed or not accepted are ignored.
    /// </summary>
    private void Loaded(FrameworkElement element)
    {
        if (element.Dispatcher != main.Dispatcher || elements.ContainsKey(element) || !BelongsToDsac(element)) return;
        var theme = new ElementTheme(this, element);
        elements.Add(element, theme);
        theme.Apply();
    }

    /// <summary>
    /// Disposing the ElementTheme puts back the authored brushes where the themed ones are still
    /// set; if the element loads again, Loaded builds a fresh ElementTheme.
    /// </summary>
    private void Unloaded(FrameworkElement element)
    {
        if (element.Dispatcher != main.Dispatcher || !elements.TryGetValue(element, out var theme)) return;
        elements.Remove(element);
        theme.Dispose();
    }

    /// <summary>
    /// How a brush is used on an element; MapColor picks the palette colour per role.
    /// </summary>
    private enum Role { Background, Text, Border, Glyph, Selection }

    /// <summary>
    /// Grey when R is within 3 of both G and B, or a near-white tint with every channel above 220
    /// and a spread under 20. Example: (120,122,119) and (240,230,225) are neutral; (200,210,230)
    /// is not, with min 200 and spread 30.
    /// </summary>
    private static bool Neutral(Color color) =>
        Math.Abs(color.R - color.G) <= 3 && Math.Abs(color.R - color.B) <= 3 ||
        Math.Min(color.R, Math.Min(color.G, color.B)) > 220 &&
        Math.Max(color.R, Math.Max(color.G, color.B)) - Math.Min(color.R, Math.Min(color.G, color.B)) < 20;

    // Stock system blues used by the hosted dialogs; they are chrome, not brand colour.
    private static bool LegacyBlue(Color color)
    {
        // Packs the channels as 0xRRGGBB to compare against the listed values.
        int rgb = (color.R << 16) | (color.G << 8) | color.B;
        return rgb is 0x0054A3 or 0x0054A6 or 0x0072BC or 0x0078D7 or 0x007ACC or 0x0088CC or
            0x1E90FF or 0x218FD9 or 0x3399FF;
    }

    // Accent colours painted by the welcome / getting-started tiles.
    private static bool WelcomeColor(Color color) =>
        (color.R << 16 | color.G << 8 | color.B) is
            0x873A14 or 0xE46C0A or 0xF26522 or 0xFD7713 or 0xFFB343;

    /// <summary>
    /// Ancestors are matched by full type name, so no reference to the assemblies that define them
    /// is needed.
    /// </summary>
    private static bool InWelcomeTile(FrameworkElement element)
    {
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current.GetType().FullName is "Microsoft.ActiveDirectory.UI.Overview.GettingStartedTileControl" or
                "Microsoft.Windows.ServerManager.Common.Controls.WelcomeTile")
                return true;
        return false;
    }

    // The nearest interactive ancestor decides whether a background is in a
    // hover, pressed or selected state.
    private static bool Highlighted(FrameworkElement element)
    {
        // The first interactive ancestor decides even when it is idle: an idle ListBoxItem inside
        // a hovered button makes this false.
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is MenuItem item) return item.IsHighlighted;
            else if (current is ButtonBase button) return button.IsMouseOver || button.IsPressed;
            else if (current is ListBoxItem listItem) return listItem.IsSelected || listItem.IsMouseOver;
            else if (current is TreeViewItem treeItem) return treeItem.IsSelected || treeItem.IsMouseOver;
        return false;
    }

    // True inside an enabled, highlighted MenuItem.
    private static bool MenuHighlighted(FrameworkElement element)
    {
        // The nearest MenuItem decides; a disabled highlighted row does not count.
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is MenuItem item) return item.IsEnabled && item.IsHighlighted;
        return false;
    }

    // Text colour for highlighted menu rows: the palette text when it has enough
    // contrast against the selection, otherwise black or white.
    private DrawingColor MenuTextColor()
    {
        // Uses the sRGB relative luminance and contrast ratio; 4.5 is the common minimum for body
        // text. Example: selection luminance 0.2 gives 0.25/0.05 = 5 against black and 1.05/0.25 =
        // 4.2 against white, so black is chosen when the palette text falls short.
        static double Linear(byte channel)
        {
            double value = channel / 255.0;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        static double Luminance(DrawingColor color) =>
            0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
        static double Contrast(double first, double second) =>
            (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);

        double selection = Luminance(palette.Selection);
        if (Contrast(selection, Luminance(palette.Text)) >= 4.5) return palette.Text;
        return Contrast(selection, 0) >= Contrast(selection, 1) ? DrawingColor.Black : DrawingColor.White;
    }

    /// <summary>
    /// A solid brush whose colour maps to itself is returned as the same instance, so Watch sees no
    /// change to write; new brushes keep the authored opacity and are frozen. A null brush or an
    /// image or visual brush comes back unchanged.
    /// </summary>
    private Brush Map(FrameworkElement element, Brush original, Role role)
    {
        if (original is SolidColorBrush solid)
        {
            var mapped = MapColor(element, solid.Color, role);
            if (mapped == solid.Color) return original;
            var themed = new SolidColorBrush(mapped) { Opacity = solid.Opacity };
            themed.Freeze();
            return themed;
        }

        // Gradient brushes keep their geometry and opacity; only their stop colours are themed.
        if (original is GradientBrush gradient && (gradient.GradientStops.All(stop => Neutral(stop.Color) || LegacyBlue(stop.Color)) ||
            role == Role.Background && (element is Control or Panel or Border) && MenuHighlighted(element)))
        {
            var themedGradient = gradient.CloneCurrentValue();
            foreach (var stop in themedGradient.GradientStops)
                stop.Color = MapColor(element, stop.Color, role);
            themedGradient.Freeze();
            return themedGradient;
        }

        return original;
    }

    /// <summary>
    /// Rules are tried in order: transparent colours untouched, highlighted menu rows, welcome tile
    /// accents, pastel status colours, saturated colours kept, text on a coloured background kept,
    /// then the role table.
    /// </summary>
    private Color MapColor(FrameworkElement element, Color original, Role role)
    {
        if (original.A == 0) return original;

        // Highlighted menu rows use the selection background, accent border and
        // a contrasting text colour.
        if (MenuHighlighted(element))
        {
            DrawingColor? menuColor = role switch
            {
                Role.Background when element is Control or Panel or Border => palette.Selection,
                Role.Border => palette.Accent,
                Role.Text or Role.Glyph when Neutral(original) || LegacyBlue(original) => MenuTextColor(),
                _ => null
            };
            if (menuColor is { } foreground)
                return Color.FromArgb(role == Role.Background ? (byte)255 : original.A,
                    foreground.R, foreground.G, foreground.B);
        }

        // Welcome tile accents map to palette roles, but only inside the tile.
        if (WelcomeColor(original) && InWelcomeTile(element))
        {
            // As text or glyph, 0x873A14 becomes the palette text and the other welcome colours
            // the accent; as fill or border, 0xFFB343 becomes raised chrome and the others the
            // selection colour.
            DrawingColor authored = role is Role.Text or Role.Glyph
                ? ((original.R << 16) | (original.G << 8) | original.B) == 0x873A14 ? palette.Text : palette.Accent
                : ((original.R << 16) | (original.G << 8) | original.B) == 0xFFB343 ? palette.Raised : palette.Selection;
            return Color.FromArgb(original.A, authored.R, authored.G, authored.B);
        }

        // Pastel status fills and frames keep their meaning in palette colours.
        if (role is Role.Background or Role.Border)
        {
            if (Pastel(original, role) is { } semanticFrame)
                return Color.FromArgb(original.A, semanticFrame.R, semanticFrame.G, semanticFrame.B);
        }

        bool neutral = Neutral(original), legacyBlue = LegacyBlue(original);
        // Saturated authored colours carry information and stay as they are.
        if (!neutral && !legacyBlue) return original;

        // Text on a coloured surface keeps its authored contrast.
        if (role == Role.Text && HasSemanticBackground(element))
            return original;

        // For grey colours R stands in for brightness. Example: grey text with R 128 becomes Muted
        // and with R 40 Text; a grey background with R 80 becomes Header, R 180 Raised, R 240
        // Surface. Disabled text is checked before the blue case, so disabled blue text is muted.
        DrawingColor target = role switch
        {
            Role.Border => palette.Border,
            Role.Selection => palette.Selection,
            Role.Text or Role.Glyph when !element.IsEnabled => palette.Muted,
            Role.Text or Role.Glyph when legacyBlue => palette.Accent,
            Role.Text or Role.Glyph when original.R is >= 90 and <= 175 => palette.Muted,
            Role.Text or Role.Glyph => palette.Text,
            Role.Background when Highlighted(element) => palette.Selection,
            // Authored luminance picks the surface depth: dark greys become the
            // header, mid greys raised chrome, light greys the surface.
            _ => legacyBlue ? palette.Selection : original.R < 110 ? palette.Header
                 : original.R < 225 ? palette.Raised : palette.Surface
        };
        return Color.FromArgb(original.A, target.R, target.G, target.B);
    }

    // Light saturated colours are status hints: blue maps to accent/selection,
    // red/amber/green to danger/warning/success. Backgrounds get a quiet tint of
    // the status colour over the surface, borders the status colour itself.
    private DrawingColor? Pastel(Color color, Role role)
    {
        int min = Math.Min(color.R, Math.Min(color.G, color.B));
        int max = Math.Max(color.R, Math.Max(color.G, color.B));
        if (min < 170 || max - min < 15 || Neutral(color)) return null;
        float hue = DrawingColor.FromArgb(color.R, color.G, color.B).GetHue();
        if (hue >= 170 && hue < 260) return role == Role.Border ? palette.Accent : palette.Selection;
        DrawingColor? semantic = hue is < 20 or >= 330 ? palette.Danger :
            hue < 75 ? palette.Warning : hue < 170 ? palette.Success : null;
        if (semantic is not DrawingColor target) return null;
        if (role == Role.Border) return target;
        // The blend weight: 0.22 toward the status colour in dark palettes, 0.16 in light ones;
        // the int casts truncate.
        float amount = palette.IsDark ? 0.22f : 0.16f;
        return DrawingColor.FromArgb(255,
            (int)(palette.Surface.R + (target.R - palette.Surface.R) * amount),
            (int)(palette.Surface.G + (target.G - palette.Surface.G) * amount),
            (int)(palette.Surface.B + (target.B - palette.Surface.B) * amount));
    }

    // True when the element or one of its ancestors has an opaque, saturated
    // authored background that is neither a legacy blue nor a palette colour.
    private bool HasSemanticBackground(FrameworkElement element)
    {
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is not FrameworkElement ancestor || !elements.TryGetValue(ancestor, out var theme)) continue;
            foreach (var watch in theme.Watches.Where(w => w.Role == Role.Background))
            {
                if (watch.Original is not SolidColorBrush { Color: { A: > 128 } color }) continue;
                if (WelcomeColor(color) && InWelcomeTile(ancestor)) continue;
                if (Math.Max(color.R, Math.Max(color.G, color.B)) - Math.Min(color.R, Math.Min(color.G, color.B)) <= 50) continue;
                if (LegacyBlue(color)) continue;
                if (IsPaletteColor(color)) continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Compares RGB only, so a palette colour at any alpha matches.
    /// </summary>
    private bool IsPaletteColor(Color color) =>
        new[] { palette.Canvas, palette.Surface, palette.Raised, palette.Text, palette.Muted,
            palette.Accent, palette.Selection, palette.Border, palette.Header }
            .Any(item => item.R == color.R && item.G == color.G && item.B == color.B);

    /// <summary>
    /// Frozen so the brush cannot change afterwards and can be shared by every element that
    /// resolves the key.
    /// </summary>
    private static SolidColorBrush Solid(DrawingColor color)
    {
        var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)); brush.Freeze(); return brush;
    }

    /// <summary>
    /// Marks the instance disposed first so Apply, ThemeNativePage and AttachSecondary stop using
    /// it, then unhooks discovery, forwards Dispose to secondaries on their own dispatchers and
    /// restores authored brushes. The class handlers stay registered; once active is cleared they
    /// find no theme on this thread.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (!secondary) main.Dispatcher.Hooks.OperationCompleted -= DiscoverWindows;
        lock (secondaryThemes)
        {
            foreach (var secondary in secondaryThemes.ToArray())
                if (!secondary.main.Dispatcher.HasShutdownStarted)
                    secondary.main.Dispatcher.BeginInvoke(new Action(secondary.Dispose));
        }
        foreach (var element in elements.Values) element.Dispose();
        elements.Clear();
        windows.Clear();
        popups.Clear();
        native.Dispose();
        // Stop theming WinForms message boxes on this thread.
        nativeMessages.Dispose();
        // Cleared only when this instance is still the active one, so a newer theme on the thread
        // is left in place.
        if (active?.TryGetTarget(out var current) == true && ReferenceEquals(current, this)) active = null;
    }

    /// <summary>
    /// Per element: Watches map the brush properties its type has, structural hooks queue a new
    /// walk when content, items, navigation or popups change, and state hooks repaint the subtree
    /// on hover, press, selection or enablement. Every subscription is recorded in unhook for
    /// Dispose.
    /// </summary>
    private sealed class ElementTheme
    {
        private readonly DsacTheme theme;
        private readonly FrameworkElement element;
        private readonly List<Action> unhook = new();
        internal readonly List<Watch> Watches = new();

        internal ElementTheme(DsacTheme theme, FrameworkElement element)
        {
            this.theme = theme;
            this.element = element;
            // Retheme only after real structural or state changes.
            RoutedEventHandler unloaded = (_, _) => theme.Unloaded(element);
            element.Unloaded += unloaded;
            unhook.Add(() => element.Unloaded -= unloaded);
            if (element is ItemsControl items)
            {
                EventHandler generated = (_, _) => theme.Schedule(element);
                items.ItemContainerGenerator.StatusChanged += generated;
                unhook.Add(() => items.ItemContainerGenerator.StatusChanged -= generated);
            }
            if (element is Frame frame)
            {
                NavigatedEventHandler navigated = (_, _) => theme.Schedule(frame);
                frame.Navigated += navigated;
                unhook.Add(() => frame.Navigated -= navigated);
            }
            if (element is Popup popup)
            {
                EventHandler opened = (_, _) => { if (popup.Child is not null) theme.Schedule(popup.Child); };
                popup.Opened += opened;
                unhook.Add(() => popup.Opened -= opened);
            }
            // Only the context menu set when this ElementTheme is built is hooked.
            if (element.ContextMenu is { } menu)
            {
                RoutedEventHandler opened = (_, _) => theme.Schedule(menu);
                menu.Opened += opened;
                unhook.Add(() => menu.Opened -= opened);
            }
            if (element is ContentControl)
                Structure(ContentControl.ContentProperty);
            if (element is ContentPresenter)
                Structure(ContentPresenter.ContentProperty);
            if (element is ButtonBase or MenuItem or ListBoxItem or TreeViewItem)
            {
                // Interactive state changes repaint the element's subtree.
                State(UIElement.IsMouseOverProperty);
                State(UIElement.IsEnabledProperty);
                if (element is MenuItem) State(MenuItem.IsHighlightedProperty);
                if (element is ButtonBase) State(ButtonBase.IsPressedProperty);
                if (element is ListBoxItem) State(ListBoxItem.IsSelectedProperty);
                if (element is TreeViewItem) State(TreeViewItem.IsSelectedProperty);
            }
            if (element is Control)
            {
                RolePair(Control.BackgroundProperty, Role.Background);
                RolePair(Control.ForegroundProperty, Role.Text);
                RolePair(Control.BorderBrushProperty, Role.Border);
            }
            if (element is Panel) RolePair(Panel.BackgroundProperty, Role.Background);
            if (element is Border)
            {
                RolePair(Border.BackgroundProperty, Role.Background);
                RolePair(Border.BorderBrushProperty, Role.Border);
            }
            if (element is TextBlock)
            {
                // The background is watched first so it is known when the
                // foreground's contrast check runs.
                RolePair(TextBlock.BackgroundProperty, Role.Background);
                RolePair(TextBlock.ForegroundProperty, Role.Text);
            }
            // The inherited text colour set on containers is themed where it is set, so children
            // that inherit it get the mapped colour.
            if (element is ContentPresenter or Panel or Border)
                RolePair(TextElement.ForegroundProperty, Role.Text);
            if (element is Shape shape)
            {
                // Named template parts get a fixed role; other rectangles and ellipses are fills,
                // while paths, lines and other shapes count as glyphs.
                var role = shape.Name switch
                {
                    "BackgroundFill" or "Background" or "PART_Background" => Role.Background,
                    "InnerBorder" or "OuterBorder" => Role.Border,
                    _ => shape is Rectangle or Ellipse ? Role.Background : Role.Glyph
                };
                RolePair(Shape.FillProperty, role);
                RolePair(Shape.StrokeProperty, shape is Rectangle or Ellipse ? Role.Border : Role.Glyph);
            }
            if (element is TextBoxBase)
            {
                RolePair(TextBoxBase.CaretBrushProperty, Role.Text);
                RolePair(TextBoxBase.SelectionBrushProperty, Role.Selection);
            }
            if (element is PasswordBox)
            {
                RolePair(PasswordBox.CaretBrushProperty, Role.Text);
                RolePair(PasswordBox.SelectionBrushProperty, Role.Selection);
            }
        }

        internal void Apply()
        {
            foreach (var watch in Watches) watch.Apply();
        }

        internal void Dispose()
        {
            foreach (var watch in Watches) watch.Dispose();
            foreach (var action in unhook) action();
        }

        private void RolePair(DependencyProperty property, Role role)
        {
            // Keeps at most one Watch per property; if two branches name the same property, the
            // first role given wins.
            if (Watches.All(w => w.Property != property)) Watches.Add(new Watch(theme, element, property, role));
        }

        private void State(DependencyProperty property)
        {
            // The subscription is made per element and removed again in Dispose through unhook.
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType());
            EventHandler changed = (_, _) => theme.RefreshTree(element);
            descriptor.AddValueChanged(element, changed);
            unhook.Add(() => descriptor.RemoveValueChanged(element, changed));
        }

        /// <summary>
        /// A change of content queues one walk of this element, so a new child tree is observed
        /// once it has loaded.
        /// </summary>
        private void Structure(DependencyProperty property)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType());
            EventHandler changed = (_, _) => theme.Schedule(element);
            descriptor.AddValueChanged(element, changed);
            unhook.Add(() => descriptor.RemoveValueChanged(element, changed));
        }
    }

    // Keeps the authored brush separate from the themed value: programmatic
    // updates are remapped, while the theme's own writes are ignored.
    private sealed class Watch
    {
        private readonly DsacTheme theme;
        private readonly FrameworkElement element;
        private readonly DependencyPropertyDescriptor descriptor;
        /// <summary>
        /// The brush this watch last computed; a later value reference-equal to it is treated as
        /// the theme's own result rather than an authored change.
        /// </summary>
        private Brush? applied;
        /// <summary>
        /// writing is set around the theme's own SetCurrentValue so the synchronous change callback
        /// is ignored; pending allows one queued remap at a time.
        /// </summary>
        private bool writing, pending, disposed;

        internal DependencyProperty Property { get; }
        internal Role Role { get; }
        internal Brush? Original { get; private set; }

        internal Watch(DsacTheme theme, FrameworkElement element, DependencyProperty property, Role role)
        {
            this.theme = theme; this.element = element; Property = property; Role = role;
            // A value that is unset or not a Brush gives null, which Map returns unchanged.
            Original = element.GetValue(property) as Brush;
            descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType())!;
            descriptor.AddValueChanged(element, Changed);
        }

        /// <summary>
        /// Example: a binding sets a grey background; Original takes the new brush and one remap is
        /// queued at DataBind priority.
        /// </summary>
        private void Changed(object? sender, EventArgs e)
        {
            if (writing) return;
            var value = element.GetValue(Property) as Brush;
            // Reference equality: an equal but different brush instance counts as an authored
            // change.
            if (ReferenceEquals(value, applied)) return;
            // Updated even while a remap is queued or after disposal, so the queued remap uses the
            // latest authored value.
            Original = value;
            if (pending || disposed) return;
            pending = true;
            // One deferred remap sees the settled authored value and avoids an update storm.
            element.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
            {
                pending = false;
                if (!disposed) Apply();
            });
        }

        internal void Apply()
        {
            // If the property already holds the mapped brush, nothing is written and no change
            // callback fires.
            applied = theme.Map(element, Original!, Role);
            if (ReferenceEquals(element.GetValue(Property), applied)) return;
            // SetCurrentValue changes the value without replacing a binding or local value;
            // finally resets writing even if the write throws.
            try { writing = true; element.SetCurrentValue(Property, applied); }
            finally { writing = false; }
        }

        /// <summary>
        /// The authored brush is written back only while the property still holds this watch's
        /// brush; a value set by something else since then is left alone.
        /// </summary>
        internal void Dispose()
        {
            disposed = true;
            descriptor.RemoveValueChanged(element, Changed);
            if (applied is not null && ReferenceEquals(element.GetValue(Property), applied))
                element.SetCurrentValue(Property, Original);
        }
    }
}
