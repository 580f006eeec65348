using System.Text;

namespace RENDAREN.Network;

public static partial class WsDiscovery
{
    /// <summary>
    /// WS-Transfer Get to the device's HTTP service addresses, sent to the address that answered the probe
    /// (an XAddr naming another host is not followed there). Null when no address gives metadata.
    /// </summary>
    internal static async Task<WsdMetadata?> MetadataAsync(HttpClient http, string address, WsdMatch match, CancellationToken token)
    {
        foreach (var xaddr in match.XAddrs.Take(4))
        {
            if (!Uri.TryCreate(xaddr, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                continue;
            var target = new UriBuilder(uri) { Host = address }.Uri;
            try
            {
                using var content = new StringContent(MetadataRequest(match.Endpoint, "urn:uuid:" + Guid.NewGuid()), Encoding.UTF8, "application/soap+xml");
                using var response = await http.PostAsync(target, content, token);
                if (response.IsSuccessStatusCode && ParseMetadata(await response.Content.ReadAsStringAsync()) is { } metadata)
                    return metadata;
            }
            catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !token.IsCancellationRequested))
            {
            }
        }
        return null;
    }
}
