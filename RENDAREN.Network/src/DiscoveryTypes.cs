using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RENDAREN.Network;

/// <summary>Outcome of one protocol during a sweep, reported to the dialog as it finishes.</summary>
public sealed record DiscoveryRun(string Id, string Title, SourceState State, int Found, string? Error = null);

/// <summary>
/// A LAN discovery protocol: given the adapters whose subnet to search, return the devices that
/// announced themselves.
/// </summary>
public sealed record DiscoveryProtocol(string Id, string Title, Func<IReadOnlyList<NetworkAdapterInfo>, CancellationToken, Task<IReadOnlyList<DiscoveredDevice>>> SearchAsync);

/// <summary>The protocols the LAN discovery dialog sweeps, each a broadcast/multicast plus a receive window.</summary>
public static class DiscoveryProtocols
{
    public static readonly IReadOnlyList<DiscoveryProtocol> All =
    [
        new("wsd", "WS-Discovery", (a, t) => WsDiscovery.SearchAsync(a, TimeSpan.FromSeconds(3), t)),
        new("ubiquiti", "Ubiquiti", (a, t) => UbiquitiDiscovery.SearchAsync(a, TimeSpan.FromSeconds(4), t)),
        new("mndp", "MikroTik MNDP", (a, t) => MndpDiscovery.SearchAsync(a, TimeSpan.FromSeconds(4), t)),
        new("nsdp", "Netgear NSDP", (a, t) => NsdpDiscovery.SearchAsync(a, TimeSpan.FromSeconds(3), t)),
    ];

    /// <summary>One protocol's search with a receive window of <paramref name="listen"/>.</summary>
    public static Task<IReadOnlyList<DiscoveredDevice>> ListenAsync(DiscoveryProtocol protocol, IReadOnlyList<NetworkAdapterInfo> adapters,
        TimeSpan listen, CancellationToken token) => protocol.Id switch
    {
        "wsd" => WsDiscovery.SearchAsync(adapters, listen, token),
        "ubiquiti" => UbiquitiDiscovery.SearchAsync(adapters, listen, token),
        "mndp" => MndpDiscovery.SearchAsync(adapters, listen, token),
        "nsdp" => NsdpDiscovery.SearchAsync(adapters, listen, token),
        _ => protocol.SearchAsync(adapters, token),
    };

    /// <summary>Each connected adapter's local IPv4 address together with its subnet's broadcast address.</summary>
    internal static IEnumerable<(NetworkAdapterInfo Adapter, IPAddress Address, IPAddress Broadcast)> Networks(IReadOnlyList<NetworkAdapterInfo> adapters)
    {
        foreach (var adapter in adapters.Where(a => a.Connected))
        {
            foreach (var entry in adapter.Addresses)
            {
                if (!IPAddress.TryParse(entry.Address, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork
                    || !SnmpInventory.IsLocal(ip) || entry.PrefixLength is < 16 or > 30)
                {
                    continue;
                }

                var bytes = ip.GetAddressBytes();
                for (var bit = entry.PrefixLength; bit < 32; bit++)
                {
                    bytes[bit / 8] |= (byte)(1 << (7 - bit % 8));
                }

                yield return (adapter, ip, new IPAddress(bytes));
            }
        }
    }

    /// <summary>Read a protocol text field: trailing NULs dropped, control characters blanked, undecodable or oversized text rejected.</summary>
    internal static string? Text(ReadOnlySpan<byte> value)
    {
        var text = new string(Encoding.UTF8.GetString(value).TrimEnd('\0').Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        return text.Length is > 0 and <= 255 && !text.Contains('�') ? text : null;
    }

    /// <summary>
    /// One socket knocks on every device's protocol port AND receives the answers. Windows delivers
    /// a reply to whichever socket is bound to that port, not to the one that sent the request, so
    /// a separate sender socket would never hear a single reply.
    /// </summary>
    internal static UdpClient Shared(IPEndPoint local)
    {
        var client = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = false, EnableBroadcast = true };
        try
        {
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(local);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
}
