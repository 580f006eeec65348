using System.Collections.Concurrent;
using System.Net.Sockets;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace RENDAREN.Network;

/// <summary>
/// What one device reported over SNMP: its identity, its ports, its LLDP
/// neighbours, its forwarding and ARP tables, and any wireless clients and
/// networks it carries.
/// </summary>
public sealed record SnmpDevice(
   string Address,
   string? Name,
   string? Description,
   string? ObjectId,
   string? Location,
   string? ChassisId,
   IReadOnlyList<SnmpInterface> Interfaces,
   IReadOnlyList<SnmpLldpNeighbor> Neighbors,
   IReadOnlyList<SnmpFdbEntry> Fdb,
   IReadOnlyList<SnmpArpEntry> Arp,
   string? Error = null,
   IReadOnlyList<string>? Log = null,
   IReadOnlyList<SnmpStation>? Stations = null,
   IReadOnlyList<SnmpWlan>? Wlans = null,
   string? RequestedChassisId = null,
   string? Model = null,
   string? Serial = null,
   bool? Forwarding = null,
   string? Ups = null)
{
   public IReadOnlyList<SnmpStation> WifiClients => Stations ?? [];
   public IReadOnlyList<SnmpWlan> WifiNetworks => Wlans ?? [];

   public IReadOnlyList<string> Steps => Log ?? [];
   public bool Answered => Error is null;
   public string DisplayName => Name is { Length: > 0 } n ? n : Address;

   /// <summary>Every MAC that belongs TO this device - its chassis address
   /// and each port's.</summary>
   public IEnumerable<string> OwnMacs => Interfaces.Select(i => i.Mac).OfType<string>()
       .Append(ChassisId ?? "")
       .Where(m => m.Length == 17);

   public static SnmpDevice Failed(string address, string error) =>
       new(address, null, null, null, null, null, Array.Empty<SnmpInterface>(),
           Array.Empty<SnmpLldpNeighbor>(), Array.Empty<SnmpFdbEntry>(),
           Array.Empty<SnmpArpEntry>(), Error: error);
}

public sealed record SnmpProgress(int Answered, int Probed);
