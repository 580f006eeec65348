namespace RENDAREN.Network;

/// <summary>One box of an exported topology sheet: a device or segment, where it sits, and the box it hangs from.</summary>
internal sealed record ExportBox(TopologyNodeDto Node, System.Drawing.Rectangle Bounds, string Key, string? Parent, bool Edge);
