namespace RENDAREN.Network;

/// <summary>One routing-table entry. Prefix and next hop are textual IP literals.</summary>
public sealed record NetworkRoute(int InterfaceIndex, string Prefix, string NextHop, int Metric);
