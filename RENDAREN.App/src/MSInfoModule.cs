/*
 * Registers a host module that exposes two tools from the shared catalog: a live
 * system-information page and a persisted history browser. Initialize stores the host context, and
 * CreateView passes that context into each new view. A view built before Initialize gets a null
 * context, so its host callbacks fall back to false or do nothing. Both views turn their own
 * navigation requests into host navigation requests: "device" targets become device references and
 * any other target becomes a generic object reference. Both also add an installed-software source,
 * but only when the winget module is loaded.
 */
using System.Windows.Forms;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Devices;
using RENDAREN.MSInfo;
using RENDAREN.WinGet;

namespace RENDAREN.App;

internal sealed class MSInfoModule : IRendarenModule
{
    /// <summary>
    /// Stays null until Initialize runs, which is why every consumer below reads it through
    /// null-conditional access.
    /// </summary>
    private ModuleContext? context;

    public MSInfoModule() =>
        Descriptor = new ModuleDescriptor("rendaren.msinfo", Strings.Module_MSInfo, new Version(0, 1));

    public ModuleDescriptor Descriptor { get; }

    /// <summary>
    /// Keeps only the catalog entries with ids "info" and "system-history", in the order
    /// ToolCatalog.All lists them.
    /// </summary>
    public IReadOnlyList<ModuleTool> Tools { get; } = ToolCatalog.All
        // The module's own live-collection pages and the persisted history browser.
        .Where(t => t.Id is "info" or "system-history")
        .Select(t => new ModuleTool(t.Id, t.Name, t.Category, t.Description, t.Glyph)).ToArray();

    public void Initialize(ModuleContext context) => this.context = context;

    /// <summary>The module's diagnostic sources, resolved the same way the views resolve them (the shared
    /// <see cref="SystemSnapshotSources"/> resolver).</summary>
    internal IReadOnlyList<ReportSnapshotProvider> SnapshotProviders() => SystemSnapshotSources.For(context).ToArray();

    /// <summary>
    /// Any id other than "system-history", including an unknown one, falls through to the live
    /// view.
    /// </summary>
    public IRendarenView CreateView(string toolId) =>
        toolId == "system-history" ? new HistoryView(context) : new View(context);

    public void Dispose() { }

    /// <summary>
    /// Hosts the live SystemInfoView and wires its callbacks to the host context; it also accepts
    /// category-level navigation requests.
    /// </summary>
    private sealed class View : IRendarenView, IRendarenNavigableView
    {
        private readonly SystemInfoView content;

        public View(ModuleContext context)
        {
            content = new SystemInfoView
            {
                SnapshotProviders = SystemSnapshotSources.For(context).ToArray(),
                OpenSnapshot = (snapshot, computer) =>
                {
                    // A snapshot without a tool id cannot be routed to a diagnostic tool, and
                    // without a host opener there is nothing to call, so either case reports
                    // failure.
                    if (snapshot.ToolId is null || context?.OpenDiagnostic is null) return false;
                    // The GUID in "N" format gives 32 hex digits with no hyphens, so each call
                    // gets its own temp file and concurrent opens cannot overwrite one another.
                    var file = Path.Combine(Path.GetTempPath(), $"RENDAREN-offline-{Guid.NewGuid():N}.json");
                    try
                    {
                        snapshot.Export(file);
                        // The finally block deletes the file as soon as OpenDiagnostic returns or
                        // throws, so the opened diagnostic must finish reading it within this
                        // call.
                        return context.OpenDiagnostic(snapshot.ToolId, file, $"RENDARENInfo · {computer}");
                    }
                    finally { if (File.Exists(file)) File.Delete(file); }
                },
                OpenHistoryTab = () => context?.OpenTool?.Invoke("system-history") ?? false,
                // Forward the host launcher so the category dashboard can hand off to other tools.
                OpenTool = context?.OpenTool,
                ToolName = context?.ToolName,
                // Structured cross-page navigation through the host's navigation broker.
                NavigateContext = request => context?.Navigate?.Invoke(new RendarenNavigationRequest(
                    request.ToolId,
                    request.Route,
                    request.Target is null
                        ? null
                        : request.Target.Type == "device"
                            ? RendarenDeviceReferences.Create(
                                new DeviceIdentity(
                                    request.Target.Id,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null,
                                    null),
                                request.Target.Name,
                                request.Target.Source)
                            : new RendarenObjectReference(
                                request.Target.Type,
                                request.Target.Id,
                                request.Target.Name,
                                request.Target.Source))).Succeeded ?? false,
            };
            // Software rows hand off to the winget module when it is loaded.
            if (context?.Has("rendaren.winget") ?? false)
                content.HistorySoftware = async token => (await PackageAgent.GetInstalledAsync(token))
                    .Select(p => new HistoryObject("software", p.Id, p.Name, new Dictionary<string, string>
                    {
                        ["Version"] = p.InstalledVersion, ["Source"] = p.Source,
                    }, new HistoryNavigation("winget", null, null))).ToArray();
            // With no context, HasModule keeps whatever default SystemInfoView assigns.
            if (context != null) content.HasModule = context.Has; // Gate other categories' menu items.
        }

