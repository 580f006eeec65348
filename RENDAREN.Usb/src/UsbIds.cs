using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RENDAREN.Usb;

/// <summary>The freedesktop usb.ids database (http://www.linux-usb.org/usb.ids): vendor and product names for the IDs
/// every device carries, gzipped as a build resource.  Parsed on first use.</summary>
public static class UsbIds
{

  private const string BundledResource = "RENDAREN.Usb.Data.usb.ids.gz";

  private static readonly object Gate = new();
  private static readonly HashSet<string> CompanySuffixes = new(StringComparer.OrdinalIgnoreCase)
  {
    "Inc", "Inc.", "Corp", "Corp.", "Corporation", "Co", "Co.", "Ltd", "Ltd.", "Limited", "LLC", "GmbH", "AG",
    "AB", "SA", "S.A.", "BV", "B.V.", "Semiconductor", "Semiconductors", "Electronics", "Electronic",
    "Technology", "Technologies", "International", "Industrial", "Computer", "Systems",
  };

  private static Dictionary<ushort, (string Name, Dictionary<ushort, string> Products)>? vendors;
  private static string? version;

  /// <summary>The assembly's own directory first, then the application base directory; in each, usb.ids and then
  /// usb.ids.gz.</summary>
  public static IEnumerable<string> Locations => new[] { System.IO.Path.GetDirectoryName(typeof(UsbIds).Assembly.Location), AppContext.BaseDirectory }
    .Where(d => !string.IsNullOrEmpty(d))
    .Distinct(StringComparer.OrdinalIgnoreCase)
    .SelectMany(d => { d = d!;
      return new[] { System.IO.Path.Combine(d, "usb.ids"), System.IO.Path.Combine(d, "usb.ids.gz") };
    });

  /// <summary>Whether a database file could be found and parsed.</summary>
  public static bool Available => Vendors.Count > 0;
  /// <summary>The `# Version:` header of the parsed file, if any.</summary>
  public static string? Version { get { lock (Gate) { _ = Vendors; return version; } } }

  /// <summary>The registered organisation behind a USB-IF Vendor ID.  Null for IDs nobody registered, and when the
  /// database is not available.</summary>
  public static string? VendorName(ushort vendorId) =>
    Vendors.TryGetValue(vendorId, out var vendor) ? vendor.Name : null;

  /// <summary>The device's own product string, which the manufacturer prefixes with its name almost every time.</summary>
  public static string? ProductName(ushort vendorId, ushort productId) =>
    Vendors.TryGetValue(vendorId, out var vendor) && vendor.Products.TryGetValue(productId, out var product) ? product : null;

  /// <summary>The full device name: the product name, prefixed with the short vendor name unless it already starts
  /// with it.  Null when the product is unnamed.</summary>
  public static string? DeviceName(ushort vendorId, ushort productId)
  {
    if (ProductName(vendorId, productId) is not { Length: > 0 } product) return null;
    var vendor = ShortVendorName(vendorId) ?? "";
    return vendor.Length == 0 || product.StartsWith(vendor, StringComparison.OrdinalIgnoreCase) ? product : $"{vendor} {product}";
  }

  /// <summary>The registration's leading words before any comma, with trailing company suffixes dropped and at most
  /// two words kept: the name people actually say and what the product string repeats.</summary>
  public static string? ShortVendorName(ushort vendorId)
  {
    if (VendorName(vendorId) is not { } name) return null;
    var words = name.Split(',')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
    while (words.Count > 1 && CompanySuffixes.Contains(words[^1])) words.RemoveAt(words.Count - 1);
    return string.Join(' ', words.Take(2));
  }

  /// <summary>Replace the embedded/bundled database with one at <paramref name="path"/>, for deployments carrying a
  /// fresher copy without rebuilding.</summary>
  public static void Load(string path)
  {
    lock (Gate)
    {
      var (v, ver) = Parse(() => File.OpenRead(path), path, quiet: false);
      if (v.Count == 0) throw new InvalidDataException($"{path} holds no usb.ids vendor records.");
      (vendors, version) = (v, ver);
    }
  }

  /// <summary>Forget the parsed database; the next lookup re-reads and re-parses it.</summary>
  public static void Reset()
  {
    lock (Gate) (vendors, version) = (null, null);
  }

  private static Dictionary<ushort, (string Name, Dictionary<ushort, string> Products)> Vendors
  {
    get
    {
      lock (Gate)
      {
        if (vendors is not null) return vendors;
        if (Locations.FirstOrDefault(File.Exists) is { } path)
        {
          var (bySrc, versionSrc) = Parse(() => File.OpenRead(path), path);
          if (bySrc.Count > 0)
          {
            (vendors, version) = (bySrc, versionSrc);
            return vendors;
          }
        }
        //Fall back to the copy embedded in the assembly
        var (v, ver) = Parse(() => typeof(UsbIds).Assembly.GetManifestResourceStream(BundledResource) ?? throw new FileNotFoundException(BundledResource), BundledResource);
        (vendors, version) = (v, ver);
        return vendors;
      }
    }
  }

  //The format: `xxxx  Vendor` lines at the left margin, each followed by its `\txxxx  Product` lines; deeper-indented
  //lines and `#` comments are skipped, and reading stops at the first `C ` class record.  A `.gz` name is
  //decompressed on the way in.
  private static (Dictionary<ushort, (string Name, Dictionary<ushort, string> Products)>, string?) Parse(Func<Stream> open, string name, bool quiet = true)
  {
    var vendorsInFile = new Dictionary<ushort, (string, Dictionary<ushort, string>)>();
    string? fileVersion = null;
    try
    {
      using var raw = open();
      using Stream decoded = name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
        ? new GZipStream(raw, CompressionMode.Decompress) : raw;
      using var reader = new StreamReader(decoded);
      Dictionary<ushort, string>? products = null;
      while (reader.ReadLine() is { } line)
      {
        if (line.StartsWith("# Version:", StringComparison.Ordinal)) fileVersion = line[10..].Trim();
        if (line.Length < 7 || line[0] == '#') continue;
        if (line.StartsWith("C ", StringComparison.Ordinal)) break;
        if (line[0] != '\t' && Id(line, 0) is { } vid)
        {
          vendorsInFile[vid] = (line[6..].Trim(), products = new Dictionary<ushort, string>());
        }
        else if (line[0] == '\t' && line.Length > 7 && line[1] != '\t' && products is not null && Id(line, 1) is { } pid)
        {
          products[pid] = line[7..].Trim();
        }
      }
    }
    catch (Exception ex) when (quiet && ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
    return (vendorsInFile, vendorsInFile.Count > 0 ? fileVersion : null);
  }

  private static ushort? Id(string line, int start) =>
    line.Length >= start + 6 && line[start + 4] == ' ' && ushort.TryParse(line.AsSpan(start, 4), NumberStyles.HexNumber, null, out var id)
      ? id : null;
}
