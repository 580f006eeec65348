using System.Text.Json.Serialization;

namespace RENDAREN.Usb;

/// <summary>
/// The USB topology at a moment: its controllers, Thunderbolt host routers and connection history,
/// serialized to JSON so the same view can be read back later.
/// </summary>
public sealed record UsbSnapshot(IReadOnlyList<UsbNode> Controllers,
    IReadOnlyList<UsbTunnelHost> TunnelHosts)
{
    public IReadOnlyList<UsbHistoryEntry> History { get; init; } = Array.Empty<UsbHistoryEntry>();
}

/// <summary>One Thunderbolt Host Router.</summary>
public sealed record UsbTunnelHost(string Name, bool Discrete)
{
    [JsonIgnore]
    public string Badge => PciPath is { Count: >= 1 } path &&
        path[0].Contains("[Usb4HostRouter]", StringComparison.OrdinalIgnoreCase) ? "USB4" : "TB";

    /// <summary>Derives the discrete flag from the path: a router is discrete when the two entries
    /// after the first are PCI devices.</summary>
    public static UsbTunnelHost Create(string name, IReadOnlyList<string> pciPath) => new(name,
        pciPath.Count >= 3 &&
        pciPath[1].StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase) &&
        pciPath[2].StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase))
    {
        PciPath = pciPath
    };

    /// <summary>The router's device path; kept on the record the way a controller's
    /// <see cref="UsbNode.PciPath"/> is.</summary>
    public IReadOnlyList<string>? PciPath { get; init; }
}