        public Control Content => content;

        public RendarenNavigationResult Navigate(RendarenNavigationRequest request)
        {
            // This view addresses whole categories only, so any request that names a specific
            // object is answered NotFound.
            if (request.Target is not null) return new RendarenNavigationResult(RendarenNavigationStatus.NotFound, null);
            // A request with no route opens the summary category; a route that NavigateCategory
            // does not recognise yields NotFound rather than an exception.
            var category = request.Route ?? "summary";
            return content.NavigateCategory(category)
                ? RendarenNavigationResult.Opened
                : new RendarenNavigationResult(RendarenNavigationStatus.NotFound, null);
        }

        /// <summary>
        /// Neither view holds unsaved state here, so closing is never vetoed.
        /// </summary>
        public bool CanClose() => true;

        public void Dispose() => content.Dispose();
    }

    /// <summary>
    /// Hosts the persisted SystemHistoryView, which is built with the same navigation bridge and
    /// optional software source as the live view.
    /// </summary>
    private sealed class HistoryView : IRendarenView
    {
        private readonly SystemHistoryView content;

        public HistoryView(ModuleContext context)
        {
            // The persisted history browser answers the same structured navigation request as the live view.
            Func<HistoryNavigation, bool>? navigate = request => context?.Navigate?.Invoke(new RendarenNavigationRequest(
                request.ToolId,
                request.Route,
                request.Target is null
                    ? null
                    : request.Target.Type == "device"
                        ? RendarenDeviceReferences.Create(
                            new DeviceIdentity(
                                request.Target.Id,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null,
                                null),
                            request.Target.Name,
                            request.Target.Source)
                        : new RendarenObjectReference(
                            request.Target.Type,
                            request.Target.Id,
                            request.Target.Name,
                            request.Target.Source))).Succeeded ?? false;
            // Software history rows hand off to the winget software page when it is loaded.
            Func<CancellationToken, Task<IReadOnlyList<HistoryObject>>>? software = context?.Has("rendaren.winget") == true
                ? async token => (await PackageAgent.GetInstalledAsync(token))
                    .Select(p => new HistoryObject("software", p.Id, p.Name, new Dictionary<string, string>
                    {
                        ["Version"] = p.InstalledVersion, ["Source"] = p.Source,
                    }, new HistoryNavigation("winget", null, null))).ToArray()
                : null;
            // The sources receive a lambda that reads the field rather than the view itself,
            // because content is assigned only after this constructor call returns; calling that
            // lambda during construction would yield null.
            content = new SystemHistoryView(null, software, navigate,
                SystemHistorySources.For(context, () => content));
            content.UseEmbeddedLayout(true);
        }

        public Control Content => content;

        public bool CanClose() => true;

        /// <summary>
        /// Disposing the view disposes the hosted control along with it.
        /// </summary>
        public void Dispose() => content.Dispose();
    }
}
