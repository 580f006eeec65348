using RENDAREN.MMC.Native;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// The command line that a node's view was created with - the node's "mount point".
/// </summary>
/// <remarks>
/// The switch is derived from the node's data object: a domain taken from the DC= parts of
/// its directory name, otherwise the machine name it publishes.
/// </remarks>
internal static class MountContext
{
    /// <summary>The switch a node's view was created with, or null when it has none.</summary>
    public static string? DeriveArguments(ScopeNode item)
    {
        IDataObject? data;
        try
        {
            data = item.Session.TryGetScopeDataObject(item);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"MountContext: data object of '{item.DisplayName}' failed: {ex.Message}");
            return null;
        }
        if (data == null) return null;

        // The domain is tried before the machine name.
        var domain = TryGetDomain(data);
        if (domain != null)
        {
            SnapInDiagnostics.Trace($"MountContext: '{item.DisplayName}' -> /domain={domain}");
            return Switch("domain", domain);
        }

        var machine = TryGetMachineName(data);
        if (machine != null)
        {
            SnapInDiagnostics.Trace($"MountContext: '{item.DisplayName}' -> /computer={machine}");
            return Switch("computer", machine);
        }

        SnapInDiagnostics.Trace($"MountContext: '{item.DisplayName}' publishes no domain or computer");
        return null;
    }

    /// <summary>
    /// Whether two mount switches say the same thing.
    /// </summary>
    /// <remarks>
    /// The arguments are compared case-insensitively and regardless of their order.
    /// </remarks>
    public static bool SameArguments(string a, string b)
        => Normalize(a).SequenceEqual(Normalize(b), StringComparer.OrdinalIgnoreCase);

    private static IEnumerable<string> Normalize(string arguments)
        => ParseArguments(arguments).OrderBy(s => s, StringComparer.OrdinalIgnoreCase);

    /// <summary>Splits a command line into its arguments, quotes and all.</summary>
    internal static IReadOnlyList<string> ParseArguments(string commandLine)
    {
        var parts = new List<string>();
        if (string.IsNullOrEmpty(commandLine)) return parts;

        var part = new System.Text.StringBuilder();
        var any = false;
        var quoted = false;
        for (int i = 0; i < commandLine.Length; i++)
        {
            var c = commandLine[i];
            if (!quoted && (c == ' ' || c == '\t'))
            {
                if (!any) continue;
                parts.Add(part.ToString());
                part.Clear();
                any = false;
                continue;
            }

            any = true;
            if (c == '\\')
            {
                int run = 0;
                for (; i < commandLine.Length && commandLine[i] == '\\'; i++) run++;
                if (i < commandLine.Length && commandLine[i] == '"')
                {
                    part.Append('\\', run / 2);
                    if (run % 2 == 1) part.Append('"');
                    else i--;
                }
                else
                {
                    part.Append('\\', run);
                    i--;
                }
                continue;
            }

            if (c == '"')
            {
                if (quoted && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    part.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
                continue;
            }

            part.Append(c);
        }
        if (any) parts.Add(part.ToString());
        return parts;
    }

    private static string Switch(string name, string value)
        => value.Any(char.IsWhiteSpace) || value.Contains('"')
            ? $"/{name}=\"{value.Replace("\"", "\\\"")}\""
            : $"/{name}=" + value;

    /// <summary>
    /// The DC= parts of the selection's directory name, joined with dots into a domain name.
    /// </summary>
    private static string? TryGetDomain(IDataObject dataObject)
    {
        var block = DataObjectFormats.TryGetRaw(dataObject, "DsObjectNames");
        if (block == null || block.Length < 36) return null;

        // The count at offset 16 must name at least one object; the offset of the first
        // name is at offset 28.
        if (BitConverter.ToInt32(block, 16) < 1) return null;
        var firstName = BitConverter.ToInt32(block, 28);

        var path = ReadUtf16(block, firstName);
        if (string.IsNullOrEmpty(path)) return null;

        // An LDAP path keeps only its distinguished name.
        if (path.Contains("://", StringComparison.Ordinal)) path = path[(path.LastIndexOf('/') + 1)..];

        var parts = path.Split(',')
            .Select(part => part.Trim())
            .Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
            .Select(part => part[3..])
            .ToList();

        return parts.Count == 0 ? null : string.Join('.', parts);
    }

    internal static string? TryGetMachineName(IDataObject dataObject)
    {
        var block = DataObjectFormats.TryGetRaw(dataObject, "MMC_SNAPIN_MACHINE_NAME");
        var name = block == null ? null : ReadUtf16(block, 0)?.Trim().TrimStart('\\');
        return string.IsNullOrEmpty(name) ? null : name;
    }

    private static string? ReadUtf16(byte[] block, int offset)
    {
        if (offset < 0 || offset >= block.Length) return null;
        int end = offset;
        while (end + 1 < block.Length && (block[end] != 0 || block[end + 1] != 0)) end += 2;
        return System.Text.Encoding.Unicode.GetString(block, offset, end - offset);
    }
}
