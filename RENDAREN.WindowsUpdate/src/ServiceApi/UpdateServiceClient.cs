using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace RENDAREN.WindowsUpdate.ServiceApi;

/// <summary>A planned install kept by RENDAREN.WindowsUpdate.Service.</summary>
public sealed record UpdateServiceJob(Guid Id, DateTimeOffset DueUtc, UpdateSelection[] Updates, string State, string? Message,
    DateTimeOffset CreatedUtc, DateTimeOffset? CompletedUtc, int UpdateCount);

/// <summary>One request on the service pipe: "list", "schedule" (DueUtc, Updates) or "cancel" (Id).</summary>
public sealed record UpdateServiceRequest(string Operation, DateTimeOffset? DueUtc = null, UpdateSelection[]? Updates = null, Guid? Id = null);

public sealed record UpdateServiceResponse(UpdateServiceJob[]? Jobs = null, string? Error = null);

/// <summary>The service pipe: each message is a 4-byte length and UTF-8 JSON.</summary>
public static class UpdateServiceProtocol
{
    public const string PipeName = "RENDAREN.WindowsUpdate.Service";
    const int MaxBytes = 1024 * 1024;
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task SendAsync<T>(Stream stream, T message, CancellationToken stop)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        await stream.WriteAsync(length, 0, 4, stop);
        await stream.WriteAsync(bytes, 0, bytes.Length, stop);
        await stream.FlushAsync(stop);
    }

    public static async Task<T> ReceiveAsync<T>(Stream stream, CancellationToken stop)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, stop);
        var n = BinaryPrimitives.ReadInt32LittleEndian(length);
        if (n is <= 0 or > MaxBytes) throw new InvalidDataException("Invalid message size.");
        var bytes = new byte[n];
        await stream.ReadExactlyAsync(bytes, stop);
        return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Empty message.");
    }
}

/// <summary>Lists, plans and cancels installs through the service pipe.</summary>
public static class UpdateServiceClient
{
    public static async Task<UpdateServiceJob[]> ListAsync(CancellationToken stop = default) =>
        (await AskAsync(new("list"), stop)).Jobs ?? [];

    public static async Task<UpdateServiceJob> ScheduleAsync(DateTimeOffset due, IEnumerable<UpdateSelection> updates, CancellationToken stop = default) =>
        (await AskAsync(new("schedule", due.ToUniversalTime(), [.. updates]), stop)).Jobs!.Single();

    public static Task CancelAsync(Guid id, CancellationToken stop = default) => AskAsync(new("cancel", Id: id), stop);

    static async Task<UpdateServiceResponse> AskAsync(UpdateServiceRequest request, CancellationToken stop)
    {
        using var pipe = new NamedPipeClientStream(".", UpdateServiceProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(5000, stop);
        }
        catch (TimeoutException ex)
        {
            throw new InvalidOperationException("RENDAREN.WindowsUpdate.Service is not running.", ex);
        }
        await UpdateServiceProtocol.SendAsync(pipe, request, stop);
        var response = await UpdateServiceProtocol.ReceiveAsync<UpdateServiceResponse>(pipe, stop);
        return response.Error is null ? response : throw new InvalidOperationException(response.Error);
    }
}
