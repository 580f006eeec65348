using System.Text.Json.Serialization;
using Windows.Devices.Enumeration;

namespace RENDAREN.Bluetooth;

/// <summary>One advertisement, as received.</summary>
public sealed record BleSample(DateTime Time, short Rssi);

/// <summary>Our own estimate of how far away a device is.</summary>
/// <remarks>
/// Log-distance path loss:
///
///   d = 10 ^ ((TxPower - RSSI) / (10 * n))
///
/// TxPower is the received power expected at 1 m, and n is <see cref="PathLossExponent"/>.
/// </remarks>
public sealed record BleDistance(double Meters, BleRange Range, int ReferenceAt1m, BleReferenceSource Source)
{
    public const double PathLossExponent = 2.5;

    public const double NearLimit = 1.5;

    public const double MediumLimit = 5;

    /// <summary>RSSI a transmitter promises at 1 m when nothing tells us better.</summary>
    public const int AssumedAt1m = -59;

    public static BleDistance Estimate(double rssi, BleAdvertisement data)
    {
        var (reference, source) = data switch
        {
            { MeasuredPowerAt1m: sbyte mp and < 0 } => ((int)mp, BleReferenceSource.IBeacon),
            { TxPowerAt0m: sbyte tx0 } => (tx0 - 41, BleReferenceSource.Eddystone),
            { TxPower: sbyte tx } => (tx - 59, BleReferenceSource.TxPower),
            _ => (AssumedAt1m, BleReferenceSource.Assumed)
        };
        return Estimate(rssi, reference, source);
    }

    public static BleDistance Estimate(double rssi) => Estimate(rssi, AssumedAt1m, BleReferenceSource.Assumed);

    public static BleDistance Estimate(double rssi, int referenceAt1m, BleReferenceSource source)
    {
        var meters = Math.Pow(10, (referenceAt1m - rssi) / (10 * PathLossExponent));
        var range = meters <= NearLimit ? BleRange.Near : meters <= MediumLimit ? BleRange.Medium : BleRange.Far;
        return new BleDistance(meters, range, referenceAt1m, source);
    }
}

/// <summary>
/// What a device was last seen like.
/// </summary>
public sealed class BleObservation
{
    /// <summary>How many samples we keep per device.</summary>
    private const int MaxSamples = 600;

    /// <summary>How far back the RSSI figure looks.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(8);

    /// <summary>After this long without a packet, the device counts as gone.</summary>
    public static readonly TimeSpan Lost = TimeSpan.FromSeconds(30);

    public ulong Address { get; init; }

    public BleAddressType AddressType { get; set; }

    public DateTime FirstSeen { get; set; }

    public DateTime LastSeen { get; set; }

    public long Packets { get; set; }

    public bool Connectable { get; set; }

    public bool Scannable { get; set; }

    public bool Directed { get; set; }

    public bool ExtendedAdvertising { get; set; }

    public short? HeaderTxPower { get; set; }

    public List<BleSection> Advertisement { get; set; } = [];

    public List<BleSection> ScanResponse { get; set; } = [];

    [JsonIgnore]
    public string? PairedName { get; set; }

    /// <summary>Battery percentage and its source, when known from outside the advertisement.</summary>
    [JsonIgnore]
    public (int Percent, string Source)? KnownBattery { get; set; }

    [JsonIgnore]
    public int? Battery => Data.Battery ?? (KnownBattery is { } known ? known.Percent : null);

    /// <summary>Where the battery figure came from, when there is one.</summary>
    [JsonIgnore]
    public string? BatterySource => Data.Battery is not null ? Data.BatterySource : KnownBattery?.Source;

    public List<BleSample> Samples { get; set; } = [];

    private BleAdvertisement? data;

    [JsonIgnore]
    public BleAdvertisement Data => data ??= BleAdvertisement.Parse(Advertisement.Concat(ScanResponse));

