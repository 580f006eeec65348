using System.Buffers.Binary;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Hii.Strings;

namespace RENDAREN.Firmware.Core.Sources;

public sealed record AmiSetupHandle(int Index, Guid FormSetGuid, ushort Class, ushort SubClass);

public sealed record AmiSetupData(IReadOnlyList<AmiSetupHandle> Handles);

/// <summary>
/// AMI setup data as this reader defines it, the body of a FREEFORM_SUBTYPE_GUID section: the subtype GUID, "$SPF", uint32 handle count,
/// then per handle the formset GUID, class and subclass (uint16 each).
/// </summary>
public static class AmiSetupDataParser
{
    public static readonly Guid SubtypeGuid = new("FE612B72-203C-47B1-8560-A66D946EB371");
    private static readonly byte[] Signature = "$SPF"u8.ToArray();

    public static bool LooksLikeSetupData(byte[] data) =>
        data.Length >= 24 && new Guid(data.AsSpan(0, 16).ToArray()) == SubtypeGuid && data.AsSpan(16, 4).SequenceEqual(Signature);

    public static AmiSetupData? TryParse(byte[] data, out string error)
    {
        error = "";
        if (!LooksLikeSetupData(data)) { error = "no setup data signature"; return null; }
        var count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(20));
        if (count == 0 || count > (data.Length - 24) / 20) { error = $"handle count {count} does not fit {data.Length} bytes"; return null; }
        var handles = Enumerable.Range(0, (int)count).Select(i => 24 + i * 20).Select((at, i) => new AmiSetupHandle(i, new Guid(data.AsSpan(at, 16).ToArray()),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 16)), BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 18)))).ToArray();
        if (handles.Select(x => x.FormSetGuid).Distinct().Count() != handles.Length) { error = "a formset GUID repeats"; return null; }
        return new AmiSetupData(handles);
    }
}

/// <summary>One formset of an HII package stream, with the stream it came from.</summary>
public sealed record IfrFormPackage(string Label, FirmwareSetupFormSet FormSet)
{
    public static IEnumerable<IfrFormPackage> FromPackageStream(byte[] stream, string label)
    {
        var packages = HiiPackageListParser.ParsePackages(stream);
        var strings = packages.Where(x => x.Header.Type == HiiPackageType.Strings).Select(x => HiiStringPackageParser.Parse(x.Data)).ToArray();
        var elements = packages.Where(x => x.Header.Type == HiiPackageType.Forms).SelectMany(x => IfrSemanticDecoder.Decode(IfrParser.Parse(x.Data)));
        return FirmwareSetupModelBuilder.Build(elements, strings).FormSets.Select(x => new IfrFormPackage(label, x)).ToArray();
    }
}

public sealed record AmiTseMenuEntry(int Offset, Guid FormSetGuid, ushort FormId);

/// <summary>The top-level menu table of the setup browser: records of a formset GUID followed by the form id (uint16), at a fixed stride.</summary>
public static class AmiTseMenuTable
{
    public static IReadOnlyList<AmiTseMenuEntry> Find(byte[] pe, Guid[] formSets)
    {
        var entries = new List<AmiTseMenuEntry>();
        foreach (var guid in formSets.Distinct())
        {
            var pattern = guid.ToByteArray();
            for (var from = 0; from <= pe.Length - 18;)
            {
                var i = pe.AsSpan(from, pe.Length - from - 2).IndexOf(pattern);
                if (i < 0) break;
                entries.Add(new AmiTseMenuEntry(from + i, guid, BinaryPrimitives.ReadUInt16LittleEndian(pe.AsSpan(from + i + 16))));
                from += i + 1;
            }
        }
        return [.. entries.OrderBy(x => x.Offset)];
    }

    /// <summary>True when at least two entries stand at one stride one after another, all of the setup data's formsets.</summary>
    public static bool HasMenuRun(IReadOnlyList<AmiTseMenuEntry> entries, AmiSetupData setupData) => Run(entries, setupData).Count >= 2;

    internal static IReadOnlyList<AmiTseMenuEntry> Run(IReadOnlyList<AmiTseMenuEntry> entries, AmiSetupData setupData)
    {
        var known = entries.Where(x => setupData.Handles.Any(h => h.FormSetGuid == x.FormSetGuid)).ToArray();
        IReadOnlyList<AmiTseMenuEntry> best = [];
        for (var i = 0; i + 1 < known.Length; i++)
        {
            var stride = known[i + 1].Offset - known[i].Offset;
            if (stride < 18 || stride > 64) continue;
            var run = known.Skip(i).TakeWhile((x, k) => x.Offset == known[i].Offset + k * stride).ToArray();
            if (run.Length > best.Count) best = run;
        }
        return best;
    }
}

public sealed record AmiMenuTab(string Association, Guid FormSetGuid, ushort FormId, string Title, string Detail);

public sealed record AmiMenuReport(IReadOnlyList<AmiMenuTab> TopLevelMenu, IReadOnlyDictionary<string, int> Counts);

/// <summary>Resolves the menu's tabs (or, without a menu table, the setup data's handles) to IFR forms and their titles.</summary>
public static class AmiMenuCorrelator
{
    public static AmiMenuReport Correlate(AmiSetupData setupData, IReadOnlyList<AmiTseMenuEntry> menu, IReadOnlyList<IfrFormPackage> packages)
    {
        var run = AmiTseMenuTable.Run(menu, setupData);
        var tabs = (run.Count >= 2
            ? run.Select(x => (Source: "Menu", x.FormSetGuid, FormId: (ushort?)x.FormId))
            : setupData.Handles.Select(x => (Source: "SetupData", x.FormSetGuid, FormId: (ushort?)null))).Select(tab =>
        {
            var package = packages.FirstOrDefault(p => p.FormSet.Guid == tab.FormSetGuid);
            if (package is null) return new AmiMenuTab("Unresolved", tab.FormSetGuid, tab.FormId ?? 0, "", "no IFR formset with this GUID");
            var form = tab.FormId is { } id ? package.FormSet.Forms.FirstOrDefault(f => f.FormId == id) : package.FormSet.Forms.FirstOrDefault();
            return form is null
                ? new AmiMenuTab("FormSetOnly", tab.FormSetGuid, tab.FormId ?? 0, package.FormSet.Title, $"form 0x{tab.FormId:X4} not in {package.Label}")
                : new AmiMenuTab(tab.Source, tab.FormSetGuid, form.FormId, form.Title, package.Label);
        }).ToArray();
        return new AmiMenuReport(tabs, new Dictionary<string, int>
        {
            ["handles"] = setupData.Handles.Count, ["menuEntries"] = run.Count, ["formSets"] = packages.Count,
            ["resolved"] = tabs.Count(x => x.Association is "Menu" or "SetupData"), ["unresolved"] = tabs.Count(x => x.Association is "Unresolved" or "FormSetOnly"),
        });
    }
}
