/*
 * Turns property/value rows for one memory module into a display model. It looks up capacity,
 * memory technology, form factor and slot by property name and joins the recognized parts into a
 * caption. It also maps the technology and form to enum values.
 */
using System.Linq;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

internal static class MemoryModulePresentation
{
    internal static RendarenMemoryModule Create(System.Collections.Generic.IEnumerable<InformationRow> rows)
    {
        // The first row with a matching property wins, and a missing row yields an empty string,
        // which the Where filters below drop. For example, capacity "16 GB", technology "DDR4" and
        // form "Other" give the text "16 GB  ·  DDR4".
        string Value(string property)
            => rows.FirstOrDefault(row => row.Property == property)?.Value ?? "";

        string technology = Value(Strings.MemoryTechnology);
        // When the primary value is missing or unrecognized, the legacy row's value replaces it
        // even if that is also unrecognized. An unrecognized value then stays out of the caption
        // and maps to Unknown.
        if (!Known(technology))
            technology = Value(Strings.LegacyMemoryTechnology);
        string form = Value(Strings.MemoryFormFactor);
        string text = string.Join("  ·  ", new[]
        {
            Value(Strings.Capacity),
            Known(technology) ? technology : "",
            form is "DIMM" or "SO-DIMM" ? form : ""
        }.Where(s => s.Length > 0));

        return new RendarenMemoryModule
        {
            ModuleForm = form switch
            {
                "DIMM" => MemoryModuleForm.Dimm,
                "SO-DIMM" => MemoryModuleForm.SoDimm,
                _ => MemoryModuleForm.Generic
            },
            Technology = technology switch
            {
                "DDR3" => MemoryModuleTechnology.Ddr3,
                "DDR4" => MemoryModuleTechnology.Ddr4,
                "DDR5" => MemoryModuleTechnology.Ddr5,
                _ => MemoryModuleTechnology.Unknown
            },
            Text = text,
            AccessibleName = string.Join("  ", new[] { Value(Strings.Slot), text }.Where(s => s.Length > 0))
        };
    }

    /// <summary>
    /// LPDDR names count as known, so they appear in the caption, but the Technology switch above
    /// maps them to Unknown.
    /// </summary>
    private static bool Known(string type) => type switch
    {
        "DDR" or "DDR2" or "DDR3" or "DDR4" or "DDR5"
            or "LPDDR" or "LPDDR2" or "LPDDR3" or "LPDDR4" or "LPDDR5" => true,
        _ => false
    };
}
