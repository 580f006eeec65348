/*
 * Turns adapter snapshots into the parsed IP addresses of the adapters that are connected.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using RENDAREN.Storage;

namespace RENDAREN.Network;

public sealed record AdapterAddress(string Address, int PrefixLength);
/// <summary>IP projection of the model's adapter snapshot (addresses the runtime cannot parse are dropped).</summary>
public static class NetworkAdapterAddresses
{
    /// <summary>
    /// Filters lazily to connected adapters and parses each address text, keeping adapter order;
    /// prefix lengths are not used here.
    /// </summary>
    public static IEnumerable<IPAddress> ConnectedAddresses(this IEnumerable<NetworkAdapterInfo> adapters)
    {
        return adapters.Where(static a => a.Connected)
            .SelectMany(static a => a.Addresses)
            .Select(static a => IPAddress.TryParse(a.Address, out var ip) ? ip : null)
            .OfType<IPAddress>();
    }
}
