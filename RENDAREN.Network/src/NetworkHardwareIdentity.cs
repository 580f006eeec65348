/*
 * Pulls a device model name out of free-form description text when that text starts with one
 * vendor's fixed two-word prefix.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace RENDAREN.Network;

internal static class NetworkHardwareIdentity
{
    /// <summary>
    /// The model is the prefix plus the next non-space token, and is returned only when a dotted
    /// version such as 1.2 or v1.2.3 follows it. Matching ignores case and throws once it runs past
    /// 100 ms.
    /// </summary>
    internal static string? ModelFromDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description)) return null;
        var match = Regex.Match(description.Trim(),
            @"\A(?<model>Ubiquiti\s+UniFi\s+\S+)\s+(?:v)?\d+\.\d+(?:\.\d+)*(?:\s|$)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
        return match.Success ? match.Groups["model"].Value : null;
    }
}
