// Stand-in for Lextm.SharpSnmpLib.Messaging (not served by NuGet): SNMP v1/v2c/v3 messages over UDP,
// get, get-next walk, get-bulk walk and v3 engine discovery; only the members RENDAREN calls.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public enum WalkMode { Default, WithinSubtree }

public sealed class Pdu(SnmpType type, int requestId, int errorStatus, int errorIndex, IList<Variable> variables)
{
    public SnmpType TypeCode { get; } = type;
    public Integer32 RequestId { get; } = new(requestId);
    public Integer32 ErrorStatus { get; } = new(errorStatus);
    public Integer32 ErrorIndex { get; } = new(errorIndex);
    public IList<Variable> Variables { get; } = variables;

    internal byte[] ToBytes() => Ber.Sequence((byte)TypeCode,
        RequestId.ToBytes(), ErrorStatus.ToBytes(), ErrorIndex.ToBytes(),
        Ber.Sequence(0x30, [.. Variables.Select(v => Ber.Sequence(0x30, v.Id.ToBytes(), v.Data.ToBytes()))]));

    internal static Pdu Decode(byte tag, byte[] content)
    {
        var parts = Ber.Children(content);
        List<Variable> variables = [];
        foreach (var binding in Ber.Children(parts[3].Content))
        {
            var pair = Ber.Children(binding.Content);
            variables.Add(new Variable(ObjectIdentifier.Decode(pair[0].Content), Ber.Decode(pair[1].Tag, pair[1].Content)));
        }
        return new Pdu((SnmpType)tag, (int)Ber.Long(parts[0].Content), (int)Ber.Long(parts[1].Content), (int)Ber.Long(parts[2].Content), variables);
    }
}

public interface ISnmpMessage
{
    Pdu Pdu();
    Task<ISnmpMessage> GetResponseAsync(IPEndPoint receiver, CancellationToken token);
}

/// <summary>One SNMP message of any version; v3 carries the USM parameters learnt by discovery.</summary>
public class SnmpMessage : ISnmpMessage
{
    private readonly Pdu pdu;

    internal SnmpMessage(VersionCode version, int messageId, OctetString userOrCommunity, OctetString context, Pdu pdu,
        IPrivacyProvider? privacy, int maxSize, ReportMessage? report)
    {
        Version = version;
        MessageId = messageId;
        User = userOrCommunity;
        Context = context;
        this.pdu = pdu;
        Privacy = privacy;
        MaxSize = maxSize;
        Engine = report?.Engine ?? new EngineParameters([], 0, 0);
    }

    internal VersionCode Version { get; }
    internal int MessageId { get; }
    internal OctetString User { get; }
    internal OctetString Context { get; }
    internal IPrivacyProvider? Privacy { get; }
    internal int MaxSize { get; }
    internal EngineParameters Engine { get; }

    public Pdu Pdu() => pdu;

    public async Task<ISnmpMessage> GetResponseAsync(IPEndPoint receiver, CancellationToken token)
    {
        ISnmpMessage response = await Transport.ExchangeAsync(receiver, this, token);
        if (Version == VersionCode.V3 && response.Pdu().TypeCode == SnmpType.ReportPdu)
        {
            throw new InvalidOperationException("SNMPv3 report " + string.Join(", ", response.Pdu().Variables.Select(v => v.Id)));
        }
        return response;
    }

    internal byte[] ToBytes()
    {
        if (Version != VersionCode.V3)
        {
            return Ber.Sequence(0x30, Ber.Integer((int)Version), User.ToBytes(), pdu.ToBytes());
        }
        bool auth = Privacy is not null && User.GetRaw().Length > 0;
        bool priv = auth && Privacy is not DefaultPrivacyProvider;
        byte flags = (byte)(0x04 | (auth ? 1 : 0) | (priv ? 2 : 0));
        byte[] scoped = Ber.Sequence(0x30, new OctetString(Engine.Id).ToBytes(), Context.ToBytes(), pdu.ToBytes());
        byte[] salt = [];
        byte[] key = auth ? Privacy!.AuthenticationProvider.LocalKey(Engine.Id) : [];
        if (priv)
        {
            scoped = new OctetString(Privacy!.Encrypt(scoped, Engine, out salt)).ToBytes();
        }
        byte[] Build(byte[] authParameters) => Ber.Sequence(0x30,
            Ber.Integer(3),
            Ber.Sequence(0x30, Ber.Integer(MessageId), Ber.Integer(MaxSize), new OctetString([flags]).ToBytes(), Ber.Integer(3)),
            new OctetString(Ber.Sequence(0x30, new OctetString(Engine.Id).ToBytes(), Ber.Integer(Engine.Boots), Ber.Integer(Engine.Time),
                User.ToBytes(), new OctetString(authParameters).ToBytes(), new OctetString(salt).ToBytes())).ToBytes(),
            scoped);
        if (!auth) return Build([]);
        IAuthenticationProvider provider = Privacy!.AuthenticationProvider;
        return Build(provider.Sign(key, Build(new byte[provider.DigestLength])));
    }

