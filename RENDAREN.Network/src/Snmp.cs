namespace RENDAREN.Network;

public sealed record SnmpStation(string Mac, int? SignalDbm, int? Snr, string Source)
{
  /// <summary>The typical noise floor of a wireless card. Used to estimate
  /// signal from Snr when no signal level is reported.</summary>
  public const int NoiseFloor = -95;

  public string? Ssid { get; init; }
  public string? Ip { get; init; }
  public string? Name { get; init; }
  public string? User { get; init; }
  /// <summary>The access point relaying an AP-side view. Absent for a station
  /// interrogated directly.</summary>
  public string? ApMac { get; init; }
  public string? ApIp { get; init; }
  public string? ApName { get; init; }
  public string? Interface { get; init; }
  public int? NoiseDbm { get; init; }
  public int? Channel { get; init; }
  public int? Ccq { get; init; }
  public int? DistanceM { get; init; }
  public long? TxMbps { get; init; }
  public long? RxMbps { get; init; }
  public TimeSpan? Connected { get; init; }

  /// <summary>Best available level: signal if reported, else estimated from
  /// Snr over the reported noise or, failing that, the noise floor.</summary>
  public int? Dbm => SignalDbm ?? (Snr is { } s ? (NoiseDbm ?? NoiseFloor) + s : null);

  public bool Estimated => SignalDbm is null && Snr is not null;

  public bool OnOtherAccessPoint => ApMac is not null || ApIp is not null || ApName is not null;

  public static int Quality(int dbm) => Math.Clamp(2 * (dbm + 100), 0, 100);
}

public sealed record SnmpWlan(string Ssid, string? Bssid, string Radio,
  int? Channel, int? TxPower, int? Stations, int? Ccq,
  long RxErrors, long TxErrors, long TxRetries, bool Up, int? Utilization);
