/*
 * Exposes the storage health view as a single "storage" tool whose PNG icon is rendered when the
 * module is built. Views receive the context captured by Initialize. When that context supplies
 * RestartElevated, a view can request an elevated restart at a disk and route: the module first
 * navigates to that disk and route, then asks the host to restart. Incoming navigation is checked
 * against a fixed table of target types and routes before it reaches the view.
 */
using System.Drawing.Imaging;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Storage;

namespace RENDAREN.App;

/// <summary>Local storage health and SMART diagnostics.</summary>
sealed class StorageModule : IRendarenModule
{
    ModuleContext? context;

    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }

    /// <summary>
    /// Renders the view's 128-pixel icon to PNG bytes. ToArray copies the data out before the using
    /// declarations dispose the bitmap and stream.
    /// </summary>
    static byte[] IconPng()
    {
        using var bitmap = StorageView.CreateIcon(128);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    public StorageModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.storage", Strings.Storage_Name, new Version(0, 1));
        Tools = [new ModuleTool("storage", Strings.Storage_Name, "devices", Strings.Storage_Description, "▣", IconPng())];
    }

    public void Initialize(ModuleContext context) => this.context = context;

    public IRendarenView CreateView(string toolId) => new StorageRendarenView(context);

    /// <summary>
    /// A benchmark restart targets the disk's "health" route.
    /// </summary>
    internal static bool RestartForBenchmark(ModuleContext context, string disk) => RestartAt(context, disk, "health");

    internal static bool RestartAt(ModuleContext context, string disk, string route)
    {
        // The navigation result is ignored. The return value only reflects RestartElevated, and it
        // is false when that delegate is absent.
        context.Navigate?.Invoke(new RendarenNavigationRequest("storage", route, new RendarenObjectReference("storage.disk", disk, disk, "rendaren.storage")));
        return context.RestartElevated?.Invoke() ?? false;
    }

    sealed class StorageRendarenView : IRendarenView, IRendarenNavigableView, IRendarenDiagnosticView, IRendarenDiagnosticExporter
    {
        readonly StorageView view;

        public StorageRendarenView(ModuleContext? context)
        {
            view = new StorageView();
            // The hook is left unset when the context has no RestartElevated delegate.
            if (context?.RestartElevated is not null) view.RestartElevatedAt = (disk, route) => RestartAt(context, disk, route);
        }

        public bool ExportDiagnostic(string path) => view.TryExportDiagnostics(path);

        public void LoadDiagnostic(string path, string source) => view.ShowDiagnostics(StorageDiagnostics.Load(path), source);
        public Control Content => view;

        public RendarenNavigationResult Navigate(RendarenNavigationRequest request)
        {
            // A null target or any unlisted type yields false. For example, a volume with route
            // "smart" is answered with UnsupportedRoute.
            var supported = request.Target?.Type switch
            {
                "storage.volume" => request.Route is null or "bitlocker" or "allocation" or "reclaim",
                "storage.disk" => request.Route is null or "health" or "smart" or "allocation" or "reclaim",
                _ => false
            };
            if (!supported) return new RendarenNavigationResult(RendarenNavigationStatus.UnsupportedRoute);

            // Target is non-null here because only a matched type sets supported. Only an explicit
            // false from the view reports TargetNotFound.
            return view.Navigate(request.Target!.Type, request.Target.Id, request.Route) != false
                ? RendarenNavigationResult.Opened
                : new RendarenNavigationResult(RendarenNavigationStatus.TargetNotFound);
        }

        public bool CanClose() => true;
        public void Dispose() => view.Dispose();
    }

    public void Dispose() { }
}
