/*
 * Issues SNMP GET requests and subtree walks through SharpSnmpLib for one fixed credential set,
 * converting each returned variable into an SnmpValue. Every operation runs under a linked
 * cancellation source that expires after the timeout: two seconds unless given, and ten times that
 * for walks. Each library task is also wrapped with WaitAsync on that token, so the await ends at
 * expiry. For v3, a discovery exchange in V3Async runs first and builds the privacy provider from
 * the credentials, while v1 and v2c send the community string. Convert drops error markers, so
 * results can hold fewer entries than were requested.
 */
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

using SnmpV3 = Lextm.SharpSnmpLib.Messaging.ISnmpMessage;
using SNet = System.Net;

namespace RENDAREN.Network;

/// <summary>SharpSnmpLib adapter for SNMP v1, v2c and v3.</summary>
public sealed class SharpSnmpClient(SnmpCredentials credentials, TimeSpan? timeout = null, int port = 161) : ISnmpClient
{
    private readonly SnmpCredentials _credentials = credentials;
    private readonly int _port = port;
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromSeconds(2);

    /// <summary>
    /// This cap is applied after the walk completes, so it limits the entries returned rather than
    /// those received.
    /// </summary>
    public const int WalkLimit = 20000;

    public async Task<IReadOnlyList<SnmpValue>> GetAsync(
        SNet.IPAddress device, IReadOnlyList<string> oids, CancellationToken token)
    {
        using var deadline = Deadline(token);
        SNet.IPEndPoint endpoint = new(device, _port);
        List<Variable> variables = [.. oids.Select(o => new Variable(new ObjectIdentifier(o)))];
        IList<Variable> result;
        if (_credentials.Version != SnmpVersion.V3)
        {
            // Any version other than V1 and V3 is sent as v2c.
            result = await Messenger.GetAsync(
                _credentials.Version == SnmpVersion.V1 ? VersionCode.V1 : VersionCode.V2,
                endpoint, new OctetString(_credentials.Community),
                variables, deadline.Token).WaitAsync(deadline.Token);
        }
        else
        {
            (IPrivacyProvider privacy, SnmpV3 report) = await V3Async(endpoint, SnmpType.GetRequestPdu, deadline.Token);
            // The user name goes in as the security name with an empty context name, and the
            // discovery report is passed along with the message.
            SnmpV3 request = new GetRequestMessage(
                VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                new OctetString(_credentials.User ?? ""), OctetString.Empty,
                variables, privacy, Messenger.MaxMessageSize, report);
            SnmpV3 response = await request.GetResponseAsync(endpoint, deadline.Token).WaitAsync(deadline.Token);
            // A non-zero error status is raised as an exception rather than returned as empty
            // values.
            if (response.Pdu().ErrorStatus.ToInt32() != 0)
            {
                throw new InvalidOperationException("SNMP error " + response.Pdu().ErrorStatus);
            }
            result = response.Pdu().Variables;
        }
        // Variables that Convert maps to null are dropped here.
        return [.. result.Select(Convert).OfType<SnmpValue>()];
    }

    public async Task<IReadOnlyList<SnmpValue>> WalkAsync(SNet.IPAddress device, string table, CancellationToken token)
    {
        using CancellationTokenSource deadline = Deadline(token, factor: 10);
        SNet.IPEndPoint endpoint = new(device, _port);
        List<Variable> list = [];
        // v1 has no GetBulk, so it walks with Messenger.WalkAsync. v2c and v3 use a bulk walk that
        // asks for 25 repetitions per request.
        if (_credentials.Version == SnmpVersion.V1)
        {
            await Messenger.WalkAsync(VersionCode.V1, endpoint, new OctetString(_credentials.Community), new ObjectIdentifier(table), list, WalkMode.WithinSubtree, deadline.Token).WaitAsync(deadline.Token);
            return [.. list.Take(WalkLimit).Select(Convert).OfType<SnmpValue>()];
        }
        IPrivacyProvider? privacy = null;
        SnmpV3? report = null;
        if (_credentials.Version == SnmpVersion.V3)
        {
            (privacy, report) = await V3Async(endpoint, SnmpType.GetBulkRequestPdu, deadline.Token);
        }
        await Messenger.BulkWalkAsync(
            _credentials.Version == SnmpVersion.V3 ? VersionCode.V3 : VersionCode.V2,
            endpoint, new OctetString(_credentials.Version == SnmpVersion.V3 ? _credentials.User ?? "" : _credentials.Community),
            OctetString.Empty, new ObjectIdentifier(table), list, 25, WalkMode.WithinSubtree, privacy, report, deadline.Token)
            .WaitAsync(deadline.Token);
        return [.. list.Take(WalkLimit).Select(Convert).OfType<SnmpValue>()];
    }

