namespace RENDAREN.MMC.Hosting;

/// <summary>Which addresses a Link to Web Address node may show: absolute http(s) URLs only.</summary>
internal static class WebAddress
{
    public static bool IsSafe(string? address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
