using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RENDAREN.Server.Protocol;

/// <summary>
/// The Authorization header of a signed agent request, the same on both ends:
/// <c>RENDAREN-Agent agent=ID,time=UNIX,nonce=HEX,signature=BASE64</c>. The signature is
/// ECDSA P-256 / SHA-256 (IEEE P1363) over method, path, time, nonce and the body's
/// SHA-256, one per line.
/// </summary>
public sealed record RequestSignature(string AgentId, DateTimeOffset Time, string Nonce, byte[] Signature)
{
    public static readonly TimeSpan MaxSkew = TimeSpan.FromMinutes(5);

    public static string Header(string agentId, ECDsa key, string method, string path, byte[] body, DateTimeOffset time, string nonce) =>
        $"{Ingest.AuthenticationScheme} agent={agentId},time={time.ToUnixTimeSeconds()},nonce={nonce},signature="
        + Convert.ToBase64String(key.SignData(Payload(method, path, body, time.ToUnixTimeSeconds(), nonce), HashAlgorithmName.SHA256));

    static byte[] Payload(string method, string path, byte[] body, long time, string nonce)
    {
        using var sha = SHA256.Create();
        return Encoding.UTF8.GetBytes($"{method.ToUpperInvariant()}\n{path}\n{time}\n{nonce}\n{Convert.ToBase64String(sha.ComputeHash(body))}");
    }

    /// <summary>The header's fields, or null when it is not an agent signature.</summary>
    public static RequestSignature? Parse(string? header)
    {
        if (header is null || !header.StartsWith(Ingest.AuthenticationScheme + " ", StringComparison.Ordinal)) return null;
        string? agent = null, nonce = null, signature = null;
        long? time = null;
        foreach (var part in header.Substring(Ingest.AuthenticationScheme.Length + 1).Split(','))
        {
            var pair = part.Split(['='], 2);
            if (pair.Length != 2) return null;
            switch (pair[0].Trim())
            {
                case "agent": agent = pair[1]; break;
                case "nonce": nonce = pair[1]; break;
                case "signature": signature = pair[1]; break;
                case "time": time = long.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out var t) ? t : null; break;
            }
        }
        if (agent is not { Length: > 0 } || nonce is not { Length: >= 16 } || signature is null || time is null) return null;
        try { return new(agent, DateTimeOffset.FromUnixTimeSeconds(time.Value), nonce, Convert.FromBase64String(signature)); }
        catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>Whether the agent's public key signed this request, within <see cref="MaxSkew"/> of now.</summary>
    public bool Verify(ECDsa publicKey, string method, string path, byte[] body, DateTimeOffset now) =>
        (now - Time).Duration() <= MaxSkew
        && publicKey.VerifyData(Payload(method, path, body, Time.ToUnixTimeSeconds(), Nonce), Signature, HashAlgorithmName.SHA256);
}
