using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Windows.Forms;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// CLR snap-in definition copied from an MMC .msc package.
/// </summary>
internal sealed record FxSnapInInfo(
    Guid Clsid,
    string Name,
    string AssemblyName,
    string ModuleName,
    string TypeName,
    string ApplicationBase);

/// <summary>
/// A loaded extension instance plus its isolation context and resolver.
/// </summary>
internal sealed record FxLoadedSnapIn
{
    public FxLoadedSnapIn(
        object Instance,
        object RootNode,
        FxWorkerThread WorkerThread,
        AssemblyLoadContext SnapInContext,
        Func<AssemblyLoadContext, AssemblyName, Assembly?> ResolvingHandler)
    {
        this.Instance = Instance;
        this.RootNode = RootNode;
        this.WorkerThread = WorkerThread;
        this.SnapInContext = SnapInContext;
        this.ResolvingHandler = ResolvingHandler;
        ScopeImageBase = -1;
        ResultImageBase = -1;
    }

    /// <summary>Gets the snap-in instance object.</summary>
    public object Instance { get; init; }

    /// <summary>Gets the snap-in root scope node object.</summary>
    public object RootNode { get; init; }

    /// <summary>Gets the worker-thread thunk for snap-in calls.</summary>
    public FxWorkerThread WorkerThread { get; init; }

    /// <summary>Gets the collectible snap-in assembly context.</summary>
    public AssemblyLoadContext SnapInContext { get; init; }

    /// <summary>Gets the resolver handler for CLR shims and snap-in imports.</summary>
    public Func<AssemblyLoadContext, AssemblyName, Assembly?> ResolvingHandler { get; init; }

    /// <summary>Gets or sets the matching persisted snap-in metadata.</summary>
    public FxSnapInInfo? Info { get; set; }

    /// <summary>Gets or sets the snap-in's current scope-image-list offset.</summary>
    public int ScopeImageBase { get; set; }

    /// <summary>Gets or sets the snap-in's current result-image-list offset.</summary>
    public int ResultImageBase { get; set; }

    public void Deconstruct(
        out object Instance,
        out object RootNode,
        out FxWorkerThread WorkerThread,
        out AssemblyLoadContext SnapInContext,
        out Func<AssemblyLoadContext, AssemblyName, Assembly?> ResolvingHandler)
    {
        Instance = this.Instance;
        RootNode = this.RootNode;
        WorkerThread = this.WorkerThread;
        SnapInContext = this.SnapInContext;
        ResolvingHandler = this.ResolvingHandler;
    }
}

/// <summary>
/// Provider-node view state for the current result pane.
/// </summary>
internal sealed record FxResultView
{
    public FxResultView(
        object View,
        object ScopeNode,
        int ViewInstanceId,
        object HostPanel,
        nint HostHandle,
        FxListViewData? ListView,
        FxMessageData? Message,
        string ViewDisplayName,
        IReadOnlyList<FxChildScopeNodeItem>? ChildNodes = null)
    {
        this.View = View;
        this.ScopeNode = ScopeNode;
        this.ViewInstanceId = ViewInstanceId;
        this.HostPanel = HostPanel;
        this.HostHandle = HostHandle;
        this.ListView = ListView;
        this.Message = Message;
        this.ViewDisplayName = ViewDisplayName;
        this.ChildNodes = ChildNodes;
    }

    /// <summary>Gets the provider view object.</summary>
    public object View { get; init; }

    /// <summary>Gets the selected scope-node value.</summary>
    public object ScopeNode { get; init; }

    /// <summary>Gets the loaded-snap-in registry identity for this view instance.</summary>
    public int ViewInstanceId { get; init; }

    /// <summary>Gets the WinForms panel hosting the result view.</summary>
    public object HostPanel { get; init; }

    /// <summary>Gets the Win32 window handle when one exists.</summary>
    public nint HostHandle { get; init; }

    /// <summary>Gets the list-view view model.</summary>
    public FxListViewData? ListView { get; init; }

    /// <summary>Gets the static message view model.</summary>
    public FxMessageData? Message { get; init; }

    /// <summary>Gets the view display name used by the main window.</summary>
    public string ViewDisplayName { get; init; }

    /// <summary>Gets the precomputed child-scope node items (folders view).</summary>
    public IReadOnlyList<FxChildScopeNodeItem>? ChildNodes { get; init; }

    /// <summary>Non-zero while a Refresh-driven repaint is queued on the
    /// WinForms UI thread, so duplicate IResultDataNotify calls coalesce.</summary>
    internal int RepaintQueued;

    public void Deconstruct(
        out object View,
        out object ScopeNode,
        out int ViewInstanceId,
        out object HostPanel,
        out nint HostHandle,
        out FxListViewData? ListView,
        out FxMessageData? Message,
        out string ViewDisplayName,
        out IReadOnlyList<FxChildScopeNodeItem>? ChildNodes)
    {
        View = this.View;
        ScopeNode = this.ScopeNode;
        ViewInstanceId = this.ViewInstanceId;
        HostPanel = this.HostPanel;
        HostHandle = this.HostHandle;
        ListView = this.ListView;
        Message = this.Message;
        ViewDisplayName = this.ViewDisplayName;
        ChildNodes = this.ChildNodes;
    }
}

/// <summary>
/// Column stored for a provider list control.
/// </summary>
internal sealed record FxListViewColumn(
    string Title,
    int Width,
    HorizontalAlignment Alignment);

/// <summary>
/// Provider list-view row stored in the result pane.
/// </summary>
internal sealed record FxListViewRow(
    string DisplayName,
    int RawImageIndex,
    int NodeId,
    IReadOnlyList<string> SubItems);

/// <summary>The active result view's columns and rows.</summary>
internal sealed record FxListViewData(IReadOnlyList<FxListViewColumn> Columns, IReadOnlyList<FxListViewRow> Rows);

/// <summary>A message view's title and text.</summary>
internal sealed record FxMessageData(string Title, string BodyText);

/// <summary>A child scope node shown in a result pane without a view of its own.</summary>
internal sealed record FxChildScopeNodeItem(object ScopeNode, string DisplayName, int RawImageIndex);

/// <summary>
/// net48 has no AssemblyLoadContext: one AppDomain holds every snap-in, loads go through Assembly.LoadFrom and a
/// context's Resolving handlers through AppDomain.AssemblyResolve; Unload cannot release anything.
/// </summary>
internal sealed class AssemblyLoadContext
{
    private readonly Dictionary<Func<AssemblyLoadContext, AssemblyName, Assembly?>, ResolveEventHandler> _handlers = [];
    public static AssemblyLoadContext Default { get; } = new();
    public IEnumerable<Assembly> Assemblies => AppDomain.CurrentDomain.GetAssemblies();
    public Assembly LoadFromAssemblyPath(string path) => Assembly.LoadFrom(path);
    public Assembly LoadFromAssemblyName(AssemblyName assemblyName) => Assembly.Load(assemblyName);
    public void Unload() { }

    public event Func<AssemblyLoadContext, AssemblyName, Assembly?> Resolving
    {
        add { ResolveEventHandler handler = (_, e) => value(this, new AssemblyName(e.Name)); lock (_handlers) _handlers[value] = handler; AppDomain.CurrentDomain.AssemblyResolve += handler; }
        remove { lock (_handlers) if (_handlers.TryGetValue(value, out var handler)) { _handlers.Remove(value); AppDomain.CurrentDomain.AssemblyResolve -= handler; } }
    }
}
