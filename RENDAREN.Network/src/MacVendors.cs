/*
 * Turns a MAC address string into a vendor name by matching its leading hex digits against a table
 * loaded on first use and cached. The table combines an embedded gzip CSV resource with any
 * oui.csv, mam.csv or oui36.csv files, plain or .gz, found in the lookup directories. Reset drops
 * the cache so the next lookup rebuilds it, and Gate serialises all access to the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace RENDAREN.Network;

public static partial class MacVendors
{
    static readonly object Gate = new();
    static Dictionary<string, string>? assignments;


    /// <summary>
    /// The assembly's folder and the application base folder, with empty entries dropped and
    /// case-insensitive duplicates removed so one folder is not scanned twice.
    /// </summary>
    public static IEnumerable<string> Directories => new[]
    {
        Path.GetDirectoryName(typeof(MacVendors).Assembly.Location),
        AppContext.BaseDirectory,
    }.Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase)!;

    public static string? Name(string mac)
    {
        // For example "aa-bb-cc-11-22-33" becomes "AABBCC112233"; null means the input was not a
        // usable address.
        var address = Hex(mac);
        // An all-zero prefix carries no vendor; only universally administered
        // unicast addresses (low two bits clear) are looked up.
        if (address == null || address.StartsWith("000000", StringComparison.Ordinal) ||
            (Octet(address) & 0x03) != 0)
        {
            return null;
        }
        Dictionary<string, string> map;
        lock (Gate) map = Assignments;
        // Prefixes of 36, 28 and 24 bits are tried longest first, so a smaller assigned block wins
        // over the 24-bit prefix that contains it.
        foreach (var length in new[] { 9, 7, 6 })
        {
            if (map.TryGetValue(address[..length], out var vendor))
                return vendor is "Private" or "IEEE Registration Authority" ? null : vendor;
        }
        return null;
    }

    /// <summary>
    /// Local means the multicast bit is clear and the locally administered bit is set, so a first
    /// octet of 0x02 is local and 0x03 is not.
    /// </summary>
    public static bool IsLocal(string? mac) => Hex(mac) is { } hex && (Octet(hex) & 0x03) == 0x02;

    /// <summary>Drops the loaded table so the next lookup rereads the renewed file.</summary>
    public static void Reset()
    {
        lock (Gate) assignments = null;
    }

    static string? Hex(string? mac)
    {
        if (mac == null) return null;
        var result = new StringBuilder(12);
        foreach (var c in mac)
        {
            // Separators are skipped anywhere, so "aabb.ccdd.eeff" is accepted; any other
            // character rejects the whole input.
            if (Uri.IsHexDigit(c)) result.Append(char.ToUpperInvariant(c));
            else if (c is not ('-' or '.' or ':')) return null;
        }
        return result.Length == 12 ? result.ToString() : null;
    }

    static int Octet(string hex) => Convert.ToInt32(hex[..2], 16);

    static Dictionary<string, string> Assignments
    {
        get
        {
            lock (Gate)
            {
                if (assignments != null) return assignments;
                var result = new Dictionary<string, string>(StringComparer.Ordinal);
                var loadedBlocks = new Dictionary<string, string>(StringComparer.Ordinal);
                // If the resource is missing, the throw leaves the cache null, so the next lookup
                // tries again.
                Read(result, loadedBlocks, () => typeof(MacVendors).Assembly.GetManifestResourceStream(
                    "RENDAREN.Network.Data.mac_vendors.csv.gz") ?? throw new FileNotFoundException("RENDAREN.Network.Data.mac_vendors.csv.gz"), true);
                foreach (var path in Directories
                             .SelectMany(d => new[] { "oui.csv", "mam.csv", "oui36.csv" }
                                 .SelectMany(f => new[] { Path.Combine(d, f), Path.Combine(d, f + ".gz") }))
                             .Where(File.Exists))
                {
                    Read(result, loadedBlocks, () => File.OpenRead(path), path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase));
                }
                return assignments = result;
            }
        }
    }

    /// <summary>
    /// Splits CSV text into rows. A doubled quote inside quotes yields one literal quote, commas
    /// and newlines inside quotes stay in the field, and carriage returns outside quotes are
    /// dropped.
    /// </summary>
    static IEnumerable<string[]> Rows(TextReader reader)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        int value;
        while ((value = reader.Read()) >= 0)
        {
            if (quoted)
            {
                if (value != 34) field.Append((char)value);
                else if (reader.Peek() == 34) { reader.Read(); field.Append('"'); }
                else quoted = false;
            }
            else if (value == 34) quoted = true;
            else if (value == 44) { fields.Add(field.ToString()); field.Clear(); }
            else if (value == 10)
            {
                fields.Add(field.ToString()); field.Clear();
                yield return fields.ToArray(); fields.Clear();
            }
            else if (value != 13) field.Append((char)value);
        }
        // A final row without a trailing newline is still returned; a trailing newline adds no
        // empty row.
        if (field.Length > 0 || fields.Count > 0)
        {
            fields.Add(field.ToString());
            yield return fields.ToArray();
        }
    }
}
