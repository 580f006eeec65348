/*
 * Builds one-line, " · "-joined summaries of a wireless station's signal, rate and link quality,
 * and of a wireless LAN's radio, channel, clients, power, airtime, errors and down state. Fields
 * without a value are left out.
 */
using System.Globalization;

namespace RENDAREN.Network;

/// <summary>One-liner strings for wireless LANs and the stations inside them.</summary>
public static class SnmpWirelessText
{
    public static string Describe(SnmpStation s)
    {
        // Estimated readings get a "≈ " prefix, and the number is formatted with the current
        // culture.
        var dbm = s.Dbm is { } d ? ((s.Estimated ? "≈ " : "") + d.ToString(CultureInfo.CurrentCulture) + " dBm") : null;
        var snr = s.Snr is { } n ? $"SNR {n} dB" : null;
        // With both rates known, 300 and 150 give "300/150 Mbit/s"; with only the receive rate
        // known, that rate is shown alone.
        var rate = s.TxMbps is { } tx ? $"{tx}" + (s.RxMbps is { } rx ? $"/{rx}" : "") + " Mbit/s" : s.RxMbps is { } r ? $"{r} Mbit/s" : null;
        var ccq = s.Ccq is { } c ? $"CCQ {c} %" : null;
        // Nulls are filtered before joining, so there are no doubled separators; if every field is
        // null, the result is an empty string.
        return string.Join(" · ", new[] { dbm, snr, rate, ccq }.Where(x => x != null));
    }

    /// <summary>One-liner describing a wireless LAN for their tooltip.</summary>
    public static string Describe(SnmpWlan w)
    {
        // Unlike on the station line, power, CCQ and airtime are hidden at zero as well as when
        // unknown. Errors appear once receive plus transmit errors exceed zero.
        var parts = new[]
        {
            w.Radio,
            w.Channel is { } ch ? string.Format(DiscoveryStrings.Wlan_Channel, ch) : null,
            w.Stations is { } n ? string.Format(DiscoveryStrings.Wlan_Clients, n) : null,
            w.TxPower is > 0 and var p ? $"{p} dBm" : null,
            w.Ccq is > 0 and var c ? $"CCQ {c} %" : null,
            w.Utilization is > 0 and var u ? string.Format(DiscoveryStrings.Wlan_Airtime, u) : null,
            w.RxErrors + w.TxErrors > 0 ? string.Format(DiscoveryStrings.Wlan_Errors, w.RxErrors, w.TxErrors) : null,
            w.Up ? null : DiscoveryStrings.Panel_Down,
        };
        return string.Join(" · ", parts.Where(x => x != null));
    }
}
