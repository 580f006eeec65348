/*
 * Embeds a vendor's device configuration application inside a RENDAREN view by starting a helper
 * process through LegacyVendorHostLauncher and attaching the resulting session to a panel. The
 * module offers a single tool, needs Initialize before CreateView, and keeps the latest view so
 * its own Dispose can release it. A view launches once its panel handle exists, or when Navigate
 * supplies a device after that. Each launch takes a new generation number, and results from
 * superseded or disposed launches are thrown away. Navigation requests raised by the hosted
 * session are moved to the UI thread and mapped onto other RENDAREN tools.
 */
using RENDAREN.Contracts;
using RENDAREN.Devices;
using RENDAREN.Theming;
using RENDAREN.VendorHost.Runtime;

namespace RENDAREN.App;

internal sealed partial class VendorHostModule : IRendarenModule
{
    internal const string ToolId = "razer-synapse";
    private ModuleContext? context;
    private View? activeView;

    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }

    public VendorHostModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.vendorhost", "RENDAREN VendorHost", new Version(0, 1));
        Tools = [
            new(ToolId, "Razer Synapse", "devices", "Originale Razer-Gerätekonfiguration direkt in RENDAREN", "⌨")];
    }
    public void Initialize(ModuleContext context) => this.context = context;
    public IRendarenView CreateView(string toolId)
    {
        // Tool ids are matched case-insensitively, so any casing of ToolId is accepted.
        if (!string.Equals(toolId, ToolId, StringComparison.OrdinalIgnoreCase)) throw new ArgumentOutOfRangeException(nameof(toolId));
        // Each call replaces activeView, so the module's Dispose reaches only the most recent
        // view.
        return activeView = new View(this, context ?? throw new InvalidOperationException("VendorHost module is not initialized."));
    }
    public bool CanConfigure(ushort vendorId, ushort productId) =>
        vendorId == 0x1532 && productId != 0 && RazerSynapseInstalled();
    public string? ConfigurationLabel(ushort vendorId, ushort productId) => CanConfigure(vendorId, productId) ? "In Razer Synapse konfigurieren" : null;

    private static bool RazerSynapseInstalled()
    {
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        return File.Exists(Path.Combine(programFilesX86, "Razer", "Synapse3", "WPFUI", "Framework", "Razer Synapse 3 Host", "Razer Synapse 3.exe"));
    }

    public void Dispose()
    {
        activeView?.Dispose();
        activeView = null;
    }

    private sealed class View : IRendarenView, IRendarenNavigableView
    {
        private readonly VendorHostModule owner;
        private readonly ModuleContext context;
        private readonly Panel root = new() { Dock = DockStyle.Fill };
        private readonly Panel hostSurface = new() { Dock = DockStyle.Fill };
        private readonly Label state = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new("Segoe UI", 11), Text = "Razer Synapse wird vorbereitet …" };
        /// <summary>
        /// Cancelled in Dispose and passed to the launcher, so a launch still pending ends quietly
        /// instead of reporting an error.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new();
        private VendorHostSession? session;
        /// <summary>
        /// The default identity carries only a vendor id, so DeviceText shows just its prefix until
        /// Navigate sets a product id.
        /// </summary>
        private RENDAREN.Devices.DeviceIdentity device = new(null, null, 0x1532, null, null, null, null, null);
        /// <summary>
        /// Zero means no launch has started yet; BeginLaunch increments it, and LaunchAsync
        /// compares against it to detect a stale launch.
        /// </summary>
        private int launchGeneration;
        private bool disposed;

        public View(VendorHostModule owner, ModuleContext context)
        {
            this.owner = owner;
            this.context = context;
            hostSurface.Controls.Add(state);
            root.Controls.Add(hostSurface);
            // The launch is deferred with BeginInvoke until handle creation has finished. The zero
            // check skips it if Navigate already started a launch in the meantime.
            hostSurface.HandleCreated += (_, _) => hostSurface.BeginInvoke((Action)(() =>
            {
                if (launchGeneration == 0) BeginLaunch();
            }));
            hostSurface.SizeChanged += (_, _) =>
            {
                // Only a live session is resized, and each size is clamped to at least 1 so a
                // collapsed panel never passes zero.
                if (session is { HasExited: false }) session.Resize(Math.Max(1, hostSurface.ClientSize.Width), Math.Max(1, hostSurface.ClientSize.Height));
            };
        }

        public Control Content => root;
        public RendarenNavigationResult Navigate(RendarenNavigationRequest request)
        {
            // Only requests without a route are accepted, and the target must parse as a device
            // reference with both a vendor id and a product id.
            if (request.Route is not null || !RendarenDeviceReferences.TryRead(request.Target, out var parsed) ||
                parsed.VendorId is not { } vendorId || parsed.ProductId is not { } productId)
                return new(RendarenNavigationStatus.InvalidTarget);
            if (!owner.CanConfigure(vendorId, productId)) return new(RendarenNavigationStatus.Unavailable);
            // A missing manufacturer gets a default, and a blank product name falls back to the
            // reference's display name.
            device = parsed with { Manufacturer = parsed.Manufacturer ?? "Razer", ProductName = string.IsNullOrWhiteSpace(parsed.ProductName) ? request.Target?.Name : parsed.ProductName };
            // Without a handle, the HandleCreated callback launches later with the device stored
            // above. Otherwise this relaunches at once and the generation bump invalidates any
            // launch still pending.
            if (hostSurface.IsHandleCreated) BeginLaunch();
            return RendarenNavigationResult.Opened;
        }
        public bool CanClose() => true;
        public void ApplyTheme(ThemePalette palette)
        {
            root.BackColor = palette.Surface;
            hostSurface.BackColor = palette.Surface;
            state.BackColor = palette.Surface;
            state.ForeColor = palette.Text;
        }
        public void Dispose()
        {
            // Dispose is idempotent. Cancelling before the session is disposed lets a pending
            // LaunchAsync end through the cancellation path.
            if (disposed) return;
            disposed = true;
            lifetime.Cancel();
            session?.Dispose();
            session = null;
            lifetime.Dispose();
            root.Dispose();
            // The owner's field is cleared only if no newer view has replaced this one.
            if (ReferenceEquals(owner.activeView, this)) owner.activeView = null;
        }

        private void BeginLaunch()
        {
            if (disposed || !hostSurface.IsHandleCreated) return;
            var generation = ++launchGeneration;
            // LaunchAsync catches its own failures, so the task is discarded.
            _ = LaunchAsync(generation);
        }

        private async Task LaunchAsync(int generation)
        {
            // The previous session is closed before a replacement starts, so at most one session
            // is held at a time.
            session?.Dispose();
            session = null;
            state.Visible = true;
            state.Text = DeviceText("Razer Synapse wird geladen …");
            var helper = Path.Combine(AppContext.BaseDirectory, "VendorHost", "RENDAREN.VendorHost.Legacy.exe");
            try
            {
                // The launch size has a floor of 640×420, while Attach and Resize use 1. For
                // example, a 300×200 panel launches at 640×420 and is then attached at 300×200.
                var launched = await new LegacyVendorHostLauncher(helper).LaunchAsync("razer.synapse3", device, hostSurface.Handle,
                    Math.Max(640, hostSurface.ClientSize.Width), Math.Max(420, hostSurface.ClientSize.Height), lifetime.Token);
                // If the view was disposed, or another launch began while this one was awaited,
                // the session just created is disposed. For example, generation 1 is still
                // awaiting when Navigate bumps the counter to 2, so generation 1 drops its result.
                if (disposed || generation != launchGeneration)
                {
                    launched.Dispose();
                    return;
                }
                session = launched;
                session.NavigationRequested += NavigationRequested;
                session.Attach(hostSurface.Handle, Math.Max(1, hostSurface.ClientSize.Width), Math.Max(1, hostSurface.ClientSize.Height));
                state.Visible = false;
                // The status line names the device key from the ready information when it has one.
                context.ReportStatus(string.IsNullOrWhiteSpace(launched.Ready.DeviceKey) ? "Razer Synapse ist in RENDAREN eingebettet." : $"Razer Synapse: {launched.Ready.DeviceKey}");
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Failures from stale launches are dropped. Other failures, including a
                // cancellation not caused by lifetime, are shown in the label and reported as
                // status.
                if (disposed || generation != launchGeneration) return;
                state.Visible = true;
                state.Text = "Razer Synapse konnte nicht eingebettet werden.\n\n" + ex.Message;
                context.ReportStatus("RENDAREN VendorHost: " + ex.Message);
            }
        }

        /// <summary>
        /// The session may raise this event off the UI thread, so the action is marshalled through
        /// root. Unknown targets do nothing.
        /// </summary>
        private void NavigationRequested(object? sender, VendorNavigationRequestedEventArgs e)
        {
            Action open = () =>
            {
                switch (e.Target)
                {
                    case "rendaren.usb":
                        OpenUsb(e.Device);
                        break;
                    case "windows.device-manager":
                        context.OpenTool?.Invoke("devices");
                        break;
                    case "windows.device-events":
                        context.OpenTool?.Invoke("events");
                        break;
                }
            };
            if (disposed) return;
            if (root.InvokeRequired) root.BeginInvoke(open);
            else open();
        }

        private void OpenUsb(RENDAREN.Devices.DeviceIdentity target)
        {
            // When the context cannot navigate, the USB tool opens without a selected device.
            if (context.Navigate is null)
            {
                context.OpenTool?.Invoke("usb");
                return;
            }
            // An empty identity yields no subject. Otherwise the reference records this module's
            // descriptor id.
            var subject = target.IsEmpty ? null : RendarenDeviceReferences.Create(target, target.ProductName ?? "", Descriptor.Id);
            // A failed USB navigation falls back to the devices tool, and the result of that
            // fallback is ignored.
            if (!context.Navigate(new("usb", null, subject)).Succeeded) context.Navigate(new("devices"));
        }

        private ModuleDescriptor Descriptor => owner.Descriptor;
        /// <summary>
        /// With ProductId 0x84 and serial "S1", the text is the prefix, a blank line, "VID:PID
        /// 1532:0084", then "S1" on its own line.
        /// </summary>
        private string DeviceText(string prefix) => device.ProductId is not { } product ? prefix :
            prefix + $"\n\nVID:PID 1532:{product:X4}" + (string.IsNullOrWhiteSpace(device.SerialNumber) ? "" : "\n" + device.SerialNumber);
    }
}
