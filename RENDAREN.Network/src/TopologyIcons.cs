/*
 * Maps each device kind to a bundled icon id, falling back to "device" for kinds with no case, and
 * serves the matching SVG text from the assembly's embedded resources. Ids lists each distinct id
 * once, so kinds sharing an icon add no duplicates. Svg builds on Asset, substituting the caller's
 * paint for every "currentColor".
 */
using RENDAREN.Theming;

namespace RENDAREN.Network;

/// <summary>The renderable assets shipped with discovery.</summary>
public static class TopologyIcons
{
    /// <summary>The manifest icon id for a device kind.</summary>
    public static string Id(TopologyKind kind) => kind switch
    {
        TopologyKind.Internet => "internet",
        TopologyKind.Gateway => "router",
        TopologyKind.Switch => "switch",
        TopologyKind.AccessPoint => "access-point",
        TopologyKind.Phone => "voip-phone",
        TopologyKind.Computer => "computer",
        TopologyKind.Printer => "printer",
        TopologyKind.Camera => "camera",
        TopologyKind.Storage => "nas",
        TopologyKind.Mobile => "phone",
        TopologyKind.IoT => "sensor",
        TopologyKind.VirtualMachine => "virtual-machine",
        TopologyKind.Ups => "ups",
        TopologyKind.Pdu => "pdu",
        TopologyKind.Segment => "segment",
        _ => "device"
    };

    /// <summary>All bundled icon ids (for validation and search).</summary>
    public static IReadOnlyList<string> Ids { get; } =
        [.. Enum.GetValues<TopologyKind>().Select(Id).Distinct()];

    /// <summary>The SVG source, with "currentColor" replaced by <paramref name="paint"/>.</summary>
    public static string Svg(string id, string paint = "currentColor") =>
        Asset(id).Replace("currentColor", paint, StringComparison.Ordinal);

    /// <summary>
    /// Builds the resource name from the id; when no resource has that name, such as for an unknown
    /// id like "foo", it reads the generic device resource instead.
    /// </summary>
    public static string Asset(string id)
    {
        using Stream stream = typeof(TopologyIcons).Assembly.GetManifestResourceStream(
            "RENDAREN.Network.DeviceIcons." + id + ".svg")
            ?? typeof(TopologyIcons).Assembly.GetManifestResourceStream("RENDAREN.Network.DeviceIcons.device.svg")!;
        using StreamReader sr = new(stream);
        // The using declarations dispose the reader and stream once the whole text is returned.
        return sr.ReadToEnd();
    }
}
