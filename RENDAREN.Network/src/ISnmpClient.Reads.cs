/*
 * Declares SNMP reads: GetAsync fetches values for listed OIDs from one device, and WalkAsync
 * reads the values under a table OID.
 */
using System.Net;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace RENDAREN.Network;

public interface ISnmpClient
{
    Task<IReadOnlyList<SnmpValue>> GetAsync(IPAddress device, IReadOnlyList<string> oids, CancellationToken token);
    Task<IReadOnlyList<SnmpValue>> WalkAsync(IPAddress device, string table, CancellationToken token);
}
