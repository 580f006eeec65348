/*
 * Offers a devices page and a monitor as two tools of one module; both open a BluetoothView, the
 * monitor one started in monitor mode, and the views accept device navigation and can export or
 * load diagnostics.
 */
using RENDAREN.Bluetooth;
using RENDAREN.Contracts;
using RENDAREN.Core;

namespace RENDAREN.App;

// Packages the two independent Bluetooth tools: the catalog page and the monitor.
internal sealed class BluetoothModule : IRendarenModule
{
    /// <summary>
    /// Renders the view's 128-pixel icon to PNG bytes; each tool calls it, so each tool gets its
    /// own array.
    /// </summary>
    private static byte[] IconPng()
    {
        using Bitmap bitmap = BluetoothView.CreateIcon(128);
        using MemoryStream stream = new();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    public ModuleDescriptor Descriptor { get; } = new("rendaren.bluetooth",
        BluetoothTexts.DevicesName, new Version(0, 1));

    public IReadOnlyList<ModuleTool> Tools { get; } =
    [
        new("bluetooth-devices", BluetoothTexts.DevicesName, "devices",
            BluetoothTexts.DevicesDescription, "ᛒ", IconPng()),
        new("ble-monitor", BluetoothTexts.MonitorName, "devices",
            BluetoothTexts.MonitorDescription, "ᛒ", IconPng()),
    ];

    public void Initialize(ModuleContext context) { }

    /// <summary>
    /// Any id other than ble-monitor opens the devices page.
    /// </summary>
    public IRendarenView CreateView(string toolId)
        => new View(toolId == "ble-monitor");

    public void Dispose() { }

    private sealed class View : IRendarenView, IRendarenNavigableView, IRendarenDiagnosticView, IRendarenDiagnosticExporter
    {
        private readonly BluetoothView view;

        public bool ExportDiagnostic(string path) => view.TryExportDiagnostics(path);
        public void LoadDiagnostic(string path, string source)
            => view.ShowDiagnostics(BluetoothDiagnostics.Load(path), source);

        public View(bool monitor)
        {
            view = new();
            if (monitor) view.StartInMonitor = true;
        }

        public RendarenNavigationResult Navigate(RendarenNavigationRequest request)
        {
            // Only requests with no route and a target readable as a device identity are accepted;
            // a device the view can't select yields NotFound.
            if (request.Route is not null ||
                !RendarenDeviceReferences.TryRead(request.Target, out RENDAREN.Devices.DeviceIdentity deviceIdentity))
                return new(RendarenNavigationStatus.UnsupportedTarget);
            return view.SelectDevice(deviceIdentity)
                ? RendarenNavigationResult.Opened
                : new(RendarenNavigationStatus.NotFound);
        }

        public Control Content => view;
        public bool CanClose() => true;
        public void Dispose() => view.Dispose();
    }
}
