/*
 * Tracks neighbor-table peers across polling rounds. Observe merges each round's observations into
 * a history keyed by adapter plus MAC or IP, ignoring case, marks what was seen now as current,
 * and prunes old or excess entries. EnrichAsync then probes current, on-link peers with ping and
 * reverse DNS, and writes the evidence and host names back into the same history, so it works on
 * whatever Observe last stored.
 */
namespace RENDAREN.Network;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

public sealed class NetworkDiscovery
{
    /// <summary>
    /// Keyed by PeerId, and kept between calls so FirstSeen and HostName carry over from earlier
    /// rounds.
    /// </summary>
    readonly Dictionary<string, NetworkPeer> history = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<NetworkPeer> Observe(IReadOnlyList<NetworkAdapterInfo> adapters, IEnumerable<NeighborObservation> observations, DateTimeOffset now)
    {
        // Clear Current first so only peers seen in this round end up current.
        foreach (var key in history.Keys.ToArray()) history[key] = history[key] with { Current = false };
        // Observations whose interface index matches no adapter's IPv4 or IPv6 index are dropped.
        foreach (var group in observations.Select(o => new { o, Adapter = adapters.FirstOrDefault(a => a.Ipv4Index == o.InterfaceIndex || a.Ipv6Index == o.InterfaceIndex) }).Where(x => x.Adapter is not null).GroupBy(x => PeerId(x.Adapter!.Id, x.o), StringComparer.OrdinalIgnoreCase))
        {
            var adapter = group.First().Adapter!;
            var items = group.Select(x => x.o).ToArray();
            history.TryGetValue(group.Key, out var previous);
            // Prefers a Connected or Reachable observation; among ties the first in input order
            // wins, since the ordering is stable.
            var alive = items.OrderByDescending(x => x.State is NeighborState.Connected or NeighborState.Reachable).First();
            history[group.Key] = new NetworkPeer(group.Key, adapter.Id, adapter.Name, items.Select(x => x.Address).Distinct().Order().ToArray(), alive.Mac, previous?.HostName, alive.State, previous?.FirstSeen ?? now, now, true, alive.Mac is null ? "interface-address" : "interface-mac", items.Select(x => x.Source + ": " + x.Address + " / " + x.State).Distinct().ToArray());
        }
        foreach (var id in history.Values.Where(x => now - x.LastSeen > TimeSpan.FromHours(24)).Select(x => x.Id).ToArray()) history.Remove(id);
        // Keeps at most 4096 peers, evicting the least recently seen.
        foreach (var id in history.Values.OrderByDescending(x => x.LastSeen).Skip(4096).Select(x => x.Id).ToArray()) history.Remove(id);
        // Current live peers come first, then the rest by adapter name and id.
        return history.Values.OrderByDescending(x => x.Current && x.State is NeighborState.Connected or NeighborState.Reachable).ThenBy(x => x.AdapterName).ThenBy(x => x.Id).ToArray();
    }
    /// <summary>
    /// Example: adapter eth0 with MAC aa-bb gives ETH0/mac:AA-BB; without a MAC it gives
    /// ETH0/ip:10.0.0.5.
    /// </summary>
    public static string PeerId(string adapter, NeighborObservation item) => adapter.ToUpperInvariant() + "/" + (item.Mac is null ? "ip:" + item.Address : "mac:" + item.Mac.ToUpperInvariant());
    public static bool IsDirectlyConnected(IPAddress target, NetworkAdapterInfo adapter)
    {
        return adapter.Addresses.Any(a =>
        {
            if (!IPAddress.TryParse(a.Address, out var local) || local.AddressFamily != target.AddressFamily || IPAddress.IsLoopback(target) || target.IsIPv6Multicast) return false;
            var localBytes = local.GetAddressBytes();
            var remote = target.GetAddressBytes();
            if (a.PrefixLength <= 0 || a.PrefixLength > localBytes.Length * 8) return false;
            // Compares the first PrefixLength bits, most significant bit first.
            for (var bit = 0; bit < a.PrefixLength; bit++)
                if ((localBytes[bit / 8] & (1 << (7 - bit % 8))) != (remote[bit / 8] & (1 << (7 - bit % 8)))) return false;
            if (local.Equals(target)) return false;
            if (target.AddressFamily == AddressFamily.InterNetwork)
            {
                var hostBits = 32 - a.PrefixLength;
                if (hostBits > 1 && (Enumerable.Range(a.PrefixLength, hostBits).All(bit => (remote[bit / 8] & (1 << (7 - bit % 8))) == 0) || Enumerable.Range(a.PrefixLength, hostBits).All(bit => (remote[bit / 8] & (1 << (7 - bit % 8))) != 0))) return false;
            }
            // IPv6 link-local targets count only when their scope id equals this adapter's IPv6
            // index.
            return !target.IsIPv6LinkLocal || target.ScopeId == adapter.Ipv6Index;
        });
    }
    public async Task<IReadOnlyList<NetworkPeer>> EnrichAsync(IReadOnlyList<NetworkAdapterInfo> adapters, CancellationToken token)
    {
        // Probes at most 64 current peers, four at a time.
        await Parallel.ForEachAsync(history.Values.Where(p => p.Current).Take(64).ToArray(), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token }, async (peer, ct) =>
        {
            var adapter = adapters.FirstOrDefault(a => a.Id == peer.AdapterId); if (adapter is null) return;
            var addresses = peer.Addresses.Select(IPAddress.Parse);
            // Peers with no on-link address are left unchanged.
            var address = addresses.FirstOrDefault(a => IsDirectlyConnected(a, adapter)); if (address is null) return;
            var evidence = peer.Evidence.ToList(); string? name = null;
            using (var ping = new Ping())
            {
                try { var reply = await ping.SendPingAsync(address, TimeSpan.FromMilliseconds(1200), new byte[16], cancellationToken: ct); evidence.Add("ICMP: " + reply.Status); }
                catch (PingException ex) { evidence.Add("ICMP: " + ex.GetType().Name); }
            }
            using var dnsDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct); dnsDeadline.CancelAfter(1200);
            // The linked token caps the lookup at 1200 ms; hitting that deadline is logged as a
            // timeout, while cancelling the caller's token propagates.
            try { name = (await Dns.GetHostEntryAsync(address.ToString(), dnsDeadline.Token).WaitAsync(dnsDeadline.Token)).HostName; evidence.Add("PTR: " + name); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { evidence.Add("PTR: timeout"); }
            catch (SocketException ex) { evidence.Add("PTR: " + ex.SocketErrorCode); }
            // A failed lookup keeps the earlier host name.
            lock (history) history[peer.Id] = peer with { HostName = name ?? peer.HostName, Evidence = evidence };
        });
        return history.Values.ToArray();
    }
}
