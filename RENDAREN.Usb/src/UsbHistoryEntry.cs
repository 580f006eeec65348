using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace RENDAREN.Usb;

/// <summary>A device Windows remembers having seen connected: its identity, where it was plugged in and when it
/// arrived and left.</summary>
public sealed partial record UsbHistoryEntry()
{
  public string   InstanceId     { get; init; } = "";
  public string   Name           { get; init; } = "";
  /// <summary>The `Description` property.</summary>
  public string?  Description    { get; init; }
  public string?  DeviceClass    { get; init; }
  public string?  Manufacturer   { get; init; }
  public DateTime? FirstInstalled { get; init; }
  public DateTime? LastArrival   { get; init; }
  public DateTime? LastRemoval   { get; init; }
  public string? LocationPath    { get; init; }

  /// <summary>The port this device was connected to, matched from its LocationPath by <see cref="Map"/>.  Null when
  /// no tree node matches.</summary>
  [JsonIgnore]  public UsbNode?    Port        { get; set; }

  /// <summary>The Vendor ID from the InstanceID's `VID_xxxx`.  Null when the InstanceID carries none.</summary>
  [JsonIgnore]  public ushort?     VendorId    => Ids()?.VendorId;
  /// <summary>The Product ID from the InstanceID's `PID_xxxx`.  Null when the InstanceID carries none.</summary>
  [JsonIgnore]  public ushort?     ProductId   => Ids()?.ProductId;

  /// <summary>Everything after the second backslash: the part that's unique among devices with equal VID:PID.
  /// Null when Windows synthesised it (`7&abc123`) because the device reported none.</summary>
  [JsonIgnore]  public string?     SerialNumber =>
    InstanceId.Split('\\') is [_, _, var serial] && !serial.Contains('&') ? serial : null;

  /// <summary>Name when the device has one of its own, otherwise the database name its IDs resolve to,
  /// otherwise the raw Name.</summary>
  [JsonIgnore]  public string?     DisplayName =>
    (Name == Description || Name == InstanceId)
      && VendorId is { } vid && ProductId is { } pid && UsbIds.DeviceName(vid, pid) is { } named ? named : Name;

  [JsonIgnore]  public DateTime?   LastSeen     => LastRemoval ?? LastArrival ?? FirstInstalled;

  private (ushort VendorId, ushort ProductId)? Ids() =>
    IdPattern().Match(InstanceId) is { Success: true } m
      ? (Convert.ToUInt16(m.Groups[1].Value, 16), Convert.ToUInt16(m.Groups[2].Value, 16))
      : null;

  [System.Text.RegularExpressions.GeneratedRegex("VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
  private static partial System.Text.RegularExpressions.Regex IdPattern();

  /// <summary>Fill in <see cref="Port"/> on every history row: its LocationPath, split at the last `#USB(`, names a
  /// parent node and a port number, and the row is matched to that parent's child with the number.  Rows without a
  /// LocationPath or without a matching node stay unmatched.</summary>
  public static void Map(IReadOnlyList<UsbNode> controllers, IReadOnlyList<UsbHistoryEntry> history)
  {
    var nodes = controllers.SelectMany(c => c.DescendantsAndSelf()).ToList();
    foreach (var n in nodes) n.PreviousDevices.Clear();
    var byParentPort = nodes
      .Where(n => n.Kind is UsbNodeKind.PhysicalPort or UsbNodeKind.Hub or UsbNodeKind.RootHub)
      .Where(n => n.LocationPath != null)
      .GroupBy(n => n.LocationPath!, System.StringComparer.OrdinalIgnoreCase)
      .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.OrdinalIgnoreCase);
    foreach (var e in history)
    {
      e.Port = null;
      if (e.LocationPath is not { } lp) continue;
      var hash = lp.LastIndexOf("#USB(", System.StringComparison.OrdinalIgnoreCase);
      if (hash < 0 || !int.TryParse(lp[(hash + 5)..].TrimEnd(')'), out var port)) continue;
      if (!byParentPort.TryGetValue(lp[..hash], out var parent)) continue;
      if (parent.Children.FirstOrDefault(p => p.Port == port) is not { } slot) continue;
      e.Port = slot;
      slot.PreviousDevices.Add(e);
    }
  }
}
