namespace RENDAREN.Network;

/// <summary>A node drawn on the radar around the station, with its dBm signal.
/// `Estimated` marks a reading that was not measured directly.</summary>
public sealed record RadarItem(string Key, string Label, int? Dbm, bool Estimated, string Detail,
    TopologyKind Kind, bool Highlight = false, string? Badge = null, object? Source = null);

/// <summary>The dBm -> distance / angle mapping for the radar; angle from a hash of the
/// node's identity.</summary>
public static class SignalScale
{
    // dBm band limits for the traffic-light colouring. These are UI styling,
    // not protocol values — they live with the rest of the visual scale here.
    public const int GoodLimit = -60, FairLimit = -72, Floor = -95;

    public static SignalBand Band(int? dbm) => dbm is not { } v ? SignalBand.Unknown
        : v >= GoodLimit ? SignalBand.Good : v >= FairLimit ? SignalBand.Fair : SignalBand.Weak;

    /// <summary>Normalised radius 0..1: -30 dBm and stronger hug the centre (still on a live
    /// link), down to <see cref="Floor"/> and weaker at the rim. Both segments start inside the
    /// inner ring so connected hosts never look "lost".</summary>
    public static float Position(int? dbm)
    {
        if (dbm is not { } v)
            return 0.98f;                                   // unknown -> just inside the rim
        if (v >= GoodLimit)
            return 0.16f + 0.24f * Math.Clamp((-30 - v) / 30f, 0, 1);
        if (v >= FairLimit)
            return 0.40f + 0.28f * (GoodLimit - v) / (GoodLimit - FairLimit);
        return Math.Min(0.95f, 0.68f + 0.27f * Math.Clamp((FairLimit - v) / (float)(FairLimit - Floor), 0, 1));
    }

    // 32-bit FNV-1a over the uppercased key -> a stable angle across refreshes.
    public static double Angle(string key)
    {
        uint h = 2166136261;
        foreach (char c in key.ToUpperInvariant())
            h = (h ^ c) * 16777619;
        return (h * 2654435769u >> 8) / 16777216d * 2 * Math.PI;
    }

    /// <summary>The topology's clients as radar rows, strongest first.</summary>
    public static IReadOnlyList<RadarItem> Clients(TopologyNode accessPoint) =>
        accessPoint.WifiStations
            .OrderByDescending(w => w.Station.Dbm ?? int.MinValue)
            .Select(w => new RadarItem(w.Station.Mac, w.Node.Name, w.Station.Dbm, w.Station.Estimated,
                string.Join("\n", new[] { w.Node.Name, w.Station.Ssid, SnmpWirelessText.Describe(w.Station), w.Station.Mac }
                    .Where(s => !string.IsNullOrEmpty(s)).Distinct()),
                w.Node.Kind, Highlight: w.Node.Kind == TopologyKind.Computer, Badge: w.Station.Ssid, Source: w.Node))
            .ToArray();

    /// <summary>Neighbour networks (the radio's scan) as radar rows, one per BSSID,
    /// strongest first, with band and channel in the detail text.</summary>
    public static IReadOnlyList<RadarItem> AccessPoints(
        IReadOnlyList<WifiBss> visible, IReadOnlyCollection<string> connected)
    {
        var mine = connected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return visible.GroupBy(b => b.Bssid, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(b => b.Rssi).First())
            .OrderByDescending(b => b.Rssi)
            .Select(b =>
            {
                var name = b.Ssid.Length > 0 ? b.Ssid : DiscoveryStrings.Radar_Hidden;
                int ch = WifiLink.ChannelOf(b.FrequencyMHz);
                string band = WifiLink.BandOf(b.FrequencyMHz);
                return new RadarItem(
                    b.Bssid,
                    name,
                    Dbm: b.Rssi is >= -127 and < 0 ? b.Rssi : null,      // 0 = unknown
                    Estimated: false,
                    Detail: string.Join("\n", new[] { name, b.Bssid, $"{b.Rssi} dBm · {b.Quality} %",
                        band.Length > 0 ? band + (ch > 0 ? " · " + string.Format(DiscoveryStrings.Wlan_Channel, ch) : "") : null,
                        mine.Contains(b.Bssid) ? DiscoveryStrings.Radar_Connected : null }.Where(s => s != null)!),
                    Kind: TopologyKind.AccessPoint,
                    Highlight: mine.Contains(b.Bssid),
                    Badge: band.Length > 0 ? band.Replace(" GHz", "G") + (ch > 0 ? "/" + ch : "") : null,
                    Source: b);
            })
            .ToArray();
    }

    /// <summary>Operating channels of the visible networks for the radar lane: one row per
    /// (band, channel) with the count of networks there, how many overlap their neighbours'
    /// channels (the oversaturation tell on 2.4), and whether our adapter sits there. Channels
    /// without a discoverable number are skipped.</summary>
    public static IReadOnlyList<ChannelLoad> Channels(
        IReadOnlyList<WifiBss> visible, IReadOnlyCollection<string> connected)
    {
        var mine = connected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var all = visible.GroupBy(b => b.Bssid, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Select(b => (Band: WifiLink.BandOf(b.FrequencyMHz), Ch: WifiLink.ChannelOf(b.FrequencyMHz),
                          Mine: mine.Contains(b.Bssid), b.Rssi))
            .Where(x => x.Ch > 0 && x.Band.Length > 0)
            .ToArray();
        return all.GroupBy(x => (x.Band, x.Ch))
            .OrderBy(g => g.Key.Band, StringComparer.Ordinal).ThenBy(g => g.Key.Ch)
            .Select(g => new ChannelLoad(g.Key.Band, g.Key.Ch, g.Count(),
                // 2.4 GHz channels are 5 MHz apart but 22 MHz wide: anything within 4 numbers
                // of a neighbour is colliding station signals; only 2.4 GHz is counted.
                g.Key.Band == "2.4 GHz" ? all.Count(x => x.Band == g.Key.Band
                    && x.Ch != g.Key.Ch && Math.Abs(x.Ch - g.Key.Ch) < 5) : 0,
                g.Any(x => x.Mine), g.Max(x => x.Rssi)))
            .ToArray();
    }
}

/// <summary>One operating channel with its neighbourhood: how many networks share it, how many
/// networks sit on a nearby overlapping channel (2.4 GHz only), and the strongest of them.</summary>
public sealed record ChannelLoad(string Band, int Channel, int Networks, int Overlapping, bool Mine, int StrongestDbm);
