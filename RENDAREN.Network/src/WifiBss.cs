namespace RENDAREN.Network;

/// <summary>One BSS (access point) as reported by a scan.</summary>
public sealed record WifiBss(string Ssid, string Bssid, int Rssi,
    int Quality, int FrequencyMHz)
{
    public int Channel => WifiLink.ChannelOf(FrequencyMHz);
}
