// net48 stand-ins for the .NET 5+ HTTP and TLS types this part calls (SocketsHttpHandler,
// SslClientAuthenticationOptions), on top of HttpClientHandler and SslStream.
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RENDAREN.Network;

/// <summary>
/// Carries the host name checked during the TLS handshake and an optional certificate callback;
/// SslStreamCompat reads only TargetHost, the handler passes the callback to SslStream itself.
/// </summary>
internal sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
}

/// <summary>
/// Passed to ConnectCallback: the request's IDN host and port, so the callback resolves and checks
/// the address it connects to.
/// </summary>
internal sealed class SocketsHttpConnectionContext(DnsEndPoint endPoint)
{
    public DnsEndPoint DnsEndPoint { get; } = endPoint;
}

/// <summary>
/// HttpClientHandler with the connect rules of .NET's SocketsHttpHandler: where a ConnectCallback is set, each
/// request goes over the stream it returns, so its address checks apply to the connection used (TLS on it for
/// https, one request a connection; Basic or Digest credentials answer a 401). Without one, HttpClientHandler connects.
/// </summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    /// <summary>
    /// Last WWW-Authenticate offer kept on the handler and shared by every request through it; with
    /// PreAuthenticate, later requests answer it before any 401.
    /// </summary>
    private string? challenge;
    /// <summary>
    /// Digest nonce count; reset when a new challenge arrives and raised on each Authorize, so the
    /// first answer sends nc=00000001.
    /// </summary>
    private int count;

    /// <summary>
    /// Routes HttpClientHandler's own certificate check through SslOptions too, so both connect
    /// paths share one rule; without a callback only an error-free chain passes.
    /// </summary>
    public SocketsHttpHandler() =>
        ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
            SslOptions.RemoteCertificateValidationCallback is { } check ? check(request, certificate, chain, errors) : errors == SslPolicyErrors.None;

    /// <summary>
    /// Bounds only the ConnectCallback call; the infinite default leaves it to the caller's token.
    /// </summary>
    public TimeSpan ConnectTimeout { get; set; } = Timeout.InfiniteTimeSpan;
    public Func<SocketsHttpConnectionContext, CancellationToken, Task<Stream>>? ConnectCallback { get; set; }
    public SslClientAuthenticationOptions SslOptions { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // Without a callback or an absolute URI the base handler connects as usual.
        if (ConnectCallback is not { } connect || request.RequestUri is not { } uri)
            return await base.SendAsync(request, token);
        // The body is buffered once because a 401 may need it sent again, and its length sets
        // Content-Length.
        var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync();
        try
        {
            // The first attempt carries Authorization only when PreAuthenticate is on and a
            // challenge is already known.
            var response = await ExchangeAsync(connect, request, uri, body, PreAuthenticate ? Authorize(request, uri) : null, token);
            if (response.StatusCode != HttpStatusCode.Unauthorized || Credentials is null)
                return response;
            var offers = response.Headers.WwwAuthenticate;
            // Digest is preferred over Basic; with neither, challenge becomes null and the 401 is
            // returned as is.
            challenge = (offers.FirstOrDefault(offer => offer.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))
                ?? offers.FirstOrDefault(offer => offer.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase)))?.ToString();
            count = 0;
            if (Authorize(request, uri) is not { } authorization)
                return response;
            // Disposing the 401 closes its connection before the retry opens a new one.
            response.Dispose();
            return await ExchangeAsync(connect, request, uri, body, authorization, token);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or AuthenticationException)
        {
            // Cancellation disposes the stream through the abort registration, which surfaces as
            // one of these errors; this reports it as cancellation rather than as an HTTP failure.
            token.ThrowIfCancellationRequested();
            throw new HttpRequestException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Sends one request over a fresh connection and returns once the headers are read; the body
    /// stays on the connection inside BodyStream, which then owns the stream and the abort
    /// registration.
    /// </summary>
    private async Task<HttpResponseMessage> ExchangeAsync(Func<SocketsHttpConnectionContext, CancellationToken, Task<Stream>> connect,
        HttpRequestMessage request, Uri uri, byte[]? body, string? authorization, CancellationToken token)
    {
        Stream stream;
        // The linked source ends the connect on either the timeout or the caller's token and is
        // disposed right after, so the timeout does not reach the exchange.
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            deadline.CancelAfter(ConnectTimeout);
            stream = await connect(new SocketsHttpConnectionContext(new DnsEndPoint(uri.IdnHost, uri.Port)), deadline.Token);
        }
        // ReadLine and BodyStream read without a token, so disposing the stream on cancellation is
        // what stops them.
        var abort = token.Register(stream.Dispose);
        try
        {
            // The stream is replaced by the TLS wrapper so writes, reads and disposal go through
            // it; disposing it also closes the inner stream.
            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                var tls = new SslStream(stream, false, SslOptions.RemoteCertificateValidationCallback);
                stream = tls;
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = uri.IdnHost }, token);
            }
            var head = new StringBuilder($"{request.Method} {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Authority}\r\n");
            if (authorization is not null)
                head.Append("Authorization: ").Append(authorization).Append("\r\n");
            if (UseCookies && CookieContainer.GetCookieHeader(uri) is { Length: > 0 } cookies)
                head.Append("Cookie: ").Append(cookies).Append("\r\n");
            // Sets the length from the buffered body so the header written below matches the bytes
            // sent; body is non-null whenever Content is.
            if (request.Content is { } content)
                content.Headers.ContentLength = body!.Length;
            // The Connection: close header keeps one request per connection, which lets a body of
            // unknown length end at the close.
            var bytes = Encoding.UTF8.GetBytes(head.Append(request.Headers).Append(request.Content?.Headers).Append("Connection: close\r\n\r\n").ToString());
            await stream.WriteAsync(bytes, 0, bytes.Length, token);
            if (body is not null)
                await stream.WriteAsync(body, 0, body.Length, token);
            await stream.FlushAsync(token);

            var reader = new BufferedStream(stream);
            // A limit of three keeps a reason phrase with spaces whole: "HTTP/1.1 404 Not Found"
            // gives HTTP/1.1, 404 and Not Found.
            var status = ReadLine(reader).Split([' '], 3);
            if (status.Length < 2 || !status[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(status[1], out var code))
                throw new IOException("The answer is not an HTTP response.");
            var response = new HttpResponseMessage((HttpStatusCode)code) { RequestMessage = request, ReasonPhrase = status.Length > 2 ? status[2] : "" };
            var headers = new List<(string Name, string Value)>();
            // Header lines are read up to the blank line; lines with no colon, or starting with
            // one, are dropped.
            for (var line = ReadLine(reader); line.Length > 0; line = ReadLine(reader))
                if (line.IndexOf(':') is > 0 and var colon)
                    headers.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
            // Returns the first header of that name, ignoring case, or null when none, as the
            // default tuple's Value is null.
            string? Header(string name) => headers.FirstOrDefault(header => header.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
            var empty = request.Method == HttpMethod.Head || code is < 200 or 204 or 304;
            var chunked = !empty && Header("Transfer-Encoding")?.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
            // Content-Length 12 gives 12; chunked starts at 0 and reads sizes itself; no usable
            // length gives long.MaxValue, meaning read until the close.
            var length = empty ? 0 : chunked ? 0 : long.TryParse(Header("Content-Length"), out var declared) ? declared : long.MaxValue;
            response.Content = new StreamContent(new BodyStream(reader, length, chunked, abort));
            foreach (var (name, value) in headers)
            {
                // Headers the response collection refuses, such as Content-Type, go to the content
                // headers instead.
                if (!response.Headers.TryAddWithoutValidation(name, value))
                    response.Content.Headers.TryAddWithoutValidation(name, value);
                if (UseCookies && name.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                    try { CookieContainer.SetCookies(uri, value); } catch (CookieException) { }
            }
            return response;
        }
        catch
        {
            // Until the response exists nothing else owns the registration or the stream, so both
            // are released here.
            abort.Dispose();
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the Authorization value for the stored challenge, looking up the credential by its
    /// scheme word; returns null without a challenge or credential, or for a Digest algorithm other
    /// than MD5.
    /// </summary>
    private string? Authorize(HttpRequestMessage request, Uri uri)
    {
        if (challenge is null || Credentials?.GetCredential(uri, challenge.Split(' ')[0]) is not { } credential)
            return null;
        if (challenge.StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
        var field = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Collects quoted or bare key=value pairs: realm="box", qop="auth,auth-int" gives realm
        // box and qop auth,auth-int.
        foreach (Match match in Regex.Matches(challenge, @"(\w+)=(?:""([^""]*)""|([^\s,]*))"))
            field[match.Groups[1].Value] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
        // A missing algorithm is taken as MD5.
        if (field.TryGetValue("algorithm", out var algorithm) && !algorithm.Equals("MD5", StringComparison.OrdinalIgnoreCase))
            return null;
        static string Hash(string text)
        {
            using var md5 = MD5.Create();
            return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
        var realm = field.GetValueOrDefault("realm", "");
        var nonce = field.GetValueOrDefault("nonce", "");
        // qop is used only when auth is among those offered; otherwise the answer omits nc and
        // cnonce.
        var qop = field.TryGetValue("qop", out var offered) && offered.Split(',').Any(q => q.Trim() == "auth") ? "auth" : null;
        var nc = Interlocked.Increment(ref count).ToString("x8", CultureInfo.InvariantCulture);
        var cnonce = Guid.NewGuid().ToString("N");
        var secret = Hash($"{credential.UserName}:{realm}:{credential.Password}");
        var target = Hash($"{request.Method}:{uri.PathAndQuery}");
        // These are the Digest scheme's hashes: user, realm and password; method and path; then
        // both joined with the nonce.
        var answer = Hash(qop is null ? $"{secret}:{nonce}:{target}" : $"{secret}:{nonce}:{nc}:{cnonce}:{qop}:{target}");
        return $"Digest username=\"{credential.UserName}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri.PathAndQuery}\", response=\"{answer}\""
            + (qop is null ? "" : $", qop={qop}, nc={nc}, cnonce=\"{cnonce}\"")
            + (field.TryGetValue("opaque", out var opaque) ? $", opaque=\"{opaque}\"" : "");
    }

    /// <summary>
    /// Reads byte by byte up to LF so no body bytes past the line are consumed; a trailing CR is
    /// trimmed and an early close throws.
    /// </summary>
    private static string ReadLine(Stream stream)
    {
        var line = new List<byte>();
        for (int next; (next = stream.ReadByte()) != '\n'; line.Add((byte)next))
            if (next < 0)
                throw new IOException("The connection closed before the response ended.");
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
    }

    /// <summary>A response body read off its connection: Content-Length bytes, the chunks, or all up to the close.</summary>
    private sealed class BodyStream(Stream connection, long left, bool chunked, IDisposable abort) : Stream
    {
        /// <summary>
        /// For chunked bodies, a finished chunk leads to reading the next size line in hex, with
        /// extensions after ';' dropped: "1a;x=y" gives 26.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (chunked && left == 0
                && !long.TryParse(ReadLine(connection).Split(';')[0].Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out left))
                throw new IOException("The answer is not an HTTP response.");
            // A zero-size chunk ends the body; clearing chunked keeps later reads returning 0
            // without reading another size line.
            chunked &= left > 0;
            if (left == 0 || count == 0)
                return 0;
            var read = connection.Read(buffer, offset, (int)Math.Min(count, left));
            // An early close is an error unless the body runs until the close.
            if (read == 0 && left != long.MaxValue)
                throw new IOException("The connection closed before the response ended.");
            // In read-to-close mode the close sets left to 0, so later reads return 0.
            left = read == 0 ? 0 : left - read;
            // Consumes the line end after each chunk's data so the next read starts at a size
            // line.
            if (chunked && left == 0)
                ReadLine(connection);
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing the content releases the cancellation registration and closes the
                // connection.
                abort.Dispose();
                connection.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

internal static class SslStreamCompat
{
    /// <summary>
    /// The options' callback is not read here, as SslStream got it when created; a null host
    /// becomes empty, and the token reaches only WaitAsync, not the handshake.
    /// </summary>
    public static Task AuthenticateAsClientAsync(this SslStream stream, SslClientAuthenticationOptions options, CancellationToken token) =>
        stream.AuthenticateAsClientAsync(options.TargetHost ?? "").WaitAsync(token);
}
