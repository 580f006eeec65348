namespace RENDAREN.Network;

/// <summary>
/// The wireless connection on one adapter: which network it has joined (SSID), which access point (BSSID),
/// how firm the link is (signal quality 0–100, received signal in dBm when it can be had), at what rates it
/// is sending and receiving, and the access points visible from it.
/// </summary>
public sealed record WifiLink(
    Guid InterfaceId,
    string InterfaceName,
    string Ssid,
    string Bssid,
    string Phy,
    int SignalQuality,
    int? Rssi,
    long RxRateKbps,
    long TxRateKbps,
    int FrequencyMHz,
    string Authentication,
    string Cipher,
    IReadOnlyList<WifiBss> Visible)
{
    /// <summary>
    /// The Wi-Fi channel, from the frequency. Channel numbers repeat across bands, so read them together
    /// with <see cref="Band"/>.
    /// </summary>
    public int Channel { get => ChannelOf(FrequencyMHz); }

    /// <summary>"2.4 GHz", "5 GHz" or "6 GHz" — the band this link is sitting on.</summary>
    public string Band { get => BandOf(FrequencyMHz); }

    /// <summary>Other visible access points — possibly of our own — on the same channel as this one.</summary>
    public int CoChannel { get => Visible.Count(b => b.FrequencyMHz == FrequencyMHz && !b.Bssid.Equals(Bssid, StringComparison.OrdinalIgnoreCase)); }

    /// <summary>
    /// The strongest access point of the same SSID visible above 5000 MHz with a quality of at least 50,
    /// while this link is on 2.4 GHz. null when there is no such access point or this link is not on 2.4 GHz.
    /// </summary>
    public WifiBss? BetterBand
    {
        get
        {
            if (FrequencyMHz is <= 0 or >= 3000)
                return null;
            return Visible.Where(b => b.Ssid == Ssid && b.FrequencyMHz > 5000 && b.Quality >= 50).OrderByDescending(b => b.Quality).FirstOrDefault();
        }
    }

    /// <summary>Wi-Fi channel for a centre frequency (MHz); 0 when it is none of the standard ones.</summary>
    public static int ChannelOf(int mhz) => mhz switch
    {
        >= 5950 and <= 7115 => (mhz - 5950) / 5,
        >= 5000 and < 5950 => (mhz - 5000) / 5,
        >= 2412 and <= 2472 => (mhz - 2407) / 5,
        2484 => 14,
        _ => 0,
    };

    public static string BandOf(int mhz) => mhz switch
    {
        > 5925 => "6 GHz",
        > 4900 => "5 GHz",
        > 2400 => "2.4 GHz",
        _ => "",
    };

    /// <summary>True when the reported link is on a given network adapter.</summary>
    public bool IsOn(NetworkAdapterInfo adapter)
        => InterfaceId != Guid.Empty
            ? string.Equals(InterfaceId.ToString("D"), adapter.Id.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)
            : string.Equals(InterfaceName, adapter.Name, StringComparison.Ordinal);
}
