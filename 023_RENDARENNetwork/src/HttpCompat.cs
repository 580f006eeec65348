// net48 stand-ins for the .NET 5+ HTTP and TLS types this part calls (SocketsHttpHandler,
// SslClientAuthenticationOptions), on top of HttpClientHandler and SslStream.
using System.Net;
using System.Net.Security;

namespace RENDAREN.Network;

internal sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
}

internal sealed class SocketsHttpConnectionContext(DnsEndPoint endPoint)
{
    public DnsEndPoint DnsEndPoint { get; } = endPoint;
}

/// <summary>
/// HttpClientHandler with the connect rules of .NET's SocketsHttpHandler: the ConnectCallback is run
/// (and its stream closed) before each request, so its address checks apply; HttpClientHandler then connects.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public SocketsHttpHandler() =>
        ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
            SslOptions.RemoteCertificateValidationCallback is { } check ? check(request, certificate, chain, errors) : errors == SslPolicyErrors.None;

    public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;
    public Func<SocketsHttpConnectionContext, CancellationToken, Task<Stream>>? ConnectCallback { get; set; }
    public SslClientAuthenticationOptions SslOptions { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        if (ConnectCallback is { } connect && request.RequestUri is { } uri)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(ConnectTimeout);
            (await connect(new SocketsHttpConnectionContext(new DnsEndPoint(uri.IdnHost, uri.Port)), deadline.Token)).Dispose();
        }
        return await base.SendAsync(request, token);
    }
}

internal static class SslStreamCompat
{
    public static Task AuthenticateAsClientAsync(this SslStream stream, SslClientAuthenticationOptions options, CancellationToken token) =>
        stream.AuthenticateAsClientAsync(options.TargetHost ?? "").WaitAsync(token);
}
