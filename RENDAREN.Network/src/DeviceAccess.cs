/*
 * Picks the reader that matches the access kind and runs it inside an AccessSession, which is
 * disposed on every path. Success and expected failures both come back as an AccessResult carrying
 * the session's steps and certificate. An unlisted kind throws before any reading starts.
 */
namespace RENDAREN.Network.Services;

/// <summary>Reads a router or controller with the reader of its kind; SNMP kinds are crawled by SnmpInventory instead.</summary>
public static class DeviceAccess
{
    public static async Task<AccessResult> ReadAsync(NetworkAccess access, AccessContext context, CancellationToken token)
    {
        using var session = new AccessSession(access, context);
        Func<AccessSession, CancellationToken, Task<IReadOnlyList<DiscoveredDevice>>> read = access.Kind switch
        {
            AccessKind.FritzBox => FritzBoxAccess.ReadAsync,
            AccessKind.UniFi => UniFiAccess.ReadAsync,
            AccessKind.Omada => OmadaAccess.ReadAsync,
            AccessKind.MikroTik => MikroTikAccess.ReadAsync,
            AccessKind.OpnSense => OpnSenseAccess.ReadAsync,
            AccessKind.FortiGate => FortiGateAccess.ReadAsync,
            _ => throw new ArgumentOutOfRangeException(nameof(access)),
        };
        try
        {
            var devices = await read(session, token);
            return new AccessResult(access.Id, access.Kind, access.ToString(), true, "", devices, session.Steps, session.Certificate);
        }
        catch (Exception ex) when (ex is AccessException or HttpRequestException or System.Net.Sockets.SocketException or IOException
                                   || (ex is OperationCanceledException && !token.IsCancellationRequested))
        {
            // A changed certificate outranks every other cause, then the access error's own
            // message, then timeout, then unreachable.
            var error = session.CertificateChanged ? DiscoveryStrings.Access_CertificateChanged
                : ex is AccessException ? ex.Message
                : ex is OperationCanceledException ? DiscoveryStrings.Access_Timeout
                : DiscoveryStrings.Access_Unreachable;
            return new AccessResult(access.Id, access.Kind, access.ToString(), false, error, [], session.Steps, session.Certificate);
        }
    }
}
