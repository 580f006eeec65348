/*
 * Frames each message on the pipe as a four-byte little-endian length followed by that many bytes
 * of UTF-8 JSON. SendAsync serializes, checks the size cap, then writes the prefix and the body
 * and flushes. ReceiveAsync reads exactly four bytes, validates the length against the same cap
 * and reads exactly that body. Both ends must share the Json options and the cap, or names, enums
 * or sizes will not match.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace RENDAREN.Management;

/// <summary>
/// Wire protocol between the GUI and the privileged service over a named pipe.
/// Length-prefixed JSON.
/// </summary>
public static class ManagementProtocol
{
    public const string PipeName = "RENDAREN.Management";
    public const int Version = 1;
    public const int StateSchema = 1;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; enums travel as their
    /// names, and null properties are left out, so unset optional fields are absent from the wire.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // A status blob is far below this; the cap only bounds an attacker's claim.
    private const int MaxMessageBytes = 256 * 1024;

    public static async Task SendAsync<T>(Stream stream, T message, CancellationToken stop)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (body.Length > MaxMessageBytes)
        {
            throw new InvalidDataException("Message too large.");
        }

        // The prefix is the body length only; for example, a 300-byte body gets the prefix bytes
        // 2C 01 00 00.
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, body.Length);
        await stream.WriteAsync(prefix, stop);
        await stream.WriteAsync(body, stop);
        await stream.FlushAsync(stop);
    }

    public static async Task<T> ReceiveAsync<T>(Stream stream, CancellationToken stop)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, stop);
        var size = BinaryPrimitives.ReadInt32LittleEndian(length);
        // Zero and negative values, including any prefix with its top bit set, are rejected before
        // the buffer is allocated.
        if (size <= 0 || size > MaxMessageBytes)
        {
            throw new InvalidDataException("Invalid message length.");
        }

        var body = new byte[size];
        await stream.ReadExactlyAsync(body, stop);
        // A body that is the JSON literal null deserializes to null and is refused here.
        return JsonSerializer.Deserialize<T>(body, Json)
               ?? throw new InvalidDataException("Empty message.");
    }
}
