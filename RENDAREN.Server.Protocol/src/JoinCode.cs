using System;
using System.Text.Json;

namespace RENDAREN.Server.Protocol;

/// <summary>
/// The admin's single copy-paste artefact: everything a workstation needs to
/// reach and trust this anchor. base64url(JSON) with a cpsj1. prefix so a
/// garbled paste fails loudly instead of decoding into something plausible.
/// Shared by server (encode) and agent (decode) so the two can never disagree
/// on the byte layout.
/// </summary>
public static class JoinCode
{
    private const string Prefix = "cpsj1.";

    private sealed record Content(string S, string F, string T);

    public static string Encode(string server, string fingerprint, string token)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(
            new Content(server.TrimEnd('/'), fingerprint, token), Ingest.Json);
        return Prefix + Convert.ToBase64String(bytes)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');  // base64url
    }

    /// <summary>Server base URL, pinned fingerprint, enrolment token — or null.</summary>
    public static (string Endpoint, string Pin, string Token)? Decode(string? text)
    {
        if (text is null || !text.Trim().StartsWith(Prefix, StringComparison.Ordinal)) return null;
        string b64 = text.Trim()[Prefix.Length..].Replace('-', '+').Replace('_', '/');
        try
        {
            // restore the padding strip above (length must be a multiple of 4)
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var content = JsonSerializer.Deserialize<Content>(Convert.FromBase64String(b64), Ingest.Json);
            return content is { S.Length: > 0, T.Length: > 0 } ? (content.S, content.F, content.T) : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }
}
