/*
 * Turns processor socket identifiers into descriptive records. FromUpgrade maps a numeric code,
 * given as text, to a socket name. Find and Describe turn a name into a CpuSocketDefinition with
 * family, contact style, package shape, pin count, example processor and vendor. The catalog in
 * All is built once, on first use of the class, by passing every name FromUpgrade can produce plus
 * a fixed list of extra names through Define. Describe also uses Define for names outside the
 * catalog, so a name gets the same record on either path.
 */
using RENDAREN.UI.WinForms;
using System.Text.RegularExpressions;

namespace RENDAREN.MSInfo;

internal static class CpuSocketCatalog
{
    /// <summary>
    /// Filled by Build during type initialization. Entries are sorted ignoring case, and no two Ids
    /// differ only by case.
    /// </summary>
    internal static IReadOnlyList<CpuSocketDefinition> All { get; } = Build();

    /// <summary>
    /// The text must parse as a ushort. Text that does not parse, or a code with no entry, gives an
    /// empty string, which Build filters out. For example "15" is 0x0F and maps to "478", and "74"
    /// is 0x4A and maps to "SP5".
    /// </summary>
    internal static string FromUpgrade(string raw) => ushort.TryParse(raw, out var code) ? code switch
    {
        0x08 => "Slot 1", 0x09 => "Slot 2", 0x0B => "Slot A", 0x0A => "370",
        0x0D => "423", 0x0E => "A", 0x0F => "478", 0x10 => "754", 0x11 => "940", 0x12 => "939",
        0x13 => "MPGA604", 0x14 => "LGA771", 0x15 => "LGA775", 0x17 => "AM2", 0x19 => "LGA1366",
        0x1B => "AM3", 0x1D => "LGA1156", 0x1E => "LGA1567", 0x1F => "PGA988A", 0x20 => "BGA1288",
        0x21 => "RPGA988B", 0x22 => "BGA1023", 0x23 => "BGA1224", 0x24 => "LGA1155", 0x25 => "LGA1356",
        0x26 => "LGA2011", 0x29 => "FM1", 0x2A => "FM2", 0x2B => "LGA2011-3", 0x2C => "LGA1356-3",
        0x2D => "LGA1150", 0x2E => "BGA1168", 0x2F => "BGA1234", 0x30 => "BGA1364", 0x31 => "AM4",
        0x32 => "LGA1151", 0x33 => "BGA1356", 0x34 => "BGA1440", 0x35 => "BGA1515", 0x36 => "LGA3647-1",
        0x37 => "SP3", 0x38 => "sTR4", 0x39 => "LGA2066", 0x3A => "BGA1392", 0x3B => "BGA1510",
        0x3C => "BGA1528", 0x3D => "LGA4189", 0x3E => "LGA1200", 0x3F => "LGA4677", 0x40 => "LGA1700",
        0x41 => "BGA1744", 0x42 => "BGA1781", 0x43 => "BGA1211", 0x44 => "BGA2422", 0x45 => "LGA1211",
        0x46 => "LGA2422", 0x47 => "LGA5773", 0x48 => "BGA5773", 0x49 => "AM5", 0x4A => "SP5",
        0x4B => "SP6", 0x4C => "BGA883", 0x4D => "BGA1190", 0x4E => "BGA4129", 0x4F => "LGA4710",
        0x50 => "LGA7529", 0x51 => "BGA1964", 0x52 => "BGA1792", 0x53 => "BGA2049", 0x54 => "BGA2551",
        0x55 => "LGA1851", 0x56 => "BGA2114", 0x57 => "BGA2833", _ => "",
    } : "";

