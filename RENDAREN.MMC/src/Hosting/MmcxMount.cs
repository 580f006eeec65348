using System.Linq;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// One mount point in an MMCX console: <c>/content.mxl#/MMCX/Mount[@Id]</c>.
/// </summary>
/// <param name="Id">Mount id.</param>
/// <param name="Source">Source console path.</param>
/// <param name="Arguments">
/// Raw argument string, forwarded verbatim to the mounted snap-in.
/// Empty string for "no extension".
/// </param>
/// <param name="RootMode">Root handling mode, e.g. <see cref="RootModeFlatten"/>.</param>
/// <param name="Context">
/// Snap-in launch context, or <see cref="ContextInherit"/> to use the per-snap-in default.
/// </param>
/// <param name="ParentNodeId">
/// The <c>NodeId</c> value written on the mount's <c>&lt;Parent&gt;</c> element.
/// </param>
/// <param name="ParentRootName">
/// The root folder name of the parent path's first item.
/// </param>
/// <param name="ParentItems">
/// Items after the leading root-name marker. Empty = single-item mount.
/// </param>
internal sealed record MmcxMount(
    Guid Id, string Source, string Arguments, string RootMode, string Context,
    int ParentNodeId, string ParentRootName, IReadOnlyList<MmcxParentItem> ParentItems)
{
    /// <summary>Remainder re-rooted at a new folder: "flatten the root".</summary>
    public const string RootModeFlatten = "Flatten";

    /// <summary>The package part that holds the mounted console, when the mount is packed.</summary>
    public string? Part { get; init; }

    /// <summary>Source console's own launch context preference.</summary>
    public const string ContextExplicit = "Explicit";

    /// <summary>Inherit the mounted host's global preference.</summary>
    public const string ContextInherit = "Inherit";

    /// <summary>Path <c>/</c>-joined: <c>ParentRootName</c>, then each <see cref="ParentItems"/> Name, each escaped.</summary>
    public string ParentPath =>
        "/" + string.Join("/", new[] { ParentRootName }.Concat(ParentItems.Select(i => i.Name)).Select(Escape));

    /// <summary>Escapes <c>%</c> and <c>/</c> so a name stays one path segment.</summary>
    private static string Escape(string name) =>
        name.Replace("%", "%25").Replace("/", "%2F");

    public static string Unescape(string name) =>
        name.Replace("%2F", "/").Replace("%25", "%");
}

/// <summary>
/// One extra <c>&lt;Item&gt;</c> under <c>&lt;Mount&gt;/&lt;Parent&gt;</c>, walked down from the
/// parent path's root-name item.
/// </summary>
internal sealed record MmcxParentItem(string Name, Guid? NodeType, byte[]? NodeId2);
