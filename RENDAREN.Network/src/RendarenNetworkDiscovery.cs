/*
 * Wraps one attempt to reach a network device. Every connection resolves the host, keeps only the
 * addresses the context allows, and marks the session as outside if none of them is local. HTTP
 * clients built here send all their sockets through that check and validate TLS by pinning a
 * certificate on first use. The response helpers log each request as a step and turn failing
 * status codes and malformed JSON into access errors. JsonFields then reads values from the parsed
 * JSON by dotted paths, trying fallback paths in order.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace RENDAREN.Network;

internal sealed class AccessSession : IDisposable
{
    /// <summary>
    /// HTTP clients created by Http, all released together in Dispose, so the session must outlive
    /// every client it hands out.
    /// </summary>
    private readonly List<IDisposable> owned = new();
    public AccessSession(NetworkAccess access, AccessContext context)
    {
        Access = access;
        Context = context;
        Steps = new List<string>();
    }

    public NetworkAccess Access { get; }
    public AccessContext Context { get; }
    public List<string> Steps { get; }
    /// <summary>
    /// Fingerprint pinned during this session by Trust when Access supplied no pin, stored as the
    /// uppercase hex SHA-256 of the raw certificate.
    /// </summary>
    public string? Certificate { get; private set; }
    public bool CertificateChanged { get; private set; }
    /// <summary>
    /// Set once any connection goes to a non-local address and never cleared; from then on Trust
    /// rejects every certificate that has policy errors.
    /// </summary>
    public bool Outside { get; private set; }

    public void Step(string text)
    {
        Steps.Add(text);
    }

    public Uri Base(int port, string? fallbackHost = null, string scheme = "https")
    {
        var raw = Access.Address.Trim();
        if (raw.Length == 0)
            raw = fallbackHost ?? throw new AccessException(RENDAREN.Network.DiscoveryStrings.Access_NoAddress);
        var hasScheme = raw.Contains("://", StringComparison.Ordinal);
        if (!hasScheme)
            raw = scheme + "://" + raw;
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) || parsed.Host.Length == 0)
            throw new AccessException(RENDAREN.Network.DiscoveryStrings.Access_NoAddress);
        // Checks whether the authority text ends in the parsed port, because Uri reports the
        // scheme's default port, such as 443, even when none was written.
        var hasPort = raw.Substring(raw.IndexOf("://", StringComparison.Ordinal) + 3)
            .Split('/', '?')[0].EndsWith(":" + parsed.Port, StringComparison.Ordinal);
        return new UriBuilder(parsed.Scheme, parsed.Host, hasPort || parsed.Scheme != scheme ? parsed.Port : port).Uri;
    }

    public async Task<Socket> ConnectAsync(string host, int port, CancellationToken token)
    {
        // Brackets are removed so an IPv6 literal such as [fe80::1] parses; names that are not
        // literals go through DNS.
        var name = host.Trim('[', ']');
        IPAddress[] resolved;
        if (IPAddress.TryParse(name, out var literal))
            resolved = new[] { literal };
        else
            resolved = await Dns.GetHostAddressesAsync(name, token);
        // Allowed can return nothing, for example when a name resolves only to non-local addresses
        // and the context forbids internet access, and then the call ends here.
        var addresses = Allowed(resolved);
        if (addresses.Length == 0)
            throw new AccessException(string.Format(RENDAREN.Network.DiscoveryStrings.Access_NotLocal, name));
        var local = addresses.Any(address => Context.IsLocal(address));
        // Outside stays set for the rest of the session and changes how later certificates are
        // checked.
        if (!local) Outside = true;
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // This overload tries the allowed addresses in turn; on failure or cancellation the
            // socket is disposed before the exception is rethrown, so it does not leak.
            await socket.ConnectAsync(addresses, port, token);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    internal IPAddress[] Allowed(IEnumerable<IPAddress> addresses)
    {
        // IPv4-mapped IPv6 addresses are converted first so IsLocal sees plain IPv4 forms. Local
        // addresses are preferred, and non-local ones are returned only when none is local and the
        // context permits internet access.
        var all = addresses.Select(address => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToArray();
        var local = all.Where(address => Context.IsLocal(address)).ToArray();
        if (local.Length == 0 && Context.Internet) return all;
        return local;
    }

    public HttpClient Http(Uri baseUri, ICredentials? credentials = null,
        CookieContainer? cookies = null)
    {
        // Proxy use is off so the connect callback always targets the device itself, which lets
        // ConnectAsync apply its address rules. Redirects are not followed, so a 3xx response
        // surfaces as a status error in TextAsync. Pre-authentication is on only when credentials
        // are given, and cookies are kept only when a container is passed.
        var handler = new SocketsHttpHandler
        {
            UseProxy = false, AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(6),
            ConnectCallback = async (target, token) =>
            {
                var socket = await ConnectAsync(target.DnsEndPoint.Host, target.DnsEndPoint.Port, token);
                return new NetworkStream(socket, ownsSocket: true);
            },
            Credentials = credentials,
            PreAuthenticate = credentials is not null,
            UseCookies = cookies is not null,
            CookieContainer = cookies ?? new CookieContainer(),
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                    Trust(certificate, errors)
            }
        };
        // The client takes ownership of the handler, and both are released through owned in
        // Dispose.
        var http = new HttpClient(handler)
        {
            BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 64 * 1024 * 1024
        };
        owned.Add(http);
        return http;
    }

    /// <summary>
    /// Applies the same trust rule as the HTTP clients, for callers that open TLS streams on
    /// sockets from ConnectAsync.
    /// </summary>
    public RemoteCertificateValidationCallback Validation()
    {
        return (_, certificate, _, errors) => Trust(certificate, errors);
    }

    /// <summary>
    /// Certificates without policy errors always pass. Otherwise the first certificate seen is
    /// pinned, unless Access already carries a pin, which takes precedence, and later certificates
    /// must match it ignoring case. A mismatch sets CertificateChanged so callers can tell a
    /// changed certificate from other failures.
    /// </summary>
    internal bool Trust(X509Certificate? certificate, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        if (certificate == null || Outside) return false;
        var fingerprint = Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
        var pinned = Access.Certificate ?? Certificate;
        if (pinned == null)
        {
            Certificate = fingerprint;
            return true;
        }

        if (string.Equals(pinned, fingerprint, StringComparison.OrdinalIgnoreCase)) return true;
        CertificateChanged = true;
        return false;
    }

    public async Task<string> TextAsync(HttpClient http, HttpRequestMessage request,
        CancellationToken token, Action<HttpResponseMessage>? inspect = null)
    {
        using var response = await http.SendAsync(request, token);
        // inspect runs before any status check, so a caller can read headers even from a response
        // that then throws.
        inspect?.Invoke(response);
        // The step log leaves out the query string.
        Step($"{request.Method} {request.RequestUri?.OriginalString.Split('?')[0]} → {(int)response.StatusCode}");
        // Status codes map to distinct errors: 401 and 403 mean access denied, 404 means not found
        // and names the path, and any other non-2xx code, redirects included, is reported by its
        // number.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new AccessException(RENDAREN.Network.DiscoveryStrings.Access_Denied);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new AccessException(string.Format(RENDAREN.Network.DiscoveryStrings.Access_NotFound,
                request.RequestUri?.OriginalString.Split('?')[0]));
        if (!response.IsSuccessStatusCode)
            throw new AccessException(string.Format(RENDAREN.Network.DiscoveryStrings.Access_Status, (int)response.StatusCode));
        return await response.Content.ReadAsStringAsync(token);
    }

    public async Task<JsonElement> JsonAsync(HttpClient http, HttpRequestMessage request,
        CancellationToken token)
    {
        var text = await TextAsync(http, request, token);
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 64 });
            // The root is cloned because the document is disposed when this block ends. Parse
            // failures, including nesting deeper than 64 levels, become an unexpected-response
            // error.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new AccessException(RENDAREN.Network.DiscoveryStrings.Access_Unexpected);
        }
    }

    public Task<JsonElement> GetJsonAsync(HttpClient http, string path, CancellationToken token,
        Action<HttpRequestMessage>? prepare = null)
    {
        // A relative path is resolved against the client's BaseAddress.
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        prepare?.Invoke(request);
        return JsonAsync(http, request, token);
    }

    public void Dispose()
    {
        // Sockets opened through ConnectCallback belong to their NetworkStream and are not tracked
        // here.
        foreach (var value in owned) value.Dispose();
    }
}

internal static class JsonFields
{
    /// <summary>
    /// Walks a dotted path one property at a time, so "a.b" on {"a":{"b":5}} gives 5. A non-object
    /// step, a missing property or a final JSON null yields null.
    /// </summary>
    public static JsonElement? Get(this JsonElement element, string path)
    {
        var current = element;
        foreach (var part in path.Split('.'))
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(part, out current))
                return null;
        return current.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : current;
    }

    /// <summary>
    /// Tries each path in order and returns the first non-empty text. Numbers and booleans use
    /// their raw JSON text, so 12.50 gives "12.50", and an array gives its first element when that
    /// element is a string. Control characters become spaces, the result is trimmed and cut to 255
    /// characters, and a value that ends up empty moves on to the next path.
    /// </summary>
    public static string? Str(this JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (Get(element, name) is not { } value) continue;
            string? text = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
                JsonValueKind.Array when value.GetArrayLength() > 0 && value[0].ValueKind == JsonValueKind.String => value[0].GetString(),
                _ => null
            };
            text = text == null ? null : new string(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
            if (!string.IsNullOrEmpty(text)) return text.Length > 255 ? text[..255] : text;
        }
        return null;
    }

    /// <summary>
    /// Returns the first finite number found, read from a JSON number or from an invariant-culture
    /// numeric string. It is rounded with Math.Round's default banker's rounding, so 2.5 gives 2
    /// and 3.5 gives 4. A string such as "1,5" does not parse and falls through to the next path.
    /// </summary>
    public static long? Num(this JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (Get(element, name) is not { } value) continue;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number))
                return (long)Math.Round(number);
            if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out var parsed) && double.IsFinite(parsed))
                return (long)Math.Round(parsed);
        }
        return null;
    }

    /// <summary>
    /// Accepts JSON booleans, numbers and strings. A number is true when it is a non-zero Int32; a
    /// number that is not an integer in Int32 range gives false rather than trying the next path.
    /// Strings accept true or false in any case, and also "1" and "0"; other strings and other
    /// kinds move on to the next path.
    /// </summary>
    public static bool? Bool(this JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (Get(element, name) is not { } value) continue;
            switch (value.ValueKind)
            {
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                case JsonValueKind.Number: return value.TryGetInt32(out var number) && number != 0;
                case JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed): return parsed;
                case JsonValueKind.String when value.GetString() is "1" or "0": return value.GetString() == "1";
            }
        }
        return null;
    }

    public static IEnumerable<JsonElement> Items(this JsonElement element, params string[] names)
    {
        // An element that is itself an array wins over every named path; otherwise the first named
        // path holding an array is used, and an empty sequence means none matched.
        if (element.ValueKind == JsonValueKind.Array) return element.EnumerateArray().ToArray();
        foreach (var name in names)
            if (Get(element, name) is { ValueKind: JsonValueKind.Array } value)
                return value.EnumerateArray().ToArray();
        return Array.Empty<JsonElement>();
    }
}
