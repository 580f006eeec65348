namespace RENDAREN.Network;

/// <summary>One Ethernet frame seen by a live capture, MAC addresses first in wire order.</summary>
/// <param name="Interface">Index of the capturing network interface.</param>
/// <param name="InterfaceName">Human-readable interface name for diagnostics.</param>
/// <param name="Data">Complete frame from destination MAC through payload.</param>
public sealed record CapturedFrame(int Interface, string InterfaceName, byte[] Data);
