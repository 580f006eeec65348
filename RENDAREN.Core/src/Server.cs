/*
 * Exchanges request and response messages with a local service over a named pipe, framing each
 * message as a four-byte little-endian length followed by Web-style JSON. AskAsync connects, on
 * Windows checks who owns the pipe, then sends one request and reads one reply. SendAsync and
 * ReceiveAsync work over any stream and share the MaxBytes cap.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;

namespace RENDAREN.Core;

public sealed record ServerConnectionStatus(string? Server = null, string? AgentId = null, DateTimeOffset? LastSent = null, int Queued = 0, string? Error = null, bool Pending = false, ServerTransferState? Transfer = null, bool SoftwareAllowed = false);
public sealed record ServerConnectionResponse(ServerConnectionStatus Status, string? Error = null);

public static class ServerConnection
{
    public const string PipeName = "RENDAREN.ServerConnection";
    public const int Version = 1;
    public const int MaxBytes = 32 * 1024;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [SupportedOSPlatform("windows")]
    public static async Task<ServerConnectionResponse> AskAsync(string operation, string? code, CancellationToken stop)
    {
        // Identification level lets the server learn the client's identity but not act as it.
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);

        using var connect = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // This three-second limit covers only connecting, because sending and receiving below use
        // the caller's token alone.
        connect.CancelAfter(TimeSpan.FromSeconds(3));
        await pipe.ConnectAsync(connect.Token);

        // Off Windows a pipe has no owner or access list to check.
        if (OperatingSystem.IsWindows())
        {
            var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            // A pipe with no readable owner is refused as well as one owned by anyone but
            // LocalSystem or Administrators.
            if (owner is null || (!owner.IsWellKnown(WellKnownSidType.LocalSystemSid) && !owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
                throw new UnauthorizedAccessException("The pipe does not belong to RENDAREN.Service.");
        }

        await SendAsync(pipe, new ServerConnectionRequest(Version, operation, code), stop);
        return await ReceiveAsync<ServerConnectionResponse>(pipe, stop);
    }

    public static async Task SendAsync<T>(Stream stream, T message, CancellationToken stop)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // The check happens before anything is written, so an oversized message leaves the stream
        // untouched.
        if (bytes.Length > MaxBytes) throw new InvalidDataException("Message too large.");
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        await stream.WriteAsync(length, stop);
        await stream.WriteAsync(bytes, stop);
        await stream.FlushAsync(stop);
    }

    public static async Task<T> ReceiveAsync<T>(Stream stream, CancellationToken stop)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, stop);
        var n = BinaryPrimitives.ReadInt32LittleEndian(length);
        // The prefix is checked before allocating, so a value such as 40000, which exceeds 32768,
        // or zero is refused without reading on.
        if (n is <= 0 or > MaxBytes) throw new InvalidDataException("Invalid message size.");
        var bytes = new byte[n];
        await stream.ReadExactlyAsync(bytes, stop);
        // A JSON body of null deserializes to null and is reported as empty.
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Empty message.");
    }
}