    /// <summary>Decodes a reply; a v3 reply is decrypted with the keys of the request it answers.</summary>
    internal static ISnmpMessage Decode(byte[] data, SnmpMessage? request)
    {
        int position = 0;
        var parts = Ber.Children(Ber.Read(data, ref position).Content);
        VersionCode version = (VersionCode)Ber.Long(parts[0].Content);
        if (version != VersionCode.V3)
        {
            return new SnmpMessage(version, 0, new OctetString(parts[1].Content), OctetString.Empty, Messaging.Pdu.Decode(parts[2].Tag, parts[2].Content), null, 0, null);
        }
        var header = Ber.Children(parts[1].Content);
        int securityPosition = 0;
        var security = Ber.Children(Ber.Read(parts[2].Content, ref securityPosition).Content);
        EngineParameters engine = new(security[0].Content, (int)Ber.Long(security[1].Content), (int)Ber.Long(security[2].Content));
        byte[] scoped = parts[3].Content;
        if ((header[2].Content[0] & 0x02) != 0 && parts[3].Tag == (byte)SnmpType.OctetString)
        {
            IPrivacyProvider privacy = request?.Privacy ?? throw new InvalidOperationException("encrypted reply without keys");
            int at = 0;
            scoped = Ber.Read(privacy.Decrypt(scoped, engine, security[5].Content), ref at).Content;
        }
        var scopedParts = Ber.Children(scoped);
        Pdu pdu = Messaging.Pdu.Decode(scopedParts[2].Tag, scopedParts[2].Content);
        return pdu.TypeCode == SnmpType.ReportPdu
            ? new ReportMessage((int)Ber.Long(header[0].Content), pdu, engine)
            : new SnmpMessage(version, (int)Ber.Long(header[0].Content), new OctetString(security[3].Content), new OctetString(scopedParts[1].Content), pdu, null, 0, null);
    }
}

public sealed record EngineParameters(byte[] Id, int Boots, int Time);

public sealed class GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, OctetString contextName,
    IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
    : SnmpMessage(version, messageId, userName, contextName, new Pdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables), privacy, maxMessageSize, report as ReportMessage);

public sealed class ReportMessage : SnmpMessage
{
    internal ReportMessage(int messageId, Pdu pdu, EngineParameters engine)
        : base(VersionCode.V3, messageId, OctetString.Empty, OctetString.Empty, pdu, null, 0, null) => Engine = engine;

    internal new EngineParameters Engine { get; }
}

/// <summary>The v3 engine discovery: an unauthenticated, reportable request with no user.</summary>
public sealed class Discovery(SnmpType type)
{
    public async Task<ReportMessage> GetResponseAsync(IPEndPoint receiver, CancellationToken token)
    {
        SnmpMessage probe = new(VersionCode.V3, Messenger.NextMessageId, OctetString.Empty, OctetString.Empty,
            new Pdu(type, Messenger.NextRequestId, 0, 0, []), null, Messenger.MaxMessageSize, null);
        return await Transport.ExchangeAsync(receiver, probe, token) as ReportMessage
            ?? throw new InvalidOperationException("SNMPv3 discovery got no report");
    }
}

public static class Messenger
{
    private static int messageId = Environment.TickCount & 0xFFFF;
    private static int requestId = Environment.TickCount & 0xFFFFF;

    public static int NextMessageId => Interlocked.Increment(ref messageId) & 0x7FFFFFFF;
    public static int NextRequestId => Interlocked.Increment(ref requestId) & 0x7FFFFFFF;
    public static int MaxMessageSize => 0xFFE3;

    public static Discovery GetNextDiscovery(SnmpType type) => new(type);

