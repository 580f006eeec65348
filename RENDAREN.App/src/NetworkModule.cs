/*
 * Adapts the network health view to the host's module contract. The module offers the catalog's
 * diagnostics tool, keeps the context passed to Initialize, and wraps a fresh network view on each
 * CreateView call. The nested adapter converts navigation requests and results in both directions
 * between the shared contract types and the network library's own types. It also reshapes the
 * view's findings into shared diagnostic findings. A view created before Initialize gets a null
 * context, so its outward navigation is refused.
 */
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Network;

namespace RENDAREN.App;

/// <summary>Network health diagnostics.</summary>
sealed class NetworkModule : IRendarenModule
{
    ModuleContext? context;

    public ModuleDescriptor Descriptor { get; }
    public IReadOnlyList<ModuleTool> Tools { get; }

    public NetworkModule()
    {
        Descriptor = new ModuleDescriptor("rendaren.network", Strings.Module_Network, new Version(0, 1));
        // Only catalog entries whose Id is "diagnostics" become tools. If the catalog has none,
        // the module exposes an empty tool list.
        Tools = ToolCatalog.All
            .Where(tool => tool.Id == "diagnostics")
            .Select(tool => new ModuleTool(tool.Id, tool.Name, tool.Category, tool.Description, tool.Glyph))
            .ToArray();
    }

    public void Initialize(ModuleContext context) => this.context = context;

    /// <summary>
    /// toolId is ignored, and every call returns a new adapter around a new network view.
    /// </summary>
    public IRendarenView CreateView(string toolId) => new NetworkView(context);

    public void Dispose() { }

    sealed class NetworkView : IRendarenView, IRendarenNavigableView, IRendarenDiagnosticFindingSource, IRendarenDiagnosticExporter, IRendarenDiagnosticView
    {
        readonly Network.NetworkView view;

        public void LoadDiagnostic(string path, string source) => view.ShowDiagnostics(NetworkDiagnostics.Load(path), source);

        public bool ExportDiagnostic(string path) => view.TryExportDiagnostics(path);
        public NetworkView(ModuleContext? context)
        {
            view = new Network.NetworkView();
            view.OpenContext = request =>
            {
                // With no context or no Navigate delegate, the request is answered with Refused
                // instead of throwing. The shared status and message are then copied into the
                // network result type.
                var result = context?.Navigate?.Invoke(ToShared(request)) ?? new RendarenNavigationResult(RendarenNavigationStatus.Refused);
                return new Network.NetworkNavigationResult(result.Status, result.Message);
            };
        }

        public RendarenNavigationResult Navigate(RendarenNavigationRequest request)
        {
            // A request without a target maps to a null reference, and the other fields are copied
            // one to one.
            var referenced = request.Target is { } target ? new NetworkObjectReference(target.Type, target.Id, target.Name, target.Source) : null;
            var result = view.Navigate(new NetworkNavigationRequest(request.ToolId, request.Route, referenced));
            return new RendarenNavigationResult(result.Status, result.Message);
        }

        static RendarenNavigationRequest ToShared(NetworkNavigationRequest request) => new(
            request.ToolId,
            request.Route,
            request.Target is { } target ? new RendarenObjectReference(target.Type, target.Id, target.Name, target.Source) : null);

        /// <summary>
        /// The array is rebuilt from the view's current findings on every read, so repeated reads
        /// allocate new findings.
        /// </summary>
        public IReadOnlyList<DiagnosticFinding> Findings => view.Findings.Select(finding => new DiagnosticFinding(
            finding.Id,
            finding.Title,
            finding.Severity,
            finding.Confidence,
            new RendarenObjectReference(finding.AffectedObject.Type, finding.AffectedObject.Id, finding.AffectedObject.Name, finding.AffectedObject.Source),
            finding.Evidence.Select(e => new DiagnosticEvidence(e.Source, e.Subject, e.Observation, e.ObservedAt)).ToArray(),
            ToShared(finding.Navigation),
            finding.RepairId)
        {
            // Kind is the text after the last slash of the Id, so "net/dns/timeout" gives
            // "timeout". With no slash, LastIndexOf returns -1 and the slice keeps the whole Id.
            Kind = finding.Id[(finding.Id.LastIndexOf('/') + 1)..],
            SourceModule = "rendaren.network",
            SourceProvider = "NetworkHealth",
            Computer = Environment.MachineName,
            State = DiagnosticFindingState.Current,
            Explanation = finding.Title,
            FirstSeen = finding.Evidence.Count > 0 ? finding.Evidence.Min(e => e.ObservedAt) : null,
            LastChecked = finding.Evidence.Count > 0 ? finding.Evidence.Max(e => e.ObservedAt) : null,
            RepairEligibility = finding.RepairId is not null
                ? DiagnosticRepairEligibility.Offline
                : DiagnosticRepairEligibility.Guided
        }).ToArray();
        public Control Content => view;
        public bool CanClose() => true;
        public void Dispose() => view.Dispose();
    }
}
