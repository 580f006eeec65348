using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

internal enum CacheType { Unified, Instruction, Data }

/// <summary>One processor cache level as the "cpu" category reports it (size in KiB, as text).</summary>
internal sealed record CpuCache(int Level, CacheType Type, string? SizeKib)
{
    public static IReadOnlyList<CpuCache> From(InformationResult result) =>
        new[] { (2, Strings.L2CacheKiB), (3, Strings.L3CacheKiB) }
            .Select(c => (c.Item1, Value: result.Rows.FirstOrDefault(r => r.Property == c.Item2)?.Value))
            .Where(c => !string.IsNullOrWhiteSpace(c.Value) && c.Value != "0")
            .Select(c => new CpuCache(c.Item1, CacheType.Unified, c.Value))
            .ToArray();
}

/// <summary>The CPU dialog's facts, read from the "cpu" category rows; "–" where a row is absent.</summary>
internal sealed class CpuInfoModel(InformationResult result, IReadOnlyList<CpuCache> caches)
{
    string ValueOf(string property) => result.Rows.FirstOrDefault(r => r.Property == property)?.Value is { Length: > 0 } value ? value : "–";

    public string Name => ValueOf(Strings.Name);
    public string Vendor => ValueOf(Strings.Manufacturer);
    public string Manufacturer => ValueOf(Strings.Manufacturer);
    public string Architecture => ValueOf(Strings.Architecture);
    public string Cores => ValueOf(Strings.Cores) + " / " + ValueOf(Strings.LogicalProcessors);
    public string MaxClock => ValueOf(Strings.MaximumClockMHz) is "–" ? "–" : ValueOf(Strings.MaximumClockMHz) + " MHz";
    public string Cache => caches.Count == 0 ? "–" : string.Join(" · ", caches.Select(c => "L" + c.Level + " " + c.SizeKib + " KiB"));
    public string VoltageSummary => CpuInfoForm.FormatVoltages(result.Rows.Where(r => r.Property == Strings.CoreVoltage).Select(r => r.Value));
    public string ProcessorType => ValueOf(Strings.Description);
    public string Model => ValueOf(Strings.CpuFamily);
    public string Physical => ValueOf(Strings.Socket);
    public string Interface => ValueOf(Strings.SocketType);
}

internal static class Cpu
{
    /// <summary>True when a "flag" row of the result names the feature.</summary>
    public static bool Supports(InformationResult result, string feature) =>
        result.Rows.Any(r => string.Equals(r.Property, "flag", StringComparison.OrdinalIgnoreCase) &&
            r.Value.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries).Contains(feature, StringComparer.OrdinalIgnoreCase));
}

/// <summary>A small caption-over-value tile in the CPU dialog's fact flows.</summary>
internal sealed class CpuFactTile : Panel
{
    readonly Label caption = new() { Dock = DockStyle.Top, AutoSize = true, Font = new Font(SystemFonts.DefaultFont.FontFamily, 7f) };
    readonly Label value = new() { Dock = DockStyle.Fill, AutoEllipsis = true, Font = new Font(SystemFonts.DefaultFont.FontFamily, 9.5f, FontStyle.Bold) };

    public CpuFactTile()
    {
        Controls.Add(value);
        Controls.Add(caption);
    }

    public string Caption { get => caption.Text; set => caption.Text = value.ToUpperInvariant(); }
    public string Value { get => value.Text; set => this.value.Text = value; }
}
