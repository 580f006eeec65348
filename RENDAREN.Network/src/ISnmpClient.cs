using System.Net;

namespace RENDAREN.Network;

/// <summary>A single typed SNMP variable — no SharpSnmpLib type crosses this boundary.</summary>
public sealed record SnmpValue(string Oid, string Text, long? Number = null, byte[]? Raw = null);

/// <summary>SNMP read access over UDP. SharpSnmpLib stays behind this boundary.</summary>
public interface ISnmpClient
{
    Task<IReadOnlyList<SnmpValue>> GetAsync(IPAddress device, IReadOnlyList<string> oids, CancellationToken token);

    /// <summary>Subtree walk; the count is capped so a noisy device cannot flood the UI.</summary>
    Task<IReadOnlyList<SnmpValue>> WalkAsync(IPAddress device, string table, CancellationToken token);
}
