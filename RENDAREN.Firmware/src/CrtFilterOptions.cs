/*
 * Holds the CRT filter settings and persists them as JSON in the user's roaming application data,
 * where a missing or unreadable file reads as the filter being off. It also carries small parts of
 * the retro setup view, which turns the options into frame options and opens a font chooser popup,
 * and of setup navigation.
 */
using System.Text.Json;

namespace RENDAREN.Firmware;

public sealed class CrtFilterOptions
{
    public CrtMode Mode { get; set; } = CrtMode.ColorApertureGrille;
    public float ScanlineIntensity { get; set; } = 0.35f;
    public int ScanlineFrequency { get; set; } = 2;
    public bool EnableRgbNoise { get; set; }
    public float RgbNoiseIntensity { get; set; } = 0.04f;
    public float BloomIntensity { get; set; } = 0.25f;
    public bool EnableCurvature { get; set; }
    public float CurvatureAmount { get; set; } = 0.1f;

    public CrtFilterOptions WithMode(CrtMode mode)
    {
        // Every property is a value type, so the shallow clone is fully independent of the
        // original.
        var copy = (CrtFilterOptions)MemberwiseClone();
        copy.Mode = mode;
        return copy;
    }
}

/// <summary>The CRT options of the setup view, kept per user; null when the filter is off.</summary>
public static class CrtSettings
{
    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RENDAREN", "firmware-crt.json");

    public static CrtFilterOptions? Load()
    {
        // A missing, unreadable or malformed file gives null, the same result as a saved "null"
        // for a disabled filter.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<CrtFilterOptions>(File.ReadAllText(FilePath)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Save(CrtFilterOptions? options)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Saving null writes "null", which Load reads back as null. Write errors are
            // swallowed, so a failed save only loses the setting.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

public sealed partial class RetroSetupView
{
    private sealed partial record CrtFrameOptions
    {
        public static CrtFrameOptions From(CrtFilterOptions o) => new(o.Mode, o.ScanlineIntensity, o.ScanlineFrequency,
            o.EnableRgbNoise, o.RgbNoiseIntensity, o.BloomIntensity, o.EnableCurvature, o.CurvatureAmount);
    }

    /// <summary>
    /// The current font group is preselected. If it is not in the list, FindIndex gives -1 and the
    /// first entry is selected instead. Invalidate repaints the canvas so the popup appears.
    /// </summary>
    private void ShowFontPopup()
    {
        var choices = DisplayFontChoices;
        _popup = new RetroPopup
        {
            Title = Strings.RetroSetupView_Font,
            Options = [.. choices.Select(f => f.Name)],
            Selected = Math.Max(0, choices.ToList().FindIndex(f => f.Name == DisplayFontGroup)),
            Confirm = i => SetDisplayFontGroup(choices[i].Name)
        };
        _canvas.Invalidate();
    }
}

internal sealed partial class SetupNavigation
{
    // Adjacent texts of one prompt whose conditions can't be resolved offline: only one of them shows on the machine.
    private static bool AreUnresolvedAlternatives(SetupPresentationEntry entry, SetupPresentationEntry next) =>
        entry.Setting.Kind == RENDAREN.Firmware.Core.Machine.SettingKind.String && next.Setting.Kind == entry.Setting.Kind
        && entry.State.HasUnknownConditions && next.State.HasUnknownConditions
        && string.Equals(entry.Setting.Prompt, next.Setting.Prompt, StringComparison.Ordinal);
}
