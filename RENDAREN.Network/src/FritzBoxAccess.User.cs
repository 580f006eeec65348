namespace RENDAREN.Network;

internal static partial class FritzBoxAccess
{
    /// <summary>The account last used at the box, which its open login page names (User last="1"); null when it doesn't.</summary>
    private static async Task<string?> LastUserAsync(AccessSession session, string host, CancellationToken token)
    {
        try
        {
            var http = session.Http(new UriBuilder("http", host, 80).Uri);
            var page = WsDiscovery.Load(await session.TextAsync(http, new HttpRequestMessage(HttpMethod.Get, "/login_sid.lua?version=2"), token));
            return page?.Descendants().FirstOrDefault(e => e.Name.LocalName == "User" && (string?)e.Attribute("last") == "1")?.Value.Trim() is { Length: > 0 } user
                ? user : null;
        }
        catch (Exception ex) when (ex is AccessException or HttpRequestException)
        {
            return null;
        }
    }
}
