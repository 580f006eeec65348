/*
 * Recolours a WPF host window, the windows and popups judged to belong with it, and their visual
 * trees to a HostPalette. Class-level Loaded, Unloaded and menu or tooltip open and close handlers
 * are registered once per process, and each routes its event to the theme active on the raising
 * thread. The primary theme also rescans the application's windows after every dispatcher
 * operation, and forwards palette changes and disposal to secondary themes made for windows
 * attached from threads without a live theme. Each observed element gets an ElementTheme holding
 * one Watch per brush property, which keeps the last brush set by anyone else and writes a
 * palette-mapped copy that Dispose later reverses.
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
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App.Hosting;

internal sealed class DsacTheme:IDisposable
{
    /// <summary>
    /// Per thread, because WPF elements are thread-affine: the class handlers look up the theme of
    /// the thread that raised the event, so a secondary theme on another UI thread handles its own
    /// elements.
    /// </summary>
    [ThreadStatic]
    static WeakReference<DsacTheme>? active;
    /// <summary>
    /// The non-secondary theme, which AttachSecondary uses as the root that owns new secondary
    /// themes and supplies their palette.
    /// </summary>
    static WeakReference<DsacTheme>? primary;
    static readonly object registrationLock=new();
    /// <summary>
    /// Class handlers cannot be unregistered, so only the first theme built registers them; later
    /// themes are reached through active.
    /// </summary>
    static bool registered;

    readonly bool secondary;
    /// <summary>
    /// Guarded by a lock on the list itself, since window Closed handlers, Apply and Dispose may
    /// touch it from different threads.
    /// </summary>
    readonly List<DsacTheme> secondaryThemes=[];
    readonly Application application;
    readonly Window main;
    /// <summary>
    /// Every element currently themed; ObserveTree and Loaded add entries, and Unloaded and Dispose
    /// remove them.
    /// </summary>
    readonly Dictionary<FrameworkElement,ElementTheme> elements=new();
    /// <summary>
    /// Windows accepted by BelongsToDsac; a window whose owner is in this set is accepted too.
    /// </summary>
    readonly HashSet<Window> windows=[];
    readonly HashSet<FrameworkElement> popups=[];
    /// <summary>
    /// Roots with a queued observation pass, so repeated triggers before it runs queue a root only
    /// once.
    /// </summary>
    readonly HashSet<DependencyObject> pending=[];
    readonly DsacNativeTheme native=new();
    readonly IDisposable nativeMessages;
    /// <summary>
    /// Stops a nested DiscoverWindows call while a scan is enumerating.
    /// </summary>
    bool discovering;
    /// <summary>
    /// Lets the constructor's Apply run even though palette already equals its argument.
    /// </summary>
    bool appliedOnce;
    RENDAREN.ServerManager.Host.HostPalette palette;
    bool disposed;

    enum Role{Background,Text,Border,Glyph,Selection}

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window,int attribute,ref int value,int size);

    internal int ObservedElements=>elements.Count;
    internal bool Observes(FrameworkElement element)=>elements.ContainsKey(element);
    internal Window[] SecondaryWindows{get{lock(secondaryThemes)return secondaryThemes.Select(t=>t.main).ToArray();}}

    internal DsacTheme(Application application,Window main,RENDAREN.ServerManager.Host.HostPalette palette,bool secondary=false)
    {
        this.application=application;
        this.main=main;
        this.palette=palette;
        this.secondary=secondary;
        // The callback reads the field, so native message boxes on this thread follow later
        // palette changes.
        nativeMessages=NativeMessageBoxTheme.AttachCurrentThread(()=>this.palette);
        // Fires after each dispatcher operation, so windows opened by any work on this thread are
        // found soon after they appear.
        if(!secondary)main.Dispatcher.Hooks.OperationCompleted+=DiscoverWindows;
        active=new WeakReference<DsacTheme>(this);
        if(!secondary)primary=new WeakReference<DsacTheme>(this);

        lock(registrationLock)if(!registered)
        {
            registered=true;
            // The trailing true delivers events already marked handled; each handler does nothing
            // when the raising thread has no active theme.
            EventManager.RegisterClassHandler(typeof(FrameworkElement),FrameworkElement.LoadedEvent,new RoutedEventHandler((sender,_)=>{if(active?.TryGetTarget(out var theme)==true)theme.Loaded((FrameworkElement)sender);}),true);
            EventManager.RegisterClassHandler(typeof(FrameworkElement),FrameworkElement.UnloadedEvent,new RoutedEventHandler((sender,_)=>{if(active?.TryGetTarget(out var theme)==true)theme.Unloaded((FrameworkElement)sender);}),true);
            EventManager.RegisterClassHandler(typeof(ContextMenu),ContextMenu.OpenedEvent,new RoutedEventHandler((sender,_)=>{if(active?.TryGetTarget(out var theme)==true)theme.OpenPopup((FrameworkElement)sender);}),true);
            EventManager.RegisterClassHandler(typeof(ContextMenu),ContextMenu.ClosedEvent,new RoutedEventHandler((sender,_)=>{if(active?.TryGetTarget(out var theme)==true)theme.popups.Remove((FrameworkElement)sender);}),true);
            EventManager.RegisterClassHandler(typeof(ToolTip),ToolTip.OpenedEvent,new RoutedEventHandler((sender,_)=>{if(active?.TryGetTarget(out var theme)==true)theme.OpenPopup((FrameworkElement)sender);}),true);
            EventManager.RegisterClassHandler(typeof(ToolTip),ToolTip.ClosedEvent,new RoutedEventHandler((sender,_)=>{if(active?.TryGetTarget(out var theme)==true)theme.popups.Remove((FrameworkElement)sender);}),true);
        }

        // The first Apply installs resources and observes the main tree before the main window is
        // registered below.
        Apply(palette);
        // The caller's window may already have finished loading/rendering by
        // the time setup begins, producing no further lifecycle event.
        BelongsToDsac(main);
        if(!secondary)DiscoverWindows(this,null);
    }

    /// <summary>
    /// When the calling thread already has a live theme, the window is offered to it; otherwise a
    /// secondary theme with the root's palette is built here, becomes this thread's active theme,
    /// and is disposed and dropped when the window closes.
    /// </summary>
    internal static void AttachSecondary(Window window)
    {
        if(primary is null||!primary.TryGetTarget(out var root)||root.disposed)return;
        if(active?.TryGetTarget(out var current)==true&&!current.disposed){current.BelongsToDsac(window);return;}

        DsacTheme theme;
        lock(root.secondaryThemes)
        {
            // Rechecked under the lock, since the root may have been disposed after the first
            // check.
            if(root.disposed)return;
            theme=new DsacTheme(root.application,window,root.palette,secondary:true);
            root.secondaryThemes.Add(theme);
        }
        window.Closed+=(_,_)=>
        {
            theme.Dispose();
            lock(root.secondaryThemes)root.secondaryThemes.Remove(theme);
        };
    }

    /// <summary>
    /// Does nothing before the host has created its native handle or when the calling thread has no
    /// live theme.
    /// </summary>
    internal static void ThemeNativePage(HwndHost host)
    {
        if(active?.TryGetTarget(out var theme)==true&&!theme.disposed&&host.Handle!=IntPtr.Zero)
            theme.native.Apply(host.Handle,theme.palette);
    }

    void DiscoverWindows(object? sender,DispatcherHookEventArgs? e)
    {
        if(discovering)return;
        try
        {
            discovering=true;
            // Windows already tracked are skipped, so the scan after each dispatcher operation
            // only does work for new ones; windows on other dispatchers are left to secondary
            // themes.
            foreach(Window window in application.Windows)
                if(window.Dispatcher==main.Dispatcher&&!windows.Contains(window)&&BelongsToDsac(window))Schedule(window);
        }
        finally{discovering=false;}
    }

    /// <summary>
    /// Loaded priority runs after pending layout and rendering, so templates have produced the
    /// children the pass walks. The pass is dropped once this theme is no longer the thread's
    /// active one, which Dispose arranges, and for an element that is no longer loaded.
    /// </summary>
    void Schedule(DependencyObject root)
    {
        if(!pending.Add(root))return;
        main.Dispatcher.BeginInvoke(DispatcherPriority.Loaded,new Action(()=>
        {
            pending.Remove(root);
            if(active?.TryGetTarget(out var current)==true&&ReferenceEquals(current,this)&&
                (root is not FrameworkElement element||element.IsLoaded))ObserveTree(root);
        }));
    }

    /// <summary>
    /// A popup has its own presentation source, so it needs the resource overrides itself; it stays
    /// tracked until the Closed class handler removes it, so Apply can refresh it.
    /// </summary>
    void OpenPopup(FrameworkElement popup)
    {
        if(!BelongsToDsac(popup))return;
        popups.Add(popup);
        InstallResources(popup);
        Schedule(popup);
    }

    /// <summary>
    /// Re-installs resources on each tracked root, observes anything new in the main tree, then
    /// re-maps every watch from its stored original. Secondary themes are updated on their own
    /// dispatchers unless those are shutting down.
    /// </summary>
    internal void Apply(RENDAREN.ServerManager.Host.HostPalette next)
    {
        if(disposed)return;
        if(appliedOnce&&Equals(palette,next))return;
        appliedOnce=true;
        palette=next;
        InstallResources(main);
        foreach(var window in windows.Where(w=>!ReferenceEquals(w,main)))InstallResources(window);
        foreach(var popup in popups.ToArray())InstallResources(popup);
        ObserveTree(main);
        foreach(var watch in elements.Values.ToArray())watch.Apply();
        lock(secondaryThemes)foreach(var theme in secondaryThemes.ToArray())if(!theme.main.Dispatcher.HasShutdownStarted)theme.main.Dispatcher.BeginInvoke(new Action(()=>theme.Apply(next)));
    }

    /// <summary>
    /// Depth-first over the visual tree; observed elements keep their watches, so a repeated call
    /// only adds what is new.
    /// </summary>
    void ObserveTree(DependencyObject root)
    {
        if(root is FrameworkElement element&&!elements.ContainsKey(element))
        {
            var watch=new ElementTheme(this,element);
            elements.Add(element,watch);
            watch.Apply();
        }
        if(root is HwndHost host&&host.Handle!=IntPtr.Zero)native.Apply(host.Handle,palette);
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)ObserveTree(VisualTreeHelper.GetChild(root,i));
    }

    /// <summary>
    /// Re-maps only elements already observed. MapColor consults the pointer, selection and enabled
    /// state of ancestors, so when these change the descendants' own brush values, and therefore
    /// their watches, stay unchanged and must be re-applied from here.
    /// </summary>
    void RefreshTree(DependencyObject root)
    {
        if(root is FrameworkElement element&&elements.TryGetValue(element,out var watch))watch.Apply();
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)RefreshTree(VisualTreeHelper.GetChild(root,i));
    }

    /// <summary>
    /// Overrides the system colour brush keys in the element's own resources so that dynamic
    /// lookups in its subtree resolve palette brushes; each assignment replaces the previous entry,
    /// which is how a new palette takes effect.
    /// </summary>
    void InstallResources(FrameworkElement window)
    {
        RENDAREN.ServerManager.Host.HostResources.Apply(window,palette);
        void Resource(ResourceKey key,System.Drawing.Color color)=>window.Resources[key]=Solid(color);
        Resource(SystemColors.WindowBrushKey,palette.Surface);
        Resource(SystemColors.WindowTextBrushKey,palette.Text);
        Resource(SystemColors.ControlBrushKey,palette.Header);
        Resource(SystemColors.ControlTextBrushKey,palette.Text);
        Resource(SystemColors.MenuBrushKey,palette.Raised);
        Resource(SystemColors.MenuTextBrushKey,palette.Text);
        Resource(SystemColors.GrayTextBrushKey,palette.Muted);
        Resource(SystemColors.HighlightBrushKey,palette.Selection);
        Resource(SystemColors.HighlightTextBrushKey,palette.Text);
        Resource(SystemColors.HotTrackBrushKey,palette.Accent);
        Resource(SystemColors.ScrollBarBrushKey,palette.Raised);
        // Found by reflection and only when that assembly is already loaded; otherwise the dialog
        // header override is skipped.
        Type? common=AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a=>a.GetName().Name=="Microsoft.Management.UI")?.GetType("Microsoft.Management.UI.CommonResources");
        if(common?.GetField("DialogHeaderForegroundBrushKey")?.GetValue(null) is ResourceKey dialogAccent)Resource(dialogAccent,palette.Accent);
        // SetCurrentValue changes the effective font without replacing a binding or style as its
        // source.
        if(!string.IsNullOrWhiteSpace(palette.FontFamily))
            window.SetCurrentValue(Control.FontFamilyProperty,new FontFamily(palette.FontFamily));
        if(window is Window w)ApplyCaption(w);
    }

    /// <summary>
    /// The primary theme leaves its own main window's caption alone. Colours are packed with red in
    /// the low byte, as in a Win32 COLORREF: a Header of (0x20,0x30,0x40) becomes 0x403020. Without
    /// a handle yet it returns, and SourceInitialized calls it again.
    /// </summary>
    void ApplyCaption(Window window)
    {
        if(ReferenceEquals(window,main)&&!secondary)return;
        IntPtr handle=new WindowInteropHelper(window).Handle;
        if(handle==IntPtr.Zero)return;
        int dark=palette.IsDark?1:0;
        int caption=palette.Header.R|(palette.Header.G<<8)|(palette.Header.B<<16);
        int text=palette.Text.R|(palette.Text.G<<8)|(palette.Text.B<<16);
        DwmSetWindowAttribute(handle,20,ref dark,sizeof(int));
        DwmSetWindowAttribute(handle,35,ref caption,sizeof(int));
        DwmSetWindowAttribute(handle,36,ref text,sizeof(int));
        native.Apply(handle,palette);
    }

    bool BelongsToDsac(FrameworkElement element)
    {
        // A window belongs to the themed product when it is the host window,
        // comes from one of the console's assemblies, or is owned by a window
        // that already belongs to it.
        if(element.Dispatcher!=main.Dispatcher||System.Windows.Application.Current!=application)return false;

        // Windows are judged by their type's assembly and owner; other elements by their
        // ancestors.
        Window? window=element as Window??Window.GetWindow(element);
        if(window is null)
        {
            // Elements outside any window belong through an observed ancestor
            // or through the placement target of their menu, tooltip or popup.
            for(DependencyObject? current=element;current!=null;current=VisualTreeHelper.GetParent(current))
            {
                if(current==main||current is FrameworkElement watched&&elements.ContainsKey(watched))return true;
                // The walk stops at the first menu, tooltip or popup and defers to its placement
                // target, checked recursively.
                if(current is ContextMenu menu)
                    return menu.PlacementTarget is FrameworkElement menuTarget&&BelongsToDsac(menuTarget);
                if(current is ToolTip toolTip)
                    return toolTip.PlacementTarget is FrameworkElement tooltipTarget&&BelongsToDsac(tooltipTarget);
                if(current is Popup popup)
                    return popup.PlacementTarget is FrameworkElement popupTarget&&BelongsToDsac(popupTarget);
            }
            return false;
        }

        // Acceptance through Owner needs the owner to be tracked first, so ownership chains are
        // recognised from the top down; a window refused now can be accepted by a later scan.
        bool owned=ReferenceEquals(window,main)||
            window.GetType().Assembly.GetName().Name is "dsac" or "ServerManager" or "Microsoft.Management.UI"||
            (window.GetType().Assembly.GetName().Name?.StartsWith("Microsoft.Windows.ServerManager.",StringComparison.Ordinal)==true)||
            ReferenceEquals(window.Owner,main)||(window.Owner!=null&&windows.Contains(window.Owner));
        // windows.Add fails for a window already tracked, so resources and event hooks are set up
        // only on first acceptance.
        if(owned&&windows.Add(window))
        {
            InstallResources(window);
            window.Loaded+=(_,_)=>Schedule(window);
            window.ContentRendered+=(_,_)=>Schedule(window);
            // SourceInitialized is when the window first has a native handle, so the caption is
            // coloured then.
            window.SourceInitialized+=(_,_)=>ApplyCaption(window);
            window.Closed+=(_,_)=>windows.Remove(window);
            // A window that has already loaded raises no further Loaded event.
            if(window.IsLoaded)Schedule(window);
        }
        return owned;
    }

    /// <summary>
    /// Reached from the Loaded class handler; an accepted element has its watches mapped at once.
    /// </summary>
    void Loaded(FrameworkElement element)
    {
        if(element.Dispatcher==main.Dispatcher&&!elements.ContainsKey(element)&&BelongsToDsac(element))
        {
            var watch=new ElementTheme(this,element);
            elements.Add(element,watch);
            watch.Apply();
        }
    }

    /// <summary>
    /// Both the class handler and the element's own Unloaded subscription call here; the second
    /// call finds no entry. Disposing the ElementTheme unhooks it and restores brushes it still
    /// controls.
    /// </summary>
    void Unloaded(FrameworkElement element)
    {
        if(element.Dispatcher==main.Dispatcher&&elements.TryGetValue(element,out var watch))
        {
            elements.Remove(element);
            watch.Dispose();
        }
    }

    /// <summary>
    /// Channels within 3 of red, or all above 220 with a spread under 20: (200,202,199) passes the
    /// first test, (240,235,225) the second, (240,200,180) neither.
    /// </summary>
    static bool Neutral(Color color)
    {
        return Math.Abs(color.R-color.G)<=3&&Math.Abs(color.R-color.B)<=3||
            Math.Min(color.R,Math.Min(color.G,color.B))>220&&
            Math.Max(color.R,Math.Max(color.G,color.B))-Math.Min(color.R,Math.Min(color.G,color.B))<20;
    }

    /// <summary>
    /// Like WelcomeColor, matches exact RGB values with alpha ignored.
    /// </summary>
    static bool LegacyBlue(Color color)
    {
        int rgb=(color.R<<16)|(color.G<<8)|color.B;
        return rgb is 0x0054A3 or 0x0054A6 or 0x0072BC or 0x0078D7 or 0x007ACC
            or 0x0088CC or 0x1E90FF or 0x218FD9 or 0x3399FF;
    }

    static bool WelcomeColor(Color color)
    {
        int rgb=(color.R<<16)|(color.G<<8)|color.B;
        return rgb is 0x873A14 or 0xE46C0A or 0xF26522 or 0xFD7713 or 0xFFB343;
    }

    /// <summary>
    /// Type names are compared as strings; any matching ancestor counts.
    /// </summary>
    static bool InWelcomeTile(FrameworkElement element)
    {
        for(DependencyObject? current=element;current!=null;
            current=VisualTreeHelper.GetParent(current))
            if(current.GetType().FullName is "Microsoft.ActiveDirectory.UI.Overview.GettingStartedTileControl"
                or "Microsoft.Windows.ServerManager.Common.Controls.WelcomeTile")return true;
        return false;
    }

    /// <summary>
    /// The nearest interactive ancestor decides, even when one further up is highlighted.
    /// </summary>
    static bool Highlighted(FrameworkElement element)
    {
        for(DependencyObject? current=element;current!=null;current=VisualTreeHelper.GetParent(current))
        {
            if(current is MenuItem menu)return menu.IsHighlighted;
            if(current is ButtonBase button)return button.IsMouseOver||button.IsPressed;
            if(current is ListBoxItem item)return item.IsSelected||item.IsMouseOver;
            if(current is TreeViewItem treeItem)return treeItem.IsSelected||treeItem.IsMouseOver;
        }
        return false;
    }

    /// <summary>
    /// Only the nearest MenuItem counts, and it must be enabled.
    /// </summary>
    static bool MenuHighlighted(FrameworkElement element)
    {
        for(DependencyObject? current=element;current!=null;current=VisualTreeHelper.GetParent(current))
            if(current is MenuItem menu)return menu.IsEnabled&&menu.IsHighlighted;
        return false;
    }

    /// <summary>
    /// Keeps the palette text when its contrast ratio against the selection, from sRGB relative
    /// luminance, is at least 4.5; otherwise black or white, whichever contrasts more. A selection
    /// of luminance 0.2 gives 5.0 against black and 4.2 against white, so black.
    /// </summary>
    System.Drawing.Color MenuTextColor()
    {
        double Linear(byte channel)
        {
            double value=channel/255.0;
            return value<=0.04045?value/12.92:Math.Pow((value+0.055)/1.055,2.4);
        }
        double Luminance(System.Drawing.Color color)
            =>0.2126*Linear(color.R)+0.7152*Linear(color.G)+0.0722*Linear(color.B);
        double Contrast(double a,double b)=>(Math.Max(a,b)+0.05)/(Math.Min(a,b)+0.05);
        double selection=Luminance(palette.Selection);
        if(Contrast(selection,Luminance(palette.Text))>=4.5)return palette.Text;
        return Contrast(selection,0)>=Contrast(selection,1)?System.Drawing.Color.Black:System.Drawing.Color.White;
    }

    /// <summary>
    /// An unchanged colour returns the original instance, which Watch relies on to skip writes and
    /// to know there is nothing to restore. Gradients are remapped only when every stop is neutral
    /// or a listed blue, or as the background of a control, panel or border under a highlighted
    /// menu item; other brush kinds pass through.
    /// </summary>
    Brush? Map(FrameworkElement element,Brush? original,Role role)
    {
        if(original is SolidColorBrush solid)
        {
            Color color=MapColor(element,solid.Color,role);
            if(color==solid.Color)return original;
            var mapped=new SolidColorBrush(color){Opacity=solid.Opacity};
            mapped.Freeze();
            return mapped;
        }
        if(original is GradientBrush gradient&&
            (gradient.GradientStops.All(s=>Neutral(s.Color)||LegacyBlue(s.Color))||
             (role==Role.Background&&element is Control or Panel or Border&&MenuHighlighted(element))))
        {
            var mapped=gradient.CloneCurrentValue();
            foreach(var stop in mapped.GradientStops)
                stop.Color=MapColor(element,stop.Color,role);
            mapped.Freeze();
            return mapped;
        }
        return original;
    }

    /// <summary>
    /// Rules are tried in order and the first that applies wins: transparent, highlighted menu
    /// item, welcome tile, pastel tint, then neutral or listed blue by role; any other colour is
    /// kept. Alpha comes from the original except for a highlighted menu background, which becomes
    /// opaque.
    /// </summary>
    Color MapColor(FrameworkElement element,Color original,Role role)
    {
        if(original.A==0)return original;
        if(MenuHighlighted(element))
        {
            System.Drawing.Color? menuColor=role switch
            {
                Role.Background when element is Control or Panel or Border=>palette.Selection,
                Role.Border=>palette.Accent,
                Role.Text or Role.Glyph when Neutral(original)||LegacyBlue(original)=>MenuTextColor(),
                _=>null,
            };
            if(menuColor is {} selected)
                return Color.FromArgb(role==Role.Background?(byte)255:original.A,selected.R,selected.G,selected.B);
        }
        if(WelcomeColor(original)&&InWelcomeTile(element))
        {
            System.Drawing.Color welcome=role is Role.Text or Role.Glyph
                ?(original.R<<16|original.G<<8|original.B)==0x873A14?palette.Text:palette.Accent
                :(original.R<<16|original.G<<8|original.B)==0xFFB343?palette.Raised:palette.Selection;
            return Color.FromArgb(original.A,welcome.R,welcome.G,welcome.B);
        }
        if((role==Role.Background||role==Role.Border)&&Pastel(original,role) is {} tint)
            return Color.FromArgb(original.A,tint.R,tint.G,tint.B);
        bool isNeutral=Neutral(original),isBlue=LegacyBlue(original);
        if(!isNeutral&&!isBlue)return original;
        // Text over an explicit saturated background keeps its own colour.
        if(role==Role.Text&&HasSemanticBackground(element))return original;

        // A grey background with red 128, not highlighted or blue, falls between 110 and 225 and
        // becomes Raised; as text, 128 lies in 90 to 175 and becomes Muted.
        var chosen=role switch
        {
            Role.Border=>palette.Border,
            Role.Selection=>palette.Selection,
            Role.Text or Role.Glyph=>
                !element.IsEnabled?palette.Muted:
                isBlue?palette.Accent:
                (original.R>=90&&original.R<=175)?palette.Muted:palette.Text,
            Role.Background=>
                Highlighted(element)?palette.Selection:
                isBlue?palette.Selection:
                original.R<110?palette.Header:original.R<225?palette.Raised:palette.Surface,
            _=>palette.Text,
        };
        return Color.FromArgb(original.A,chosen.R,chosen.G,chosen.B);
    }

    /// <summary>
    /// Only light, tinted colours qualify. Hues 170 to 260 take the accent or selection colour,
    /// other bands Danger, Warning or Success, and 260 to 330 no tint. Borders take the semantic
    /// colour itself; backgrounds move from Surface toward it by 22% on dark palettes, 16% on
    /// light: Surface (30,30,30) toward Danger (200,50,50) gives (67,34,34) after truncation.
    /// </summary>
    System.Drawing.Color? Pastel(Color color,Role role)
    {
        int low=Math.Min(color.R,Math.Min(color.G,color.B));
        int high=Math.Max(color.R,Math.Max(color.G,color.B));
        if(low<170||high-low<15||Neutral(color))return null;
        float hue=System.Drawing.Color.FromArgb(color.R,color.G,color.B).GetHue();
        if(hue>=170&&hue<260)return role==Role.Border?palette.Accent:palette.Selection;
        System.Drawing.Color? semantic=hue is >=330 or <20?palette.Danger
            :hue is >=20 and <75?palette.Warning
            :hue is >=75 and <170?palette.Success:null;
        if(semantic is not {} target)return null;
        if(role==Role.Border)return target;
        float amount=palette.IsDark?.22f:.16f;
        return System.Drawing.Color.FromArgb(255,
            (int)(palette.Surface.R+(target.R-palette.Surface.R)*amount),
            (int)(palette.Surface.G+(target.G-palette.Surface.G)*amount),
            (int)(palette.Surface.B+(target.B-palette.Surface.B)*amount));
    }

    /// <summary>
    /// Looks at the pre-mapping originals of background watches on the element and its observed
    /// ancestors. A mostly opaque solid colour with a channel spread over 50 counts, unless it is a
    /// listed blue, a palette colour, or a welcome colour inside a welcome tile: (200,40,40)
    /// counts, (120,120,140) does not.
    /// </summary>
    bool HasSemanticBackground(FrameworkElement element)
    {
        for(DependencyObject? current=element;current!=null;
            current=VisualTreeHelper.GetParent(current))
        {
            if(current is FrameworkElement owner&&
                elements.TryGetValue(owner,out var watch))
                foreach(var owned in watch.Watches.Where(w=>w.Role==Role.Background))
                    if(owned.Original is SolidColorBrush { Color.A: >128 } brush&&
                        (!WelcomeColor(brush.Color)||!InWelcomeTile(owner)))
                    {
                        int spread=Math.Max(brush.Color.R,Math.Max(brush.Color.G,brush.Color.B))-
                            Math.Min(brush.Color.R,Math.Min(brush.Color.G,brush.Color.B));
                        if(spread>50&&!LegacyBlue(brush.Color)&&!IsPaletteColor(brush.Color))
                            return true;
                    }
        }
        return false;
    }

    /// <summary>
    /// RGB only, so a background already painted with a palette colour never counts as semantic.
    /// </summary>
    bool IsPaletteColor(Color color)=>new[]
    {
        palette.Canvas,palette.Surface,palette.Raised,palette.Text,palette.Muted,palette.Accent,
        palette.Selection,palette.Border,palette.Header,
    }.Any(c=>c.R==color.R&&c.G==color.G&&c.B==color.B);

    /// <summary>
    /// Frozen, so the shared brush is immutable and usable from any thread.
    /// </summary>
    static SolidColorBrush Solid(System.Drawing.Color color)
    {
        var brush=new SolidColorBrush(Color.FromArgb(color.A,color.R,color.G,color.B));
        brush.Freeze();return brush;
    }

    /// <summary>
    /// Secondary themes are disposed on their own dispatchers, and each watch is disposed before
    /// clearing so brushes the theme wrote are put back. active is cleared only while it still
    /// points here, which also voids queued Schedule passes.
    /// </summary>
    public void Dispose()
    {
        if(disposed)return;
        disposed=true;
        if(!secondary)main.Dispatcher.Hooks.OperationCompleted-=DiscoverWindows;
        lock(secondaryThemes)foreach(var theme in secondaryThemes.ToArray())
            if(!theme.main.Dispatcher.HasShutdownStarted)theme.main.Dispatcher.BeginInvoke(new Action(theme.Dispose));
        foreach(var watch in elements.Values)watch.Dispose();
        elements.Clear();windows.Clear();popups.Clear();native.Dispose();
        nativeMessages.Dispose();
        if(active?.TryGetTarget(out var current)==true&&ReferenceEquals(current,this))active=null;
    }

    /// <summary>
    /// Every subscription adds an undo action to unhook, which Dispose runs after disposing the
    /// watches.
    /// </summary>
    sealed class ElementTheme
    {
        readonly DsacTheme theme;
        readonly FrameworkElement element;
        readonly List<Action> unhook=[];
        internal readonly List<Watch> Watches=[];

        internal ElementTheme(DsacTheme theme,FrameworkElement element)
        {
            this.element=element;this.theme=theme;
            element.Unloaded+=OnUnloaded;unhook.Add(()=>element.Unloaded-=OnUnloaded);
            // New item containers appear as the generator's status changes, so the subtree is
            // observed again.
            if(element is ItemsControl items)
            {
                EventHandler generated=(_,_)=>theme.Schedule(element);
                items.ItemContainerGenerator.StatusChanged+=generated;
                unhook.Add(()=>items.ItemContainerGenerator.StatusChanged-=generated);
            }
            if(element is System.Windows.Controls.Frame frame)
            {
                NavigatedEventHandler navigated=(_,_)=>theme.Schedule(frame);
                frame.Navigated+=navigated;unhook.Add(()=>frame.Navigated-=navigated);
            }
            // A popup's content lives in its own presentation source, so it is
            // observed when the popup opens.
            if(element is Popup popup)
            {
                EventHandler opened=(_,_)=>
                {
                    if(popup.Child!=null)theme.Schedule(popup.Child);
                };
                popup.Opened+=opened;unhook.Add(()=>popup.Opened-=opened);
            }
            // Only the context menu present at construction is hooked.
            if(element.ContextMenu is {} menu)
            {
                RoutedEventHandler opened=(_,_)=>theme.Schedule(menu);
                menu.Opened+=opened;unhook.Add(()=>menu.Opened-=opened);
            }

            // A content change can bring a new subtree, so another observation pass is queued.
            if(element is ContentControl)HookStyleProperty(ContentControl.ContentProperty);
            if(element is ContentPresenter)HookStyleProperty(ContentPresenter.ContentProperty);
            // Subscribe only for controls whose ordinary templates consult the
            // pointer and selection state.
            if(element is System.Windows.Controls.Primitives.ButtonBase or MenuItem or ListBoxItem or TreeViewItem)
            {
                HookRedraw(UIElement.IsMouseOverProperty);
                HookRedraw(UIElement.IsEnabledProperty);
                if(element is MenuItem)HookRedraw(MenuItem.IsHighlightedProperty);
                if(element is System.Windows.Controls.Primitives.ButtonBase)HookRedraw(System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty);
                if(element is ListBoxItem)HookRedraw(ListBoxItem.IsSelectedProperty);
                if(element is TreeViewItem)HookRedraw(TreeViewItem.IsSelectedProperty);
            }
            if(element is Control)
            {
                HookProperty(Control.BackgroundProperty,Role.Background);
                HookProperty(Control.ForegroundProperty,Role.Text);
                HookProperty(Control.BorderBrushProperty,Role.Border);
            }
            if(element is Panel)HookProperty(Panel.BackgroundProperty,Role.Background);
            if(element is System.Windows.Controls.Border)
            {
                HookProperty(Border.BackgroundProperty,Role.Background);
                HookProperty(Border.BorderBrushProperty,Role.Border);
            }
            if(element is TextBlock)
            {
                HookProperty(TextBlock.BackgroundProperty,Role.Background);
                HookProperty(TextBlock.ForegroundProperty,Role.Text);
            }
            if(element is ContentPresenter or Panel or Border)
                HookProperty(TextElement.ForegroundProperty,Role.Text);
            if(element is Shape shape)
            {
                // Named template parts choose the role; otherwise a rectangle or ellipse fill is
                // background and other shapes, such as paths, are glyphs.
                var role=shape.Name switch
                {
                    "BackgroundFill" or "Background" or "PART_Background"=>Role.Background,
                    "InnerBorder" or "OuterBorder"=>Role.Border,
                    _=>shape is Rectangle or Ellipse?Role.Background:Role.Glyph
                };
                HookProperty(Shape.FillProperty,role);
                HookProperty(Shape.StrokeProperty,shape is Rectangle or Ellipse?Role.Border:Role.Glyph);
            }
            if(element is TextBoxBase boxBase)
            {
                HookProperty(TextBoxBase.CaretBrushProperty,Role.Text);
                HookProperty(TextBoxBase.SelectionBrushProperty,Role.Selection);
            }
            if(element is PasswordBox password)
            {
                HookProperty(PasswordBox.CaretBrushProperty,Role.Text);
                HookProperty(PasswordBox.SelectionBrushProperty,Role.Selection);
            }
        }

        internal void Apply(){foreach(var watch in Watches)watch.Apply();}

        internal void Dispose()
        {
            foreach(var watch in Watches)watch.Dispose();
            foreach(var action in unhook)action();
        }

        void OnUnloaded(object sender,RoutedEventArgs e)=>theme.Unloaded(element);

        void HookStyleProperty(DependencyProperty property)
        {
            var descriptor=DependencyPropertyDescriptor.FromProperty(property,element.GetType());
            EventHandler changed=(_,_)=>theme.Schedule(element);
            descriptor.AddValueChanged(element,changed);
            unhook.Add(()=>descriptor.RemoveValueChanged(element,changed));
        }

        void HookRedraw(DependencyProperty property)
        {
            var descriptor=DependencyPropertyDescriptor.FromProperty(property,element.GetType());
            EventHandler changed=(_,_)=>theme.RefreshTree(element);
            descriptor.AddValueChanged(element,changed);
            unhook.Add(()=>descriptor.RemoveValueChanged(element,changed));
        }

        void HookProperty(DependencyProperty property,Role role)
        {
            // At most one watch per property, compared by reference, so no property gets two
            // writers.
            if(Watches.Any(w=>ReferenceEquals(w.Property,property)))return;

            Watches.Add(new Watch(theme,element,property,role));
        }
    }

    /// <summary>
    /// original is the last value set by anyone other than the theme; applied is the mapped brush
    /// the theme last wrote.
    /// </summary>
    sealed class Watch
    {
        readonly DsacTheme theme;
        readonly FrameworkElement element;
        readonly DependencyPropertyDescriptor descriptor;
        Brush? original;
        Brush? applied;
        bool writing;
        bool pending;
        bool disposed;

        internal System.Windows.DependencyProperty Property{get;}
        internal Role Role{get;}
        internal Brush? Original=>original;

        internal Watch(DsacTheme theme,FrameworkElement element,
            System.Windows.DependencyProperty property,Role role)
        {
            this.theme=theme;this.element=element;Property=property;Role=role;
            original=element.GetValue(property) as Brush;
            descriptor=DependencyPropertyDescriptor.FromProperty(property,element.GetType());
            descriptor.AddValueChanged(element,Changed);
        }

        /// <summary>
        /// The theme's own writes are ignored through writing, and a value equal to applied changes
        /// nothing; any other value becomes the new original. Changes arriving before the queued
        /// call runs collapse into one Apply, which sees the latest original.
        /// </summary>
        void Changed(object? sender,EventArgs e)
        {
            if(writing)return;
            // Capture the new value now, then repaint in one dispatcher batch.
            var current=element.GetValue(Property) as Brush;
            if(ReferenceEquals(current,applied))return;
            original=current;
            if(pending||disposed)return;
            pending=true;
            element.Dispatcher.BeginInvoke(DispatcherPriority.DataBind,new Action(()=>
            {
                pending=false;if(!disposed)Apply();
            }));
        }

        /// <summary>
        /// Always maps from original, so a palette change never maps an already mapped brush; the
        /// write is skipped when the mapped brush is already current.
        /// </summary>
        internal void Apply()
        {
            applied=theme.Map(element,original,Role);
            if(ReferenceEquals(element.GetValue(Property),applied))return;
            try{writing=true;element.SetCurrentValue(Property,applied);}
            finally{writing=false;}
        }

        /// <summary>
        /// The original is restored only while the theme's brush is still current, so a value
        /// someone else set since stays.
        /// </summary>
        internal void Dispose()
        {
            disposed=true;
            descriptor.RemoveValueChanged(element,Changed);
            if(!ReferenceEquals(applied,original)&&ReferenceEquals(element.GetValue(Property),applied))
                element.SetCurrentValue(Property,original);
        }
    }
}