    public void Add(DateTime time, short rssi, IReadOnlyList<BleSection> sections, bool scanResponse)
    {
        if (Packets++ == 0)
        {
            FirstSeen = time;
        }
        LastSeen = time;
        if (rssi is > -127 and < 20)
        {
            Samples.Add(new BleSample(time, rssi));
        }
        if (Samples.Count > MaxSamples)
        {
            Samples.RemoveRange(0, Samples.Count - MaxSamples);
        }
        if (sections.Count > 0 || !scanResponse)
        {
            if (scanResponse)
            {
                ScanResponse = [.. sections];
            }
            else
            {
                Advertisement = [.. sections];
            }
            data = null;
        }
    }

    public string DisplayName => Data.Name ?? PairedName;

    /// <summary>Median over the window rather than the latest sample, so the reading doesn't jump around.</summary>
    public double? Rssi(DateTime now) => Median(Recent(now, 0).Select(s => (double)s.Rssi));

    /// <summary>Samples from <paramref name="windows"/> * <see cref="Window"/> before the latest one.</summary>
    /// <remarks>Anchored on the latest sample at or before <paramref name="now"/> rather than on <paramref name="now"/> itself.</remarks>
    private IEnumerable<BleSample> Recent(DateTime now, int windows)
    {
        if (Samples.LastOrDefault(s => s.Time <= now) is not { } latest)
        {
            return [];
        }
        var end = latest.Time - TimeSpan.FromTicks(windows * Window.Ticks); // net48 has no int * TimeSpan
        return Samples.Where(s => s.Time > end - Window && s.Time <= end);
    }

    /// <summary>Last raw sample, before smoothing.</summary>
    public short? LastRssi => Samples.Count > 0 ? Samples[^1].Rssi : null;

    public bool IsLost(DateTime now) => now - LastSeen > Lost;

    public BleDistance? Distance(DateTime now)
    {
        var data = Data;
        if (Rssi(now) is not { } rssi)
        {
            return null;
        }
        // Fall back on the TX power from the packet header when the payload carries no reference level.
        if (data.TxPower is null && HeaderTxPower is { } tx and > -127 and < 21 && data is { MeasuredPowerAt1m: null, TxPowerAt0m: null })
        {
            return BleDistance.Estimate(rssi, tx - 59, BleReferenceSource.TxPower);
        }
        return BleDistance.Estimate(rssi, data);
    }

    /// <summary>Where this device seems to be heading.</summary>
    /// <remarks>Compares the latest <see cref="Window"/> against the one before it, with a 4 dB margin.</remarks>
    public BleTrend Trend(DateTime now)
    {
        var newer = Recent(now, 0).Select(s => (double)s.Rssi).ToList();
        var older = Recent(now, 1).Select(s => (double)s.Rssi).ToList();
        if (newer.Count < 3 || older.Count < 3)
        {
            return BleTrend.Steady;
        }
        var change = Median(newer)!.Value - Median(older)!.Value;
        return change >= 4 ? BleTrend.Approaching : change <= -4 ? BleTrend.Receding : BleTrend.Steady;
    }

    public IEnumerable<BleSample> SignalWindow(DateTime now) => Recent(now, 0);

    /// <summary>Packets per second over <see cref="Window"/>.</summary>
    public double Rate(DateTime now) => Samples.Count(s => s.Time > now - Window && s.Time <= now) / Window.TotalSeconds;

    public static double? Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        return sorted.Count == 0 ? null : sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
    }

    public static string FormatAddress(ulong address) => string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (8 * (5 - i))) & 0xFF).ToString("X2")));

    /// <summary>What a private address is, by the two upper bits the standard defines.</summary>
    public static string? RandomKind(ulong address) => (address >> 46) switch
    {
        0b00 => Strings.Address_RandomNonResolvable,
        0b01 => Strings.Address_RandomResolvable,
        0b11 => Strings.Address_RandomStatic,
        _ => null
    };

    /// <summary>What kind of device this is: from its appearance, its category hint, or the services it advertises.</summary>
    public BluetoothCategory Category => Data.Appearance is { } appearance && BluetoothClass.Category(appearance) is var category and not BluetoothCategory.Unknown ? category : Data.CategoryHint ?? (Data.ServiceUuids.Contains("1812") ? BluetoothCategory.Input : Data.ServiceUuids.Contains("180D") ? BluetoothCategory.Health : BluetoothCategory.Unknown);
}