    /// <summary>Caller waits bound by a linked token, so deadline expiry takes effect immediately.</summary>
    private CancellationTokenSource Deadline(CancellationToken token, int factor = 1)
    {
        CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(token);
        // With the two-second default and a factor of 10, a walk is cancelled after 20 seconds.
        // The caller owns the returned source and disposes it.
        source.CancelAfter(TimeSpan.FromTicks(_timeout.Ticks * factor));
        return source;
    }

    private async Task<(IPrivacyProvider privacy, SnmpV3 report)> V3Async(
         SNet.IPEndPoint endpoint, SnmpType type, CancellationToken token)
    {
        // The discovery request is typed to match the PDU that follows it, either a GET or a
        // GetBulk.
        ReportMessage report = await Messenger.GetNextDiscovery(type).GetResponseAsync(endpoint, token).WaitAsync(token);
        // Any Auth value other than Sha256 yields SHA-1, and a missing password becomes an empty
        // string.
        IAuthenticationProvider auth = _credentials.Auth == SnmpAuth.Sha256
            ? new SHA256AuthenticationProvider(new OctetString(_credentials.AuthPassword ?? ""))
            : (IAuthenticationProvider)new SHA1AuthenticationProvider(new OctetString(_credentials.AuthPassword ?? ""));
        OctetString privacyPassword = new(_credentials.PrivacyPassword ?? "");
        // The discard arm covers the Aes128 default and maps it to AES.
        IPrivacyProvider privacy = _credentials.Privacy switch
        {
            SnmpPrivacy.Aes256 => new AES256PrivacyProvider(privacyPassword, auth),
            SnmpPrivacy.Des => new DESPrivacyProvider(privacyPassword, auth),
            SnmpPrivacy.None => new DefaultPrivacyProvider(auth),
            _ => new AESPrivacyProvider(privacyPassword, auth),
        };
        return (privacy, report);
    }

    private static SnmpValue? Convert(Variable variable)
    {
        string oid = variable.Id.ToString();
        switch (variable.Data)
        {
            // These markers carry no value, so they yield null and are filtered out by the callers
            // in this class.
            case NoSuchObject or NoSuchInstance or EndOfMibView or Lextm.SharpSnmpLib.Null:
                return null;
            case OctetString octets:
                // Octet strings keep their raw bytes alongside the text, so binary content stays
                // available.
                return new SnmpValue(oid, octets.ToString(), null, octets.GetRaw());
            case Integer32 integer:
                return new SnmpValue(oid, integer.ToString(), integer.ToInt32());
            case Gauge32 gauge:
                return new SnmpValue(oid, gauge.ToString(), gauge.ToUInt32());
            case Counter32 counter:
                return new SnmpValue(oid, counter.ToString(), counter.ToUInt32());
            case Counter64 counter64:
                // Counter64 values are clamped to fit Number: 18446744073709551615 becomes
                // 9223372036854775807. The 32-bit unsigned types fit a long unchanged.
                return new SnmpValue(oid, counter64.ToString(), (long)Math.Min(counter64.ToUInt64(), long.MaxValue));
            case TimeTicks ticks:
                return new SnmpValue(oid, ticks.ToString(), ticks.ToUInt32());
            case IP ip:
                return new SnmpValue(oid, ip.ToString(), null, ip.GetRaw());
            default:
                // Other types keep only their text, with no Number or Raw.
                return new SnmpValue(oid, variable.Data.ToString()!);
        }
    }
}
