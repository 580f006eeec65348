/*
 * Talks the RouterOS API protocol over a TCP stream, optionally wrapped in TLS. ConnectAsync must
 * run first to open the stream. LoginAsync and QueryAsync then each send one sentence through
 * CommandAsync and read reply sentences until !done or !empty. Sentences are length-prefixed words
 * ending with a zero-length word, encoded by WriteWord and decoded by ReadSentenceAsync and
 * ReadLengthAsync. Dispose closes the stream and, with it, the socket.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RENDAREN.Network;

/// <summary>
/// A small RouterOS API client with optional TLS. Legacy challenge login remains for RouterOS older than 6.43.
/// </summary>
internal sealed class RouterOsApi : IDisposable
{
    /// <summary>
    /// Null until ConnectAsync succeeds; after a TLS handshake it holds the SslStream wrapping the
    /// network stream.
    /// </summary>
    private Stream? stream;

    public async Task ConnectAsync(AccessSession session, String host, Int32 port,
        Boolean tls, CancellationToken token)
    {
        // Only the connect step is limited to six seconds; a timeout that is not the caller's own
        // cancellation becomes an AccessException.
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
        connect.CancelAfter(TimeSpan.FromSeconds(6));
        Socket socket;
        try { socket = await session.ConnectAsync(host, port, connect.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new AccessException(DiscoveryStrings.Access_Timeout); }
        // The stream owns the socket, so disposing it closes the connection.
        stream = new NetworkStream(socket, ownsSocket: true) { ReadTimeout = 20000, WriteTimeout = 20000 };
        if (tls)
        {
            // Passing false makes disposing the SslStream also dispose the inner network stream;
            // certificate checks come from the session's validation callback.
            var ssl = new SslStream(stream, false, session.Validation());
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, token);
            stream = ssl;
        }
    }

    public async Task LoginAsync(String user, String password, CancellationToken token)
    {
        // Name and password are sent in plain words first; a trap means the credentials were
        // refused.
        var result = await CommandAsync(new[] { "/login", $"=name={user}", $"=password={password}" }, token);
        if (result.Trap is not null)
            throw new AccessException(DiscoveryStrings.Access_Denied);
        // RouterOS before 6.43 returns a challenge in ret; the response is MD5(0x00 || password || challenge).
        if (result.Done.TryGetValue("ret", out var challenge) && challenge.Length == 32)
        {
            var response = Encoding.UTF8.GetBytes(password);
            var chal = Convert.FromHexString(challenge);
            var material = new byte[1 + response.Length + chal.Length];
            material[0] = 0;
            response.CopyTo(material, 1);
            chal.CopyTo(material, 1 + response.Length);
            var digest = "00" + Convert.ToHexString(MD5.HashData(material)).ToLowerInvariant();
            result = await CommandAsync(new[] { "/login", $"=name={user}", $"=response={digest}" }, token);
            if (result.Trap is not null) throw new AccessException(DiscoveryStrings.Access_Denied);
        }
    }

    /// <summary>Runs a single-word command and returns its reply rows and any trap message.</summary>
    public async Task<(IReadOnlyList<Dictionary<String, String>> Rows, String? Trap)> QueryAsync(String command, CancellationToken token)
    {
        var result = await CommandAsync(new[] { command }, token);
        return (result.Rows, result.Trap);
    }

    private async Task<(List<Dictionary<String, String>> Rows, Dictionary<String, String> Done, String? Trap)> CommandAsync(
        String[] words, CancellationToken token)
    {
        var packet = new MemoryStream();
        // Each word is length-prefixed, and the trailing zero byte is the empty word that ends the
        // sentence.
        foreach (var word in words) WriteWord(packet, Encoding.UTF8.GetBytes(word));
        packet.WriteByte(0);
        await stream!.WriteAsync(packet.ToArray(), token);
        var rows = new List<Dictionary<String, String>>();
        String? trap = null;
        while (true)
        {
            var sentence = await ReadSentenceAsync(token);
            // Empty sentences carry no reply type and are skipped.
            if (sentence.Count == 0) continue;
            // The first word is the reply type. Only attribute words are kept, split at the second
            // = so values may contain =, and the first of duplicate keys wins; for example
            // =name=a=b gives name mapped to a=b.
            var data = sentence.Skip(1).Where(w => w.StartsWith('='))
                .Select(w => w[1..].Split('=', 2)).Where(p => p.Length == 2)
                .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);
            switch (sentence[0])
            {
                // Rows beyond 5000 are still read and dropped, so the stream stays aligned with
                // the next sentence; unknown reply types are ignored.
                case "!re": if (rows.Count < 5000) rows.Add(data); break;
                case "!trap": trap = data.GetValueOrDefault("message") ?? "trap"; break;
                case "!fatal": throw new AccessException(DiscoveryStrings.Access_Denied);
                // The attributes of the final sentence are returned as Done, which LoginAsync
                // reads for a challenge.
                case "!done": case "!empty": return (rows, data, trap);
            }
        }
    }

    private static void WriteWord(Stream output, Byte[] word)
    {
        // The prefix's high bits give its own size: under 0x80 one byte, under 0x4000 two bytes
        // marked 10, then 110 and 1110 forms, and 0xF0 plus four bytes beyond that. For example
        // 200 is written as 0x80 0xC8.
        var n = word.Length;
        if (n < 0x80) output.WriteByte((Byte)n);
        else if (n < 0x4000) { output.WriteByte((Byte)(n >> 8 | 0x80)); output.WriteByte((Byte)n); }
        else if (n < 0x200000) { output.WriteByte((Byte)(n >> 16 | 0xc0)); output.WriteByte((Byte)(n >> 8)); output.WriteByte((Byte)n); }
        else if (n < 0x10000000) { output.Write(stackalloc Byte[] { (Byte)(n >> 24 | 0xe0), (Byte)(n >> 16), (Byte)(n >> 8), (Byte)n }); }
        else output.Write(stackalloc Byte[] { 0xf0, (Byte)(n >> 24), (Byte)(n >> 16), (Byte)(n >> 8), (Byte)n });
        output.Write(word);
    }

    private async Task<List<String>> ReadSentenceAsync(CancellationToken token)
    {
        var words = new List<String>();
        while (true)
        {
            var length = await ReadLengthAsync(token);
            if (length == 0) return words;
            // Words over 1 MiB, or sentences past 4096 words, are rejected so a reply cannot grow
            // memory without bound.
            if (length > 1 << 20 || words.Count > 4096) throw new AccessException(DiscoveryStrings.Access_Unexpected);
            var word = new Byte[length];
            await stream!.ReadExactlyAsync(word, token);
            words.Add(Encoding.UTF8.GetString(word));
        }
    }

    private async Task<Int32> ReadLengthAsync(CancellationToken token)
    {
        var one = new Byte[4];
        await stream!.ReadExactlyAsync(one.AsMemory(0, 1), token);
        var first = one[0];
        // Leading one bits in the first byte give the extra length bytes: 0xxxxxxx none, 10xxxxxx
        // one, 110xxxxx two, 1110xxxx three, otherwise four.
        var extra = (first & 0x80) == 0 ? 0 : (first & 0xc0) == 0x80 ? 1 : (first & 0xe0) == 0xc0 ? 2 : (first & 0xf0) == 0xe0 ? 3 : 4;
        if (extra == 0) return first;
        await stream!.ReadExactlyAsync(one.AsMemory(0, extra), token);
        // Except in the four-byte form, the first byte's low bits are the top of the length; for
        // example 0x80 0xC8 gives extra 1, start 0 from 0x80 & 0x3F, then 200.
        var n = extra == 4 ? 0 : first & (0x7f >> extra);
        for (var i = 0; i < extra; i++) n = n << 8 | one[i];
        return n;
    }

    public void Dispose() => stream?.Dispose();
}