    /// <summary>
    /// Unlike the library's GetAsync, which rejects VersionCode.V3 with NotSupportedException, this
    /// stub has no version check and builds a v3 message from the community with no privacy
    /// provider.
    /// </summary>
    public static async Task<IList<Variable>> GetAsync(VersionCode version, IPEndPoint endpoint, OctetString community,
        IList<Variable> variables, CancellationToken token)
    {
        Pdu pdu = await RequestAsync(version, endpoint, community, new Pdu(SnmpType.GetRequestPdu, NextRequestId, 0, 0, variables), token);
        // A nonzero error status throws InvalidOperationException here, where the library throws
        // its ErrorException.
        if (pdu.ErrorStatus.ToInt32() != 0)
        {
            throw new InvalidOperationException("SNMP error " + pdu.ErrorStatus + " at " + pdu.ErrorIndex);
        }
        return pdu.Variables;
    }

    /// <summary>Get-next walk; v1 ends at noSuchName, later versions at endOfMibView or the subtree's end.</summary>
    public static async Task<int> WalkAsync(VersionCode version, IPEndPoint endpoint, OctetString community,
        ObjectIdentifier table, IList<Variable> list, WalkMode mode, CancellationToken token)
    {
        ObjectIdentifier next = table;
        for (int count = 0; ; count++)
        {
            Pdu pdu = await RequestAsync(version, endpoint, community,
                new Pdu(SnmpType.GetNextRequestPdu, NextRequestId, 0, 0, [new Variable(next)]), token);
            if (pdu.ErrorStatus.ToInt32() != 0 || pdu.Variables.Count == 0 || !Take(pdu.Variables[0], table, mode, list)) return count;
            next = pdu.Variables[0].Id;
        }
    }

    public static async Task<int> BulkWalkAsync(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString context,
        ObjectIdentifier table, IList<Variable> list, int maxRepetitions, WalkMode mode, IPrivacyProvider? privacy,
        ISnmpMessage? report, CancellationToken token)
    {
        ObjectIdentifier next = table;
        int count = 0;
        while (true)
        {
            Pdu request = new(SnmpType.GetBulkRequestPdu, NextRequestId, 0, maxRepetitions, [new Variable(next)]);
            SnmpMessage message = new(version, NextMessageId, community, context, request, privacy, MaxMessageSize, report as ReportMessage);
            Pdu pdu = (await message.GetResponseAsync(endpoint, token)).Pdu();
            if (pdu.ErrorStatus.ToInt32() != 0 || pdu.Variables.Count == 0) return count;
            foreach (Variable variable in pdu.Variables)
            {
                if (!Take(variable, table, mode, list)) return count;
                count++;
                next = variable.Id;
            }
        }
    }

    private static bool Take(Variable variable, ObjectIdentifier table, WalkMode mode, IList<Variable> list)
    {
        if (variable.Data is EndOfMibView or NoSuchObject or NoSuchInstance) return false;
        if (mode == WalkMode.WithinSubtree && !variable.Id.IsWithin(table)) return false;
        list.Add(variable);
        return true;
    }

    private static async Task<Pdu> RequestAsync(VersionCode version, IPEndPoint endpoint, OctetString community, Pdu pdu, CancellationToken token) =>
        (await Transport.ExchangeAsync(endpoint, new SnmpMessage(version, 0, community, OctetString.Empty, pdu, null, MaxMessageSize, null), token)).Pdu();
}

internal static class Transport
{
    /// <summary>Sends the request and waits for the reply with the same request id (v3: message id).</summary>
    public static async Task<ISnmpMessage> ExchangeAsync(IPEndPoint endpoint, SnmpMessage request, CancellationToken token)
    {
        using UdpClient udp = new(endpoint.AddressFamily);
        using CancellationTokenRegistration registration = token.Register(udp.Dispose);
        byte[] data = request.ToBytes();
        try
        {
            await udp.SendAsync(data, data.Length, endpoint);
            while (true)
            {
                UdpReceiveResult received = await udp.ReceiveAsync();
                ISnmpMessage reply;
                try
                {
                    reply = SnmpMessage.Decode(received.Buffer, request);
                }
                catch (Exception failure) when (failure is FormatException or IndexOutOfRangeException or ArgumentException)
                {
                    continue;
                }
                bool match = request.Version == VersionCode.V3
                    ? ((SnmpMessage)reply).MessageId == request.MessageId
                    : reply.Pdu().RequestId.ToInt32() == request.Pdu().RequestId.ToInt32();
                if (match) return reply;
            }
        }
        catch (Exception failure) when (token.IsCancellationRequested && failure is ObjectDisposedException or SocketException)
        {
            throw new OperationCanceledException(token);
        }
    }
}
