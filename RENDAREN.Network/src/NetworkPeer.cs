/*
 * Immutable snapshot of one neighbor: Current marks a sighting in the latest round, and Confidence
 * says whether the MAC or the address identifies it.
 */
namespace RENDAREN.Network;

using System.Net.NetworkInformation;
using System.Net.Sockets;

public sealed record NetworkPeer(string Id, string AdapterId, string AdapterName, IReadOnlyList<string> Addresses, string? Mac, string? HostName, NeighborState State, DateTimeOffset FirstSeen, DateTimeOffset LastSeen, bool Current, string Confidence, IReadOnlyList<string> Evidence);
