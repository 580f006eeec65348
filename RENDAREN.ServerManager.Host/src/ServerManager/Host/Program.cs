/*
 * Runs Server Manager's main window inside another process's window and drives it over a
 * line-based JSON protocol on standard input and output. Main checks that the first Initialize
 * message names a window owned by the process given with --parent. It then loads the Server
 * Manager assemblies from the given path, builds their application and window through reflection,
 * reparents that window as a borderless child and runs the WPF dispatcher. ReadCommands reads
 * later lines on a thread-pool task and queues each onto the dispatcher, where Command acts on it.
 * Replies, events and errors go back through Send. The process ends when the window closes, when
 * standard input ends, or when the supervising process exits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RENDAREN.App.Hosting;

namespace RENDAREN.ServerManager.Host
{
    internal static class Program
    {
        /// <summary>
        /// Binding flags used for every reflective lookup, so members are found whatever their
        /// visibility and whether they are static or instance.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Shared deserializer for incoming lines; with MaxJsonLength 131072, a line longer than
        /// that many characters fails to deserialize and is reported as an Error.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 131072 };
        /// <summary>
        /// Serializes writes to standard output, so that Send calls from the dispatcher, the reader
        /// task and the supervisor watcher each produce one whole line.
        /// </summary>
        private static readonly object outputLock = new object();
        private static Window window;
        private static Application application;
        private static DsacTheme theme;
        private static IntPtr parent;
        /// <summary>
        /// Set just before a close the host itself wants; while it is false, Closing cancels every
        /// close and asks the supervisor instead.
        /// </summary>
        private static bool terminating;
        private static Assembly assembly;
        /// <summary>
        /// The loader singleton taken from the loaded assembly by reflection; Main waits for its
        /// unload and disposes it after the dispatcher loop ends.
        /// </summary>
        private static object loader;

        /// <summary>
        /// Win32 calls used to check who owns the parent window and to turn the WPF window into its
        /// child.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        private static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll", EntryPoint = "SetParent", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr window, IntPtr parent);
        [DllImport("user32.dll", EntryPoint = "GetParent")]
        private static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr(IntPtr window, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr(IntPtr window, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Returns 2 when the arguments or the Initialize handshake are wrong, 1 after any other
        /// failure (reported as Error), and 0 after a normal shutdown; for the iis tool it returns
        /// whatever IisManagerHost.Run returns.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Int32 supervisor;
            // The only accepted command line is exactly two arguments: --parent followed by the
            // supervisor's process id, e.g. --parent 4120.
            if (args.Length != 2 || args[0] != "--parent" || !Int32.TryParse(args[1], out supervisor)) return 2;
            try
            {
                // UTF-8 without a byte-order mark in both directions, so no BOM prefix reaches the
                // first JSON line; AutoFlush sends each line as soon as it is written.
                Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)));
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
                // The first line must be an Initialize message; a non-JSON line or a missing key
                // throws into the catch and yields exit code 1.
                var message = json.Deserialize<Dictionary<string, object>>(Console.ReadLine() ?? "");
                if ((string)message["Command"] != "Initialize") return 2;
                parent = new IntPtr(Convert.ToInt64(message["Parent"]));
                uint owner; GetWindowThreadProcessId(parent, out owner);
                // The handle is accepted only if it is still a window and its owning process is
                // the one named on the command line.
                if ((long)owner != supervisor || !IsWindow(parent)) return 2;
                var parentProcess = Process.GetProcessById(supervisor);
                // Watches the supervisor from a background task and ends this process with exit
                // code 0 as soon as it exits, whatever the UI is doing.
                Task.Run(() => { using (parentProcess) parentProcess.WaitForExit(); Environment.Exit(0); });
                // Both the defaults for new threads and the current UI thread get the requested
                // culture, so everything created after this point uses that language.
                var language = CultureInfo.GetCultureInfo((string)message["Language"]);
                CultureInfo.DefaultThreadCurrentCulture = language;
                CultureInfo.DefaultThreadCurrentUICulture = language;
                Thread.CurrentThread.CurrentCulture = language;
                Thread.CurrentThread.CurrentUICulture = language;
                object tool;
                // The iis tool takes a separate path and never loads Server Manager.
                if (message.TryGetValue("Tool", out tool) && (string)tool == "iis") return IisManagerHost.Run(message);
                var serverManagerPath = (string)message["Assembly"];
                // The common library is loaded from the main assembly's directory, and the
                // location check rejects a copy the loader took from anywhere else.
                var commonPath = Path.Combine(Path.GetDirectoryName(serverManagerPath), "Microsoft.Windows.ServerManager.Common.dll");
                var common = Assembly.LoadFrom(commonPath);
                if (!string.Equals(common.Location, commonPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Server Manager's console launcher could not be loaded from the RENDAREN cache.");
                // Any later request for the common library by the same simple name, a neutral
                // culture and a matching public key token gets the copy already loaded, whatever
                // version it asks for; other requests return null and fall through to normal
                // probing.
                AppDomain.CurrentDomain.AssemblyResolve += delegate(object _, ResolveEventArgs request) {
                    var requested = new AssemblyName(request.Name);
                    var expected = common.GetName();
                    return requested.Name == expected.Name && string.IsNullOrEmpty(requested.CultureName) &&
                        ((requested.GetPublicKeyToken() ?? new byte[0]).SequenceEqual(expected.GetPublicKeyToken())) ? common : null;
                };
                assembly = Assembly.LoadFrom(serverManagerPath);
                // Setting the private field behind Application.ResourceAssembly makes WPF look up
                // application resources in the loaded assembly instead of this host.
                typeof(Application).GetField("_resourceAssembly", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, assembly);
                var loaderType = assembly.GetType("Microsoft.Windows.ServerManager.AppLoader", true);
                loader = loaderType.GetProperty("Instance", Any).GetValue(null);
                var processorType = common.GetType("Microsoft.Windows.ServerManager.Common.ArgumentsProcessor", true);
                // The argument processor is built with an empty argument array, so the loader sees
                // no command-line options.
                var processor = Activator.CreateInstance(processorType, new object[] { new string[0] });
                Invoke(loader, "Load", processor);
                // Load reports problems through StartupErrors rather than by throwing, so a
                // non-empty collection is turned into an exception here.
                if (((System.Collections.ICollection)loaderType.GetProperty("StartupErrors", Any).GetValue(loader)).Count > 0)
                    throw new InvalidOperationException("Server Manager initialization reported an error.");
                application = (Application)Activator.CreateInstance(assembly.GetType("Microsoft.Windows.ServerManager.MainApplication", true));
                // With OnExplicitShutdown the application stays alive until the Closed handler
                // calls Shutdown.
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Unhandled UI exceptions are reported as Fault and marked handled, so the
                // dispatcher loop keeps running.
                application.DispatcherUnhandledException += delegate(object _, DispatcherUnhandledExceptionEventArgs e) {
                    Send("Fault", 0, e.Exception.ToString());
                    e.Handled = true;
                };
                window = application.MainWindow;
                // Strips the frame and taskbar entry and pins the window at the origin, because
                // after reparenting its position is relative to the parent.
                window.WindowStyle = WindowStyle.None;
                window.ResizeMode = ResizeMode.NoResize;
                window.ShowInTaskbar = false;
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.WindowState = WindowState.Normal;
                window.Left = window.Top = 0;
                theme = new DsacTheme(application, window, HostPalette.Read((Dictionary<string, object>)message["Palette"]), false);
                var handle = new WindowInteropHelper(window).EnsureHandle();
                // Index -16 is GWL_STYLE; the new style adds WS_CHILD (0x40000000) and clears
                // WS_POPUP and WS_CAPTION (0x80C00000) before the window is reparented.
                var style = GetWindowLongPtr(handle, -16).ToInt64();
                SetWindowLongPtr(handle, -16, new IntPtr((style | 0x40000000L) & ~0x80C00000L));
                SetParent(handle, parent);
                // Success is judged by reading the parent back; on a mismatch, the last Win32
                // error left by SetParent becomes the exception.
                if (GetParent(handle) != parent) throw new Win32Exception(Marshal.GetLastWin32Error());
                // The initial size comes from the Width and Height of the Initialize message.
                Fit(message);
                window.Closing += Closing;
                window.Closed += delegate { application.Shutdown(); };
                // Ready is posted through the dispatcher, so it is written from the UI thread
                // whichever thread raises LoadCompleted.
                loaderType.GetEvent("LoadCompleted", Any).AddEventHandler(loader, new EventHandler(delegate {
                    application.Dispatcher.BeginInvoke(new Action(delegate { Send("Ready", handle); }));
                }));
                // Window is sent on each ContentRendered, carrying the child window's handle.
                window.ContentRendered += delegate { Send("Window", handle); };
                // The reader starts only after the window and theme exist, because every queued
                // command uses them.
                Task.Run(ReadCommands);
                Send("Stage", 0, "Application constructed");
                window.Show();
                // Blocks until Shutdown, which the Closed handler calls once a close has passed
                // Closing.
                application.Run();
                // After the loop ends, the loader's unload is awaited before the loader and the
                // theme are disposed.
                Invoke(loader, "WaitUnload");
                ((IDisposable)loader).Dispose();
                theme.Dispose();
                return 0;
            }
            catch (Exception exception)
            {
                Send("Error", 0, exception.ToString());
                return 1;
            }
        }

        /// <summary>
        /// Turns every close into a request to the supervisor: unless terminating is set, the close
        /// is cancelled and CloseRequested is sent, or CloseDenied if an earlier handler had
        /// already cancelled it. The supervisor's Exit command sets terminating, so the next close
        /// goes through.
        /// </summary>
        private static void Closing(object sender, CancelEventArgs e)
        {
            if (terminating) return;
            var closing = !e.Cancel;
            e.Cancel = true;
            Send(closing ? "CloseRequested" : "CloseDenied");
        }

        /// <summary>
        /// Reads one JSON command per line on a thread-pool task and posts each to the dispatcher
        /// in arrival order. End of input is treated as a forced close. After an Exit line the loop
        /// stops reading, so later lines are never processed. A line that fails to parse is
        /// reported as Error and reading continues.
        /// </summary>
        private static async Task ReadCommands()
        {
            while (true)
            {
                var line = await Console.In.ReadLineAsync();
                if (line == null)
                {
                    application?.Dispatcher.BeginInvoke(new Action(delegate { terminating = true; window?.Close(); }));
                    return;
                }
                try
                {
                    var message = json.Deserialize<Dictionary<string, object>>(line);
                    application.Dispatcher.BeginInvoke(new Action(delegate { Command(message); }));
                    if ((string)message["Command"] == "Exit") return;
                }
                catch (Exception exception)
                {
                    Send("Error", 0, exception.ToString());
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. Unknown command names fall through the switch without any reply,
        /// and any exception is sent back as Error instead of reaching the dispatcher.
        /// </summary>
        private static void Command(Dictionary<string, object> message)
        {
            try
            {
                switch ((string)message["Command"])
                {
                    case "Theme":
                        theme.Apply(HostPalette.Read((Dictionary<string, object>)message["Palette"]));
                        Send("ThemeApplied");
                        break;
                    case "Bounds":
                        Fit(message);
                        break;
                    case "Visible":
                        if (Convert.ToBoolean(message["Visible"])) window.Show(); else window.Hide();
                        break;
                    case "Focus":
                        window.Focus();
                        break;
                    case "ToolPolicy":
                        // For each tool menu entry, reports its file, the path and arguments
                        // resolved with empty input arguments, and whether resolution succeeded;
                        // the array travels as a JSON string inside Text.
                        var policy = Tools().Select(delegate(MenuItem item) {
                            var file = (string)item.Tag;
                            string path, arguments;
                            var allowed = ToolLaunchBridge.TryResolve(file, "", out path, out arguments);
                            return new { File = file, Path = path, Arguments = arguments, Allowed = allowed };
                        }).ToArray();
                        Send("ToolPolicy", 0, new JavaScriptSerializer().Serialize(policy));
                        break;
                    case "InvokeToolsEntry":
                        var requested = (string)message["File"];
                        // Only these two files can be clicked; the target is the first entry whose
                        // resolved path ends in that file name, and First throws if none matches.
                        if (requested != "services.msc" && requested != "dsac.exe")
                            throw new ArgumentException("Unknown preview tool.");
                        Tools().First(delegate(MenuItem item) {
                            var file = item.Tag as string;
                            string path, arguments;
                            return file != null && ToolLaunchBridge.TryResolve(file, "", out path, out arguments) &&
                                Path.GetFileName(path).Equals(requested, StringComparison.OrdinalIgnoreCase);
                        }).RaiseEvent(new System.Windows.RoutedEventArgs(MenuItem.ClickEvent));
                        break;
                    case "InvokeServerConsole":
                        InvokeServerConsole((string)message["File"]);
                        break;
                    case "Navigate":
                        var page = (string)message["Page"];
                        // Only Dashboard and Servers map to navigation item type names; any other
                        // page is rejected.
                        var name = page == "Dashboard" ? "DashboardNavigationItem" :
                            page == "Servers" ? "ServersHomepageNavigationItem" :
                            null;
                        if (name == null) throw new ArgumentException("Unknown management page.");
                        var service = window.DataContext.GetType().GetProperty("NavigationService", Any).GetValue(window.DataContext);
                        var root = service.GetType().GetProperty("RootItem", Any).GetValue(service);
                        var rootItems = (System.Collections.IEnumerable)root.GetType().GetProperty("Children", Any).GetValue(root);
                        // Single throws unless exactly one root child has the matching type name.
                        service.GetType().GetProperty("SelectedItem", Any).SetValue(service, rootItems.Cast<object>().Single(item => item.GetType().Name == name));
                        Send("Navigated");
                        break;
                    case "CaptureMenu":
                        var menu = (ContextMenu)window.GetType().GetField("actionContextMenu", Any).GetValue(window);
                        menu.SetCurrentValue(ContextMenu.IsOpenProperty, true);
                        // Invoking an empty delegate at ApplicationIdle returns only after
                        // higher-priority work such as layout and rendering has run, so the menu
                        // is open and drawn before capture.
                        application.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
                        object highlight;
                        if (message.TryGetValue("Highlight", out highlight) && Convert.ToBoolean(highlight))
                        {
                            // The first enabled item gets keyboard focus, and the check after the
                            // next idle pass confirms the menu drew it highlighted.
                            var item = menu.Items.OfType<MenuItem>().First(delegate(MenuItem candidate) { return candidate.IsEnabled; });
                            item.Focus();
                            application.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
                            if (!item.IsHighlighted)
                                throw new InvalidOperationException("The original menu did not enter its highlighted state.");
                        }
                        Capture(menu, (string)message["Path"]);
                        menu.SetCurrentValue(ContextMenu.IsOpenProperty, false);
                        Send("Captured");
                        break;
                    case "CaptureServerDialog":
                        var common = AppDomain.CurrentDomain.GetAssemblies()
                            .Single(a => a.GetName().Name == "Microsoft.Windows.ServerManager.Common");
                        // The dialog is created through its non-public constructor and owned by
                        // the main window.
                        var dialog = (Window)Activator.CreateInstance(common.GetType("Microsoft.Windows.ServerManager.Common.Controls.MachineEntryDialog", true), true);
                        dialog.Owner = window;
                        dialog.Show();
                        // Capture is deferred to idle so the dialog has laid out and rendered; the
                        // outcome is sent from inside this callback, and the finally closes the
                        // dialog whether capture worked or not.
                        application.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate {
                            try { Capture(dialog, (string)message["Path"]); Send("Captured"); }
                            catch (Exception exception) { Send("Error", 0, exception.ToString()); }
                            finally { dialog.Close(); }
                        }));
                        break;
                    case "CanClose":
                        var data = window.DataContext;
                        // SaveUISettings runs only when CanClose returned true, because &&
                        // short-circuits; both must be true for CanClose to be sent.
                        Send((bool)Invoke(data, "CanClose") && (bool)Invoke(data, "SaveUISettings") ? "CanClose" : "CloseDenied");
                        break;
                    case "Exit":
                        // terminating lets Closing pass this close, which then shuts down the
                        // application through Closed.
                        terminating = true;
                        window.Close();
                        break;
                    case "Capture":
                        var content = (FrameworkElement)window.Content;
                        content.UpdateLayout();
                        Capture(content, (string)message["Path"]);
                        Send("Captured");
                        break;
                }
            }
            catch (Exception exception) { Send("Error", 0, exception.ToString()); }
        }

        /// <summary>
        /// Walks the Tools menu depth first and yields every item whose Tag is a string file name;
        /// items without such a tag are skipped but their children are still searched. The foreach
        /// casts each entry, so a non-MenuItem entry throws InvalidCastException.
        /// </summary>
        private static IEnumerable<MenuItem> Tools()
        {
            var actions = window.DataContext.GetType().GetProperty("ToolsMenuActions", Any).GetValue(window.DataContext);
            var items = (System.Collections.IEnumerable)actions.GetType().GetProperty("MenuItems", Any).GetValue(actions);
            foreach (MenuItem item in items)
            {
                if (item.Tag is string) yield return item;
                foreach (var child in Descendants(item)) yield return child;
            }
        }

        /// <summary>
        /// Applies the same rule at every level, yielding each tagged child before moving on to its
        /// siblings.
        /// </summary>
        internal static IEnumerable<MenuItem> Descendants(MenuItem parent)
        {
            foreach (MenuItem child in parent.Items)
            {
                if (child.Tag is string) yield return child;
                foreach (var descendant in Descendants(child)) yield return descendant;
            }
        }

        /// <summary>
        /// Only these three consoles can be launched, and each is aimed at the first server the
        /// data access layer lists.
        /// </summary>
        private static void InvokeServerConsole(string file)
        {
            if (file != "compmgmt.msc" && file != "dsa.msc" && file != "dnsmgmt.msc")
                throw new ArgumentException("Unknown context preview tool.");
            var common = AppDomain.CurrentDomain.GetAssemblies()
                .Single(a => a.GetName().Name == "Microsoft.Windows.ServerManager.Common");
            var dataType = common.GetType("Microsoft.Windows.ServerManager.Common.Data.DataAccessLayer", true);
            var dal = dataType.GetProperty("Current", Any).GetValue(null);
            // First throws when no server is listed, so in that case ContextServer is never sent.
            var server = ((System.Collections.IEnumerable)Invoke(dal, "GetAllServers")).Cast<object>().First();
            Send("ContextServer", 0, (string)server.GetType().GetProperty("Name", Any).GetValue(server));
            // The list is built for the server's runtime type, so it fits parameters typed on that
            // element.
            var servers = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(server.GetType()));
            servers.Add(server);
            object action;
            if (file == "compmgmt.msc")
            {
                var factory = common.GetType("Microsoft.Windows.ServerManager.Common.Actions.ActionsFactory", true);
                // The factory overload is chosen as the two-parameter one whose first parameter is
                // generic; it receives the server list and null.
                action = factory.GetMethods(Any).Single(m => m.Name == "CreateLaunchComputerManagementAction" &&
                    m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsGenericType)
                    .Invoke(null, new object[] { servers, null });
            }
            else
            {
                var tools = (System.Collections.IEnumerable)common.GetType("Microsoft.Windows.ServerManager.Common.AdvancedToolLoader", true).GetProperty("Tools", Any).GetValue(null);
                // The advanced tool used is the first whose command and arguments resolve to a
                // path ending in the requested file name.
                var tool = tools.Cast<object>().First(delegate(object item) {
                    var command = (string)item.GetType().GetProperty("Command", Any).GetValue(item);
                    var arguments = (string)item.GetType().GetProperty("Args", Any).GetValue(item);
                    string path, launchArguments;
                    return ToolLaunchBridge.TryResolve(command, arguments, out path, out launchArguments) &&
                        Path.GetFileName(path).Equals(file, StringComparison.OrdinalIgnoreCase);
                });
                // Arguments go to the non-public constructor in order: name, description, command,
                // args, the server list, true and null.
                action = Activator.CreateInstance(common.GetType("Microsoft.Windows.ServerManager.Common.Actions.AdvancedToolAction", true),
                    Any, null, new object[] {
                        tool.GetType().GetProperty("Name", Any).GetValue(tool),
                        tool.GetType().GetProperty("Description", Any).GetValue(tool),
                        tool.GetType().GetProperty("Command", Any).GetValue(tool),
                        tool.GetType().GetProperty("Args", Any).GetValue(tool), servers, true, null }, CultureInfo.InvariantCulture);
            }
            // Execute takes one argument, which is passed as null.
            Invoke(action, "Execute", new object[] { null });
        }

        /// <summary>
        /// Renders an element to a PNG at its monitor's DPI. A window is replaced by its content,
        /// but the window's Background is painted underneath first, because the content alone does
        /// not include it. Example: content 800 by 600 at a DPI scale of 1.25 gives a 1000 by 750
        /// bitmap, and a zero size still yields 1 by 1.
        /// </summary>
        private static void Capture(FrameworkElement visual, string path)
        {
            visual.UpdateLayout();
            var background = visual as Window == null ? null : ((Window)visual).Background;
            var window = visual as Window; if (window != null) visual = (FrameworkElement)window.Content;
            var dpi = VisualTreeHelper.GetDpi(visual);
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(visual.ActualWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(visual.ActualHeight * dpi.DpiScaleY)), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                var bounds = new Rect(0, 0, visual.ActualWidth, visual.ActualHeight);
                if (background != null) context.DrawRectangle(background, null, bounds);
                // Drawing through a VisualBrush into bounds that start at zero places the element
                // at the bitmap's origin, wherever it sits inside its parent.
                context.DrawRectangle(new VisualBrush(visual), null, bounds);
            }
            bitmap.Render(drawing);
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create overwrites any existing file at the path.
            using (var stream = File.Create(path)) encoder.Save(stream);
        }

        private static void Fit(Dictionary<string, object> message)
        {
            // Returns early when called before the window exists.
            if (window == null) return;
            var handle = new WindowInteropHelper(window).Handle;
            // Changes only the size: 0x0010 | 0x0004 are SWP_NOACTIVATE and SWP_NOZORDER, and 0, 0
            // is the parent's client origin.
            SetWindowPos(handle, IntPtr.Zero, 0, 0, Convert.ToInt32(message["Width"]), Convert.ToInt32(message["Height"]), 0x0010 | 0x0004);
        }

        /// <summary>
        /// Looks a method up by name only, so the name must be unambiguous on the target's runtime
        /// type; exceptions from the called method arrive wrapped in TargetInvocationException.
        /// </summary>
        private static object Invoke(object target, string method, params object[] values)
        {
            return target.GetType().GetMethod(method, Any).Invoke(target, values);
        }

        internal static void Send(string state, nint handle = 0, string text = null)
        {
            // Writes one JSON line {State, Handle, Text}, with the handle cast to long and Text
            // left null when unused.
            lock (outputLock) Console.WriteLine(new JavaScriptSerializer().Serialize(new { State = state, Handle = (long)handle, Text = text }));
        }

        internal static void ForwardTool(string path, string arguments, string server)
        {
            // OpenTool carries a second JSON object, with Path, Arguments and Server, as its Text
            // string.
            Send("OpenTool", 0, new JavaScriptSerializer().Serialize(new { Path = path, Arguments = arguments, Server = server }));
        }
    }
}
