/*
 * Runs as a command-line host that starts the Razer Synapse 3 adapter, lists its devices or picks
 * one, and shows that device's WPF surface. Main parses the arguments, matches DPI awareness to a
 * parent window, rejects other vendors, then prints DEVICE lines or passes the chosen device to
 * RunSurface. RunSurface can wrap the surface in a navigation bar that talks through a
 * VendorBridgeClient. It then embeds the surface as a child HWND of the parent or shows it in a
 * borderless window. Results go to standard output as pipe-separated lines, and the exit code
 * tells the caller the outcome.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace RENDAREN.VendorHost.Legacy
{
    internal static class Program
    {
        /// <summary>
        /// Holds the parsed options. Defaults are vendor "razer" and 1200 by 800; Serial, Pipe and
        /// ProbeNavigation stay null when not given.
        /// </summary>
        private sealed class HostArguments
        {
            public string Vendor { get; private set; } = "razer";
            public bool List { get; private set; }
            public bool Probe { get; private set; }
            public string Serial { get; private set; }
            public string Pipe { get; private set; }
            public string ProbeNavigation { get; private set; }
            public double Width { get; private set; } = 1200d;
            public double Height { get; private set; } = 800d;
            public IntPtr ParentHwnd { get; private set; }
            public uint? VendorId { get; private set; }
            public uint? ProductId { get; private set; }

            public static HostArguments Parse(string[] args)
            {
                var options = new HostArguments();

                // Options are matched ignoring case, and unknown words are ignored. --list and
                // --probe take no value; every other option consumes the following argument.
                for (var index = 0; index < args.Length; index++)
                {
                    var arg = args[index];

                    if (arg.Equals("--list", StringComparison.OrdinalIgnoreCase))
                    {
                        options.List = true;
                        continue;
                    }

                    if (arg.Equals("--probe", StringComparison.OrdinalIgnoreCase))
                    {
                        options.Probe = true;
                        continue;
                    }

                    // An option in last position has no value to read and is skipped.
                    if (index + 1 >= args.Length)
                    {
                        continue;
                    }

                    // The value is only peeked at; index advances past it only when the option is
                    // recognised, otherwise the next word is examined as an option itself.
                    var value = args[index + 1];

                    if (arg.Equals("--vendor", StringComparison.OrdinalIgnoreCase))
                    {
                        options.Vendor = value;
                        index++;
                    }
                    else if (arg.Equals("--serial", StringComparison.OrdinalIgnoreCase))
                    {
                        options.Serial = value;
                        index++;
                    }
                    else if (arg.Equals("--pipe", StringComparison.OrdinalIgnoreCase))
                    {
                        options.Pipe = value;
                        index++;
                    }
                    else if (arg.Equals("--parent", StringComparison.OrdinalIgnoreCase))
                    {
                        // A malformed handle, VID or PID throws from Parse; Main catches that and
                        // exits with code 1.
                        options.ParentHwnd = ParseHandle(value);
                        index++;
                    }
                    else if (arg.Equals("--vid", StringComparison.OrdinalIgnoreCase))
                    {
                        options.VendorId = ParseUInt(value);
                        index++;
                    }
                    else if (arg.Equals("--pid", StringComparison.OrdinalIgnoreCase))
                    {
                        options.ProductId = ParseUInt(value);
                        index++;
                    }
                    else if (arg.Equals("--probe-navigation", StringComparison.OrdinalIgnoreCase))
                    {
                        options.ProbeNavigation = value;
                        index++;
                    }
                    else if (arg.Equals("--width", StringComparison.OrdinalIgnoreCase) &&
                             double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var width))
                    {
                        options.Width = width;
                        index++;
                    }
                    else if (arg.Equals("--height", StringComparison.OrdinalIgnoreCase) &&
                             double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var height))
                    {
                        options.Height = height;
                        index++;
                    }
                }

                return options;
            }

            private static IntPtr ParseHandle(string value)
            {
                // A "0x" prefix means hexadecimal, anything else is read as decimal.
                var parsed = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? ulong.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : ulong.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);

                return new IntPtr(unchecked((int)parsed));
            }

            private static uint ParseUInt(string value)
            {
                // The same two forms as ParseHandle, so "0x10" and "16" give the same value.
                if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    return uint.Parse(
                        value.Substring(2),
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture);
                }

                return uint.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Win32 window-style bits for the embedded child window, and the close message handled by
        /// the hook in RunAsDirectChild.
        /// </summary>
        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private const int WsClipChildren = 0x02000000;
        private const int WsClipSiblings = 0x04000000;
        private const int WmClose = 0x0010;

        /// <summary>
        /// Per-window and per-thread DPI awareness calls, used only by AlignDpiAwarenessWithParent.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowDpiAwarenessContext")]
        private static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "SetThreadDpiAwarenessContext")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr dpiContext);

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Exit codes: 0 success, 1 any exception, 2 unsupported vendor, 3 no device, 4
                // failed probe.
                var options = HostArguments.Parse(args);

                if (options.ParentHwnd != IntPtr.Zero)
                {
                    // Runs before any WPF object exists, so windows this thread creates afterwards
                    // use the parent's DPI awareness.
                    AlignDpiAwarenessWithParent(options.ParentHwnd);
                }

                if (!options.Vendor.Equals("razer", StringComparison.OrdinalIgnoreCase) &&
                    !options.Vendor.Equals("razer.synapse3", StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine(
                        "Unsupported vendor adapter '" + options.Vendor + "'.");
                    return 2;
                }

                // The using block spans RunSurface and its message loop, so the adapter is
                // disposed only after the surface has closed.
                using (var adapter = new RazerSynapse3Adapter(null))
                {
                    adapter.Initialize();
                    var devices = adapter.GetDevices();

                    if (options.List)
                    {
                        foreach (var device in devices)
                        {
                            // Writes one line per device, for example
                            // "DEVICE|key=…|vid=00AB|pid=0010|serial=…|handle=…|layout=…|name=…",
                            // with the handle in hex and free text passed through Escape.
                            Console.WriteLine(string.Format(
                                CultureInfo.InvariantCulture,
                                "DEVICE|key={0}|vid={1:X4}|pid={2:X4}|",
                                device.StableKey,
                                device.VendorId,
                                device.ProductId) +
                                string.Format(
                                    CultureInfo.InvariantCulture,
                                    "serial={0}|handle={1:X}|layout={2}|",
                                    Escape(device.SerialNumber),
                                    device.Handle,
                                    device.Layout) +
                                "name=" + Escape(device.Name));
                        }

                        return 0;
                    }

                    var selected = SelectDevice(devices, options);

                    // This also happens when the adapter returns no devices at all.
                    if (selected == null)
                    {
                        Console.Error.WriteLine("No matching vendor device was found.");
                        return 3;
                    }

                    return RunSurface(options, adapter, selected);
                }
            }
            catch (Exception ex)
            {
                // Writes the whole exception, including the stack trace, to standard error.
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        // WPF in its own method: Main stays loadable where WPF is absent (Mono).
        private static int RunSurface(HostArguments options, RazerSynapse3Adapter adapter, VendorDevice selected)
        {
            if (options.ParentHwnd != IntPtr.Zero)
            {
                // Hosted vendor plugins do complex WPF composition inside a
                // native HWND owned by another process. Software composition
                // is used for that hosted surface.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }

            // hostedContent is the vendor control itself, or the grid that wraps it when a bridge
            // is used.
            var surface = adapter.CreateSurface(selected);

            VendorBridgeClient bridge = null;
            FrameworkElement hostedContent = surface.Content;

            if (!string.IsNullOrWhiteSpace(options.Pipe))
            {
                bridge = new VendorBridgeClient();
                // The bridge connects before the buttons are built, since their click handlers
                // send through it.
                bridge.Connect(options.Pipe, selected);
                hostedContent = CreateAugmentedSurface(
                    surface.Content, bridge, selected);
            }

            return options.ParentHwnd != IntPtr.Zero
                ? RunAsDirectChild(options, selected, surface, hostedContent, bridge)
                : RunAsStandaloneWindow(options, selected, surface, hostedContent, bridge);
        }

        private static void AlignDpiAwarenessWithParent(IntPtr parentHwnd)
        {
            try
            {
                // A zero context is treated as no answer, and the thread keeps its current
                // awareness.
                var parentContext = GetWindowDpiAwarenessContext(parentHwnd);

                if (parentContext != IntPtr.Zero)
                {
                    SetThreadDpiAwarenessContext(parentContext);
                }
            }
            catch (EntryPointNotFoundException)
            {
                // Older Windows builds may not expose this API. WPF remains runnable.
            }
            catch (DllNotFoundException)
            {
                // Defensive fallback for unusual compatibility layers.
            }
        }

        private static int RunAsDirectChild(
            HostArguments options,
            VendorDevice selected,
            VendorSurface surface,
            FrameworkElement hostedContent,
            VendorBridgeClient bridge)
        {
            // Sizes are rounded and held to at least 1 px, so a width of 0.4 becomes 1.
            var width = Math.Max(1, (int)Math.Round(options.Width));
            var height = Math.Max(1, (int)Math.Round(options.Height));
            // The HwndSource becomes a visible child of a window owned by another process,
            // clipping its own children and its siblings.
            var sourceParameters = new HwndSourceParameters(
                "RENDAREN Vendor Host — " + selected.StableKey,
                width,
                height)
            {
                ParentWindow = options.ParentHwnd,
                WindowStyle = WsChild | WsVisible | WsClipChildren | WsClipSiblings
            };

            using (var source = new HwndSource(sourceParameters))
            {
                source.RootVisual = hostedContent;
                // No top-level window lays this content out, so it is measured and arranged to the
                // requested size by hand before the stats are taken.
                hostedContent.Measure(new Size(width, height));
                hostedContent.Arrange(new Rect(0d, 0d, width, height));
                hostedContent.UpdateLayout();
                WriteVisualRenderStats(hostedContent, width, height);

                // WM_CLOSE is marked handled, so the default handling does not run. Instead the
                // bridge is disposed and a dispatcher shutdown is queued, which ends
                // Dispatcher.Run below.
                source.AddHook((IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    if (message == WmClose)
                    {
                        handled = true;
                        if (bridge != null)
                        {
                            bridge.Dispose();
                        }

                        Dispatcher.CurrentDispatcher.BeginInvokeShutdown(
                            DispatcherPriority.Background);
                    }

                    return IntPtr.Zero;
                });

                // READY is printed only after the hook is installed and the content has been laid
                // out.
                WriteReady(source.Handle, selected, surface);

                // A probe checks that the child window exists and still holds the content, then
                // returns without entering the message loop.
                if (options.Probe)
                {
                    if (bridge != null && !string.IsNullOrWhiteSpace(options.ProbeNavigation))
                    {
                        bridge.SendNavigation(options.ProbeNavigation, selected);
                    }

                    var probeSucceeded =
                        source.Handle != IntPtr.Zero &&
                        ReferenceEquals(source.RootVisual, hostedContent);

                    Console.WriteLine(probeSucceeded
                        ? "RENDAREN_VENDORHOST_LEGACY_PROBE=SUCCESS"
                        : "RENDAREN_VENDORHOST_LEGACY_PROBE=FAILED");

                    return probeSucceeded ? 0 : 4;
                }

                // Blocks until the hook or anything else shuts the dispatcher down; after that the
                // bridge is disposed.
                Dispatcher.Run();
                if (bridge != null)
                {
                    bridge.Dispose();
                }
                return 0;
            }
        }

        private static int RunAsStandaloneWindow(
            HostArguments options,
            VendorDevice selected,
            VendorSurface surface,
            FrameworkElement hostedContent,
            VendorBridgeClient bridge)
        {
            // A borderless window kept out of the taskbar.
            var window = new Window
            {
                Title = "RENDAREN Vendor Host — " + selected.StableKey,
                Width = options.Width,
                Height = options.Height,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                Content = hostedContent
            };

            // Closing the window disposes the bridge and queues a dispatcher shutdown, which ends
            // Dispatcher.Run below.
            window.Closed += (_, __) =>
            {
                if (bridge != null)
                {
                    bridge.Dispose();
                }

                Dispatcher.CurrentDispatcher.BeginInvokeShutdown(
                    DispatcherPriority.Background);
            };

            // For probes and bridged runs, the window is placed at -32000,-32000 so it exists and
            // renders without showing on screen.
            if (options.Probe || !string.IsNullOrWhiteSpace(options.Pipe))
            {
                window.Left = -32000d;
                window.Top = -32000d;
            }

            window.Show();
            // Layout runs right after Show so ActualWidth and ActualHeight are known for the
            // stats.
            window.UpdateLayout();
            WriteVisualRenderStats(hostedContent,
                Math.Max(1, (int)Math.Round(window.ActualWidth)),
                Math.Max(1, (int)Math.Round(window.ActualHeight)));
            // EnsureHandle returns the window's native handle, which is reported in READY.
            var handle = new WindowInteropHelper(window).EnsureHandle();
            WriteReady(handle, selected, surface);

            if (options.Probe)
            {
                if (bridge != null && !string.IsNullOrWhiteSpace(options.ProbeNavigation))
                {
                    bridge.SendNavigation(options.ProbeNavigation, selected);
                }

                // Invoking an empty action at Background priority lets queued higher-priority
                // work, such as loading and layout, run first. Only then is IsLoaded checked.
                window.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                var probeSucceeded = handle != IntPtr.Zero && surface.Content.IsLoaded;
                Console.WriteLine(probeSucceeded
                    ? "RENDAREN_VENDORHOST_LEGACY_PROBE=SUCCESS"
                    : "RENDAREN_VENDORHOST_LEGACY_PROBE=FAILED");
                // Closing runs the Closed handler, which disposes the bridge before the exit code
                // is returned.
                window.Close();
                return probeSucceeded ? 0 : 4;
            }

            Dispatcher.Run();
            if (bridge != null)
            {
                bridge.Dispose();
            }
            return 0;
        }

        private static void WriteVisualRenderStats(
            FrameworkElement visual,
            int width,
            int height)
        {
            try
            {
                // The render is capped at 1600 by 1000 and at least 1 px each way, then laid out
                // again at that size.
                width = Math.Max(1, Math.Min(width, 1600));
                height = Math.Max(1, Math.Min(height, 1000));
                visual.Measure(new Size(width, height));
                visual.Arrange(new Rect(0d, 0d, width, height));
                visual.UpdateLayout();

                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    width,
                    height,
                    96d,
                    96d,
                    System.Windows.Media.PixelFormats.Pbgra32);

                bitmap.Render(visual);

                // Pbgra32 uses 4 bytes per pixel in blue, green, red, alpha order, which is how
                // the offsets below read each channel.
                var stride = width * 4;
                var pixels = new byte[stride * height];
                bitmap.CopyPixels(pixels, stride, 0);

                var unique = new System.Collections.Generic.HashSet<int>();
                var nonBlackSamples = 0;
                var totalSamples = 0;

                for (var yIndex = 0; yIndex < 16; yIndex++)
                {
                    // Samples a 16 by 24 grid, 384 points, each at the centre of its band. At
                    // height 800, row 0 is y=25 and row 15 is y=775; at width 1200, column 0 is
                    // x=25 and column 23 is x=1175.
                    var y = Math.Min(height - 1, ((yIndex * 2 + 1) * height) / 32);

                    for (var xIndex = 0; xIndex < 24; xIndex++)
                    {
                        var x = Math.Min(width - 1, ((xIndex * 2 + 1) * width) / 48);
                        var offset = y * stride + x * 4;
                        var b = pixels[offset];
                        var g = pixels[offset + 1];
                        var r = pixels[offset + 2];
                        var a = pixels[offset + 3];

                        totalSamples++;
                        // Packs the four channels into one ARGB int so the set counts distinct
                        // sampled colours.
                        unique.Add(a << 24 | r << 16 | g << 8 | b);
                        // A sample counts as non-black when alpha exceeds 8 and the colour
                        // channels sum to more than 36.
                        if (a > 8 && r + g + b > 36)
                        {
                            nonBlackSamples++;
                        }
                    }
                }

                Console.WriteLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "VISUAL_RENDER|samples={0}|unique={1}|nonBlack={2}|",
                    totalSamples,
                    unique.Count,
                    nonBlackSamples) +
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "size={0}x{1}",
                        width,
                        height));
            }
            catch (Exception ex)
            {
                // Failures are reported as an error line instead of stopping the host.
                Console.WriteLine("VISUAL_RENDER|error=" + Escape(
                    ex.GetType().Name + ": " + ex.Message));
            }
        }

        private static void WriteReady(
            IntPtr hwnd,
            VendorDevice selected,
            VendorSurface surface)
        {
            // The READY line carries the process id, the window handle in hex, the device key,
            // layout, escaped plugin path, the vendor content's actual size and its visual child
            // count. It measures surface.Content, not the wrapping grid.
            Console.WriteLine(string.Format(
                CultureInfo.InvariantCulture,
                "READY|pid={0}|",
                Process.GetCurrentProcess().Id) +
                string.Format(
                    CultureInfo.InvariantCulture,
                    "hwnd={0:X}|device={1}|",
                    hwnd.ToInt64(),
                    selected.StableKey) +
                string.Format(
                    CultureInfo.InvariantCulture,
                    "layout={0}|plugin={1}|",
                    surface.ResolvedLayout,
                    Escape(surface.PluginPath)) +
                "width=" + surface.Content.ActualWidth.ToString(CultureInfo.InvariantCulture) +
                "|height=" + surface.Content.ActualHeight.ToString(CultureInfo.InvariantCulture) +
                "|" + string.Format(
                    CultureInfo.InvariantCulture,
                    "visualChildren={0}",
                    System.Windows.Media.VisualTreeHelper.GetChildrenCount(surface.Content)));
        }

        private static FrameworkElement CreateAugmentedSurface(
            UserControl vendorControl,
            VendorBridgeClient bridge,
            VendorDevice device)
        {
            // An auto-height row holds the navigation buttons and a star row gives the vendor
            // control all remaining space.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) }
                }
            };

            var navigation = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(8d, 6d, 8d, 6d)
            };

            // Each button sends a fixed navigation target through the bridge together with the
            // selected device.
            navigation.Children.Add(CreateNavigationButton(
                "USB in RENDAREN", () => bridge.SendNavigation("rendaren.usb", device)));
            navigation.Children.Add(CreateNavigationButton(
                "Geräte-Manager", () => bridge.SendNavigation("windows.device-manager", device)));
            navigation.Children.Add(CreateNavigationButton(
                "Ereignisse", () => bridge.SendNavigation("windows.device-events", device)));

            Grid.SetRow(navigation, 0);
            grid.Children.Add(navigation);

            Grid.SetRow(vendorControl, 1);
            grid.Children.Add(vendorControl);

            return grid;
        }

        private static Button CreateNavigationButton(string label, Action action)
        {
            var button = new Button
            {
                Content = label,
                Margin = new Thickness(0d, 0d, 6d, 0d),
                Padding = new Thickness(10d, 4d, 10d, 4d),
                MinHeight = 28d
            };

            button.Click += (_, __) =>
            {
                action();
            };

            return button;
        }

        private static VendorDevice SelectDevice(
            System.Collections.Generic.IReadOnlyList<VendorDevice> devices,
            HostArguments options)
        {
            // A serial given on the command line wins if any device matches it, ignoring case;
            // otherwise the search falls through.
            if (!string.IsNullOrWhiteSpace(options.Serial))
            {
                var bySerial = devices.FirstOrDefault(device =>
                    device.SerialNumber.Equals(options.Serial, StringComparison.OrdinalIgnoreCase));

                if (bySerial != null)
                {
                    return bySerial;
                }
            }

            // Next comes a PID match, also filtered by VID when one was given.
            if (options.ProductId.HasValue)
            {
                var byProduct = devices.FirstOrDefault(device =>
                    device.ProductId == options.ProductId.Value &&
                    (!options.VendorId.HasValue || device.VendorId == options.VendorId.Value));

                if (byProduct != null)
                {
                    return byProduct;
                }
            }

            // Otherwise the first device with a serial other than "UNKNOWN" is used, then simply
            // the first device; the result is null only when the list is empty.
            return devices.FirstOrDefault(device =>
                       !device.SerialNumber.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase)) ??
                   devices.FirstOrDefault();
        }

        private static string Escape(string value)
        {
            // Replaces "|" with "%7C" so a value cannot split the pipe-separated fields, drops CR
            // and turns LF into a space so each record stays on one line; null becomes empty.
            return (value ?? string.Empty)
                .Replace("|", "%7C")
                .Replace("\r", string.Empty)
                .Replace("\n", " ");
        }
    }
}
