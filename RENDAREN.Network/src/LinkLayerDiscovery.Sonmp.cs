using System.Net;

namespace RENDAREN.Network;

public static partial class LinkLayerDiscovery
{
    /// <summary>
    /// SONMP (Nortel/Avaya topology hello): IPv4 address, 3-byte segment id (slot, port), chassis type,
    /// backplane type, state and link count. Sent every 10 s and held for 360 s.
    /// </summary>
    private static LinkNeighbor? ParseSonmp(ReadOnlySpan<byte> data, string source, string? hint, DateTimeOffset at)
    {
        if (data.Length < 11)
        {
            return null;
        }

        var address = new IPAddress(data.Slice(0, 4).ToArray()).ToString();
        var slot = data[5];
        var port = data[6].ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new LinkNeighbor(LinkProtocol.Sonmp, source, address, slot > 0 ? slot + "/" + port : port,
            ManagementAddresses: [address], TimeToLive: 360, Capabilities: LinkCapabilities.Bridge,
            EnabledCapabilities: LinkCapabilities.Bridge, InterfaceHint: hint, ReceivedAt: at);
    }
}
