/*
 * Wraps the USB view as one "usb" tool and remembers the latest view so that module disposal can
 * dispose it. The host may set VendorConfiguration, a lookup from vendor and product id to a label
 * and tool id. Each view queries it per node to decide whether to show a vendor configuration
 * entry and which tool to open. Incoming navigation is accepted only as a route-less device
 * reference with both ids, which selects the matching device.
 */
using System.Drawing.Imaging;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Devices;
using RENDAREN.Usb;

namespace RENDAREN.App;

/// <summary>USB device diagnostics.</summary>
sealed class UsbModule : IRendarenModule
{
    ModuleContext? context;
    /// <summary>
    /// Holds only the most recently created view. Earlier views are not tracked.
    /// </summary>
    View? activeView;

    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }
    /// <summary>
    /// When this is null, or returns null for a pair, no vendor configuration entry is offered for
    /// that device.
    /// </summary>
    public Func<ushort, ushort, (string Label, string ToolId)?>? VendorConfiguration { get; set; }

    private static byte[] IconPng()
    {
        using var bitmap = UsbView.CreateIcon(128);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    public UsbModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.usb", Strings.Usb_Name, new Version(0, 1));
        Tools = new ModuleTool[] { new ModuleTool("usb", Strings.Usb_Name, "devices", Strings.Usb_Description, "⌁", IconPng()) };
    }

    public void Initialize(ModuleContext context) => this.context = context;

    public IRendarenView CreateView(string toolId)
    {
        var view = new View(this);
        // This overwrites any earlier view, so module Dispose reaches only the newest one.
        activeView = view;
        return view;
    }

    public void Dispose()
    {
        activeView?.Dispose();
        activeView = null;
    }

    sealed class View : IRendarenView, IRendarenNavigableView, IRendarenDiagnosticView, IRendarenDiagnosticExporter
    {
        readonly UsbView view;
        readonly UsbModule owner;

        public bool ExportDiagnostic(string path) => view.TryExportDiagnostics(path);

        public void LoadDiagnostic(string path, string source) => view.ShowDiagnostics(UsbDiagnostics.Load(path), source);
        public View(UsbModule owner)
        {
            view = new UsbView();
            this.owner = owner;
            // The delegate is read once at construction, so a context set later is not seen by
            // this view.
            view.RestartElevated = owner.context?.RestartElevated;
            view.VendorConfigurationLabel = node => VendorConfiguration(node) is { } route
                ? route.Label
                : null;
            view.OpenVendorConfiguration = node =>
            {
                // Nothing happens when no route matches or the context has no Navigate delegate.
                // The reference is attributed to this module's descriptor id.
                if (VendorConfiguration(node) is { } route && owner.context?.Navigate is { } navigate)
                    navigate(new RendarenNavigationRequest(route.ToolId, null, RendarenDeviceReferences.Create(node.Identity, node.Name, owner.Descriptor.Id)));
            };
        }

        /// <summary>
        /// Both ids must be present. Otherwise the result is null and the host lookup is never
        /// called.
        /// </summary>
        private (string Label, string ToolId)? VendorConfiguration(UsbNode node)
            => node.VendorId is { } vid && node.ProductId is { } pid && owner.VendorConfiguration?.Invoke(vid, pid) is var route && route is not null
                ? route
                : null;

        public RendarenNavigationResult Navigate(RendarenNavigationRequest request)
        {
            // Any request with a route, or a device reference lacking either id, falls through to
            // UnsupportedRoute.
            if (request.Route is null
                && RendarenDeviceReferences.TryRead(request.Target, out var identity)
                && identity.VendorId is { } vendorId
                && identity.ProductId is { } productId)
            {
                // The serial number narrows the selection, and only an explicit false from the
                // view reports TargetNotFound.
                return view.SelectDevice(vendorId, productId, identity.SerialNumber) != false
                    ? RendarenNavigationResult.Opened
                    : new RendarenNavigationResult(RendarenNavigationStatus.TargetNotFound);
            }
            return new RendarenNavigationResult(RendarenNavigationStatus.UnsupportedRoute);
        }

        public Control Content => view;
        public bool CanClose() => view.CanClose;

        public void Dispose()
        {
            // The owner's reference is cleared only if it still points here. Disposing an older
            // view therefore keeps a newer one tracked, and the module's Dispose will not dispose
            // this view a second time.
            if (ReferenceEquals(owner.activeView, this)) owner.activeView = null;
            view.Dispose();
        }
    }
}
