using System.Linq;
namespace RENDAREN.Network;

/// <summary>
/// One observation from the host's IP->MAC neighbour table.
/// </summary>
public sealed record NeighborObservation(string Address, string? Mac, int InterfaceIndex, NeighborState State, string Source);