    /// <summary>
    /// Matches ignoring case, so "am5" finds the "AM5" entry. Returns null when the name is not
    /// catalogued, including for an empty name, since no entry has an empty Id.
    /// </summary>
    internal static CpuSocketDefinition? Find(string id) => All.FirstOrDefault(d => d.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An empty id gives a placeholder with an empty Id. Any other id gets its catalog record or a
    /// fresh Define result, which is not added to All. An unknown name such as "Socket X" therefore
    /// comes back with family "Unknown" and its own Id.
    /// </summary>
    internal static CpuSocketDefinition Describe(string id) => id.Length == 0
        ? new("", "Unknown", CpuContactStyle.Unknown, CpuPackageShape.Unknown, 0, "Processor", "")
        : Find(id) ?? Define(id);

    /// <summary>
    /// Walks codes 0 to 255 so that every name in the code table is included without repeating it.
    /// Distinct then drops the extras "Slot 1", "Slot 2" and "Slot A", which the table already
    /// yields.
    /// </summary>
    private static IReadOnlyList<CpuSocketDefinition> Build() => [.. Enumerable.Range(0, 256).Select(code => FromUpgrade(code.ToString())).Where(id => id.Length > 0)
        .Concat(["7", "AM2+", "AM3+", "FM2+", "sTRX4", "sWRX8", "sTR5", "SP3r2", "SP3r3", "SP3r4",
            "PAC418", "PAC611", "LGA1248", "LGA3647-0", "LGA4189-4", "LGA4189-5", "LGA4710-1", "LGA4710-2", "LGA7529-1",
            "LGA2011-0", "Slot 1", "Slot 2", "Slot A", "FP6", "FP7", "FP8"])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
        .Select(Define)];

    /// <summary>
    /// Every branch returns, so test order decides the result. Narrow names such as LGA1248,
    /// LGA7529 and LGA1700 are tested before the general "LGA" prefix, and the "PGA" substring test
    /// comes near the end.
    /// </summary>
    private static CpuSocketDefinition Define(string id)
    {
        var upper = id.ToUpperInvariant();
        // Takes the digits right after an LGA, BGA, PGA, MPGA or RPGA prefix: "LGA2011-3" gives
        // 2011 and "RPGA988B" gives 988. Without such a prefix, as in "AM4" or "478", the group is
        // empty, parsing fails and pins is 0.
        var pins = int.TryParse(Regex.Match(upper, @"^(?:LGA|BGA|[MR]?PGA)(\d+)").Groups[1].Value, out var number) ? number : 0;
        // Stamps the caller's original id, not the upper-cased copy, on every record. Its pins
        // parameter shadows the parsed value, so each branch chooses a fixed count, the parsed
        // count or 0.
        CpuSocketDefinition D(string family, CpuContactStyle contacts, CpuPackageShape shape, int pins, string example, string vendor) =>
            new(id, family, contacts, shape, pins, example, vendor);

        if (upper == "AM5") return D("Ryzen / AM5", CpuContactStyle.SurfaceContacts, CpuPackageShape.NotchedQuad, 1718, "AMD Ryzen 9 7950X", "AMD");
        if (upper == "AM4") return D("Ryzen / AM4", CpuContactStyle.PinRows, CpuPackageShape.Am4Grid, 1331, "AMD Ryzen 7 5800X", "AMD");
        if (upper is "SP3" or "SP5" or "SP6") return D("EPYC", CpuContactStyle.SurfaceContacts,
            upper == "SP3" ? CpuPackageShape.EpycSp3 : upper == "SP5" ? CpuPackageShape.EpycSp5 : CpuPackageShape.EpycSp6,
            upper == "SP3" ? 4094 : upper == "SP5" ? 6096 : 4844,
            upper == "SP3" ? "AMD EPYC 7742" : upper == "SP5" ? "AMD EPYC 9654" : "AMD EPYC 8534P", "AMD");
        if (upper is "STR4" or "STR5" or "STRX4" or "SP3R2" or "SP3R3" or "SP3R4" or "SWRX8") return D("Ryzen Threadripper", CpuContactStyle.SurfaceContacts,
            CpuPackageShape.ThreadripperH, upper == "STR5" ? 4844 : 4094,
            upper == "STR5" ? "AMD Ryzen Threadripper 7980X" : upper is "SWRX8" or "SP3R4" ? "AMD Ryzen Threadripper PRO 5995WX" : upper is "STRX4" or "SP3R3" ? "AMD Ryzen Threadripper 3970X" : "AMD Ryzen Threadripper 1950X", "AMD");
        if (upper.StartsWith("LGA1248", StringComparison.Ordinal)) return D("Itanium 9300-9700", CpuContactStyle.SurfaceContacts, CpuPackageShape.ItaniumLga, 1248, "Intel Itanium 9750", "Intel");
        if (upper is "PAC418" or "PAC611") return D(upper == "PAC418" ? "Itanium / PAC418" : "Itanium 2 / PAC611", CpuContactStyle.PinRows,
            upper == "PAC418" ? CpuPackageShape.Pac418 : CpuPackageShape.Pac611, upper == "PAC418" ? 418 : 611,
            upper == "PAC418" ? "Intel Itanium 800 MHz" : "Intel Itanium 2 1.6 GHz", "Intel");
        if (upper.StartsWith("LGA7529", StringComparison.Ordinal)) return D("Xeon 6 / 6900", CpuContactStyle.SurfaceContacts, CpuPackageShape.LgaXeon6, pins, "Intel Xeon 6", "Intel");
        if (upper.StartsWith("LGA4710", StringComparison.Ordinal) || upper.StartsWith("LGA4677", StringComparison.Ordinal)) return D("Xeon Scalable / Xeon 6", CpuContactStyle.SurfaceContacts, CpuPackageShape.LgaXeon, pins, upper.StartsWith("LGA4710", StringComparison.Ordinal) ? "Intel Xeon 6" : "Intel Xeon Platinum", "Intel");
        if (upper.StartsWith("LGA3647", StringComparison.Ordinal) || upper.StartsWith("LGA4189", StringComparison.Ordinal)) return D("Xeon Scalable", CpuContactStyle.SurfaceContacts, CpuPackageShape.LgaXeon3647, pins, "Intel Xeon Gold", "Intel");
        if (upper is "LGA1700" or "LGA1851") return D("Core / Core Ultra", CpuContactStyle.SurfaceContacts, CpuPackageShape.LgaSquare, pins, upper == "LGA1700" ? "Intel Core i9-13900K" : "Intel Core Ultra 9 285K", "Intel");
        // Catches LGA names not matched above. Names in the listed set get an Intel family,
        // example and vendor. Others, such as "LGA1211" or "LGA5773", get a generic family and an
        // empty vendor. Both keep the parsed pin count.
        if (upper.StartsWith("LGA", StringComparison.Ordinal)) return D(upper is "LGA771" or "LGA775" or "LGA1150" or "LGA1151" or "LGA1155" or "LGA1156" or "LGA1200" or "LGA1356" or "LGA1366" or "LGA1567" or "LGA2011" or "LGA2066" or "LGA1356-3" or "LGA2011-0" or "LGA2011-3" ? "Core / Xeon LGA" : "Generic LGA reference", CpuContactStyle.SurfaceContacts,
            CpuPackageShape.LgaGrid, pins,
            upper is "LGA771" or "LGA775" or "LGA1150" or "LGA1151" or "LGA1155" or "LGA1156" or "LGA1200" or "LGA1356" or "LGA1366" or "LGA1567" or "LGA2011" or "LGA2066" or "LGA1356-3" or "LGA2011-0" or "LGA2011-3" ? "Intel Xeon" : "LGA package reference",
            upper is "LGA771" or "LGA775" or "LGA1150" or "LGA1151" or "LGA1155" or "LGA1156" or "LGA1200" or "LGA1356" or "LGA1366" or "LGA1567" or "LGA2011" or "LGA2066" or "LGA1356-3" or "LGA2011-0" or "LGA2011-3" ? "Intel" : "");
        // FP names have no BGA prefix, so they get 0 pins. The vendor is AMD for FP names, Intel
        // only for BGA1440 and empty for every other BGA name.
        if (upper.StartsWith("BGA", StringComparison.Ordinal) || upper is "FP6" or "FP7" or "FP8") return D("Mobile / embedded BGA", CpuContactStyle.Soldered, CpuPackageShape.BgaCorners, pins,
            upper.StartsWith("FP", StringComparison.Ordinal) ? "AMD Ryzen Embedded" : upper == "BGA1440" ? "Intel Core Mobile" : "BGA package reference",
            upper.StartsWith("FP", StringComparison.Ordinal) ? "AMD" : upper == "BGA1440" ? "Intel" : "");
        if (upper.StartsWith("SLOT", StringComparison.Ordinal)) return D("Processor cartridge", CpuContactStyle.EdgeConnector, CpuPackageShape.EdgeCartridge, 0,
            upper == "SLOT A" ? "AMD Athlon" : "Intel Pentium II", upper == "SLOT A" ? "AMD" : "Intel");
        if (upper is "AM2" or "FM2" or "AM3" or "FM1" or "754" or "939" or "940" or "AM2+" or "AM3+" or "FM2+") return D("Athlon / Phenom / A-Series", CpuContactStyle.PinRows, CpuPackageShape.SquareGrid, 0,
            upper.StartsWith("FM", StringComparison.Ordinal) ? "AMD A-Series" : upper.StartsWith("AM3", StringComparison.Ordinal) ? "AMD Phenom II" : "AMD Athlon 64", "AMD");
        if (upper is "7" or "370" or "A") return D("Legacy PGA / exposed die", CpuContactStyle.PinRows, CpuPackageShape.Oval, 0,
            upper == "A" ? "AMD Athlon XP" : upper == "370" ? "Intel Pentium III" : "Intel Pentium", upper == "A" ? "AMD" : "Intel");
        // Takes "423", "478" and any remaining name containing PGA, such as "MPGA604". "423" and
        // "478" get 0 pins because the pin-count pattern needs a prefix.
        if (upper is "423" or "478" || upper.Contains("PGA", StringComparison.Ordinal)) return D("Legacy / mobile PGA", CpuContactStyle.PinRows, CpuPackageShape.SquareGrid, pins,
            upper is "423" or "478" ? "Intel Pentium 4" : "Intel Xeon", "Intel");

        return D("Unknown", CpuContactStyle.Unknown, CpuPackageShape.Unknown, 0, "Processor", "");
    }
}
