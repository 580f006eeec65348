using System.IO.Compression;

namespace RENDAREN.Network;

public static partial class MacVendors
{
    /// <summary>
    /// Reads IEEE registry CSV rows (Registry, Assignment, Organization Name, …) into the table. A registry
    /// (MA-L, MA-M, MA-S) that an earlier source already filled is replaced as a whole by this one.
    /// </summary>
    static void Read(Dictionary<string, string> result, Dictionary<string, string> blocks, Func<Stream> open, bool gz)
    {
        using var stream = open();
        using var reader = new StreamReader(gz ? new GZipStream(stream, CompressionMode.Decompress) : stream);
        var source = Guid.NewGuid().ToString("N");
        foreach (var row in Rows(reader))
        {
            if (row.Length < 3 || row[1].Length is not (6 or 7 or 9) || !row[1].All(Uri.IsHexDigit)) continue;
            if (blocks.TryGetValue(row[0], out var owner) && owner != source)
            {
                foreach (var key in result.Keys.Where(k => k.Length == row[1].Length).ToList()) result.Remove(key);
            }
            blocks[row[0]] = source;
            result[row[1].ToUpperInvariant()] = row[2].Trim();
        }
    }
}
