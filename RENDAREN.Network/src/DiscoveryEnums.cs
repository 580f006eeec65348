/*
 * Defines categories shared across discovery: neighbor protocols, capabilities, neighbor states,
 * signal bands, SNMP settings, source progress and topology kinds and levels.
 */
namespace RENDAREN.Network;

/// <summary>
/// Bits combine: a bridge that also routes is 4 | 16 = 20; None (0) has no bit.
/// </summary>
[Flags]
public enum LinkCapabilities
{
    None = 0,
    Other = 1,
    Repeater = 2,
    Bridge = 4,
    WlanAccessPoint = 8,
    Router = 16,
    Telephone = 32,
    DocsisCable = 64,
    Station = 128,
}

public enum LinkProtocol { Lldp, Cdp, Fdp, Edp, Sonmp }

public enum NeighborState { Unreachable, Incomplete, Probe, Delay, Stale, Reachable, Permanent, Connected, Unknown, Failed }

public enum SignalBand { Good, Fair, Weak, Unknown }

public enum SnmpAuth { Sha1, Sha256 }

public enum SnmpPrivacy { None, Aes128, Aes256, Des }

/// <summary>
/// V2c comes first, so an unset value defaults to V2c.
/// </summary>
public enum SnmpVersion { V2c, V3, V1 }

public enum SourceState { Waiting, Running, Done, Skipped, Failed, Success }

public enum TopologyKind
{
    Internet,
    Gateway,
    Switch,
    AccessPoint,
    Phone,
    Computer,
    Device,
    Segment,
    Printer,
    Camera,
    Storage,
    Mobile,
    IoT,
    VirtualMachine,
    Ups,
    Pdu,
    Unknown,
    Root,
}

public enum TopologyLevel { Normal, Notice, Problem }
