using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>
/// The collector's HTTPS conversation with one RENDAREN server.
///
/// A configured fingerprint pin replaces the certificate chain validation: only the
/// certificate whose SHA-256 hash matches the pin may answer. Without a pin, the
/// operating system validates the chain as usual.
/// </summary>
public sealed class ServerClient : IDisposable
{
    private readonly HttpClient http;
    private readonly string? agentId;
    private readonly ECDsa? key;
    private readonly TimeProvider clock;

    public ServerClient(string server, string? fingerprint, string? agentId = null, ECDsa? key = null, TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;

        var baseUri = new Uri(server.TrimEnd('/') + "/");
        if (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback)
            throw new ArgumentException("A server is reached over HTTPS.");

        var handler = new HttpClientHandler();
        if (fingerprint is not null)
        {
            var expected = fingerprint.Replace("sha256:", "", StringComparison.OrdinalIgnoreCase)
                .Replace(":", "").ToLowerInvariant();
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                certificate is not null &&
                CryptographicOperations.FixedTimeEquals(
                    Convert.FromHexString(expected),
                    certificate.GetCertHash(HashAlgorithmName.SHA256));
        }

        http = new HttpClient(handler) { BaseAddress = baseUri, Timeout = TimeSpan.FromMinutes(5) };
        this.agentId = agentId;
        this.key = key;
    }

    /// <summary>The subject public key info, base64: the form the protocol asks for.</summary>
    public static string PublicKey(ECDsa key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public async Task<EnrollResponse> EnrollAsync(EnrollRequest request, CancellationToken stop)
    {
        using var response = await http.PostAsJsonBytes(
            "api/v1/enroll",
            JsonSerializer.SerializeToUtf8Bytes(request, Ingest.Json),
            null, null, stop);
        return await Read<EnrollResponse>(response, stop);
    }

    public async Task<ReportAccepted> SendAsync(byte[] compressedReport, CancellationToken stop)
    {
        using var response = await http.PostAsJsonBytes(
            "api/v1/reports", compressedReport, "gzip",
            Sign("/api/v1/reports", compressedReport), stop);
        return await Read<ReportAccepted>(response, stop);
    }

    /// <summary>
    /// The task conversation, the one doing double duty: it reports what the agent can do and
    /// the outcomes still waiting, and receives what to do.
    /// </summary>
    public async Task<TaskBatch> ExchangeAsync(TaskPoll poll, CancellationToken stop)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(poll, Ingest.Json);
        using var response = await http.PostAsJsonBytes(
            "api/v1/tasks", body, null, Sign("/api/v1/tasks", body), stop);
        return await Read<TaskBatch>(response, stop);
    }

    public static byte[] Compress(Report report)
    {
        using var raw = new MemoryStream();
        using (var gzip = new GZipStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            JsonSerializer.Serialize(gzip, report, Ingest.Json);
        return raw.ToArray();
    }

    private string Sign(string path, byte[] body) =>
        RequestSignature.Header(
            agentId ?? throw new InvalidOperationException("Not enrolled."),
            key ?? throw new InvalidOperationException("Not enrolled."),
            "POST", path, body, clock.GetUtcNow(), RandomNumberGenerator.GetHexString(32, true));

    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken stop)
    {
        // Every response is a control-plane answer with a hard contract, not an
        // unbounded source of memory to materialise.
        var text = await ReadBoundedResponseAsync(response.Content, stop).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var detail = $"{(int)response.StatusCode} {response.ReasonPhrase}";
            try
            {
                if (JsonSerializer.Deserialize<ProblemResponse>(text, Ingest.Json) is { Message.Length: > 0 } problem)
                    detail = problem.Message;
            }
            catch (JsonException) { }
            throw new ServerRefused(response.StatusCode, detail);
        }

        return JsonSerializer.Deserialize<T>(text, Ingest.Json)
               ?? throw new ServerRefused(response.StatusCode, "Empty answer.");
    }

    internal static async Task<string> ReadBoundedResponseAsync(HttpContent content, CancellationToken stop)
    {
        const long maxBody = 4 * 1024 * 1024;

        // ReadAsStringAsync copies the network stream into a string before the collector
        // can validate the document shape. The Content-Length guard rejects an honest
        // advertised oversize response; the stream loop still bounds deceptive chunked,
        // unknown-length and tampered responses without trusting the transport framing.
        if (content.Headers.ContentLength is > maxBody)
            throw new InvalidDataException("The RENDAREN server response is too large.");

        using var input = await content.ReadAsStreamAsync(stop).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var read = await input.ReadAsync(chunk, stop).ConfigureAwait(false);
            if (read <= 0) break;
            if (read > maxBody - buffer.Length)
                throw new InvalidDataException("The RENDAREN server response is too large.");
            buffer.Write(chunk, 0, read);
        }

        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    public void Dispose() => http.Dispose();
}

internal static class HttpExtensions
{
    public static Task<HttpResponseMessage> PostAsJsonBytes(
        this HttpClient http, string path, byte[] body, string? encoding, string? authorization, CancellationToken stop)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (encoding is not null) request.Content.Headers.ContentEncoding.Add(encoding);
        if (authorization is not null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
        return http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop);
    }
}
