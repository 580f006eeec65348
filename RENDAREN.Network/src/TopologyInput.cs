/*
 * Immutable record that groups the observations a topology is built from: adapters, routes,
 * neighbor observations, peers, link neighbors and Wi-Fi links, plus optional duplex flags keyed
 * by string, a computer name and UPnP devices.
 */
using RENDAREN.Network.Onvif;

namespace RENDAREN.Network;

/// <summary>
/// The last three parameters default to null, so callers may omit them and readers must handle
/// null.
/// </summary>
public sealed record TopologyInput(IReadOnlyList<NetworkAdapterInfo>   Adapters,
                                   IReadOnlyList<NetworkRoute>         Routes,
                                   IReadOnlyList<NeighborObservation>  Neighbors,
                                   IReadOnlyList<NetworkPeer>          Peers,
                                   IReadOnlyList<LinkNeighbor>         LinkNeighbors,
                                   IReadOnlyList<WifiLink>           Wifi,
                                   IReadOnlyDictionary<string, bool>?  FullDuplex = null,
                                   string?                            ComputerName = null,
                                   IReadOnlyList<UpnpDevice>?          Upnp         = null);
