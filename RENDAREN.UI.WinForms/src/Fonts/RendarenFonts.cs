/*
 * Lets the user choose fonts and remembers the choice. A catalog lists either installed families
 * or font files packed in a zip resource, and Open turns a choice into a face. Open tries the pack
 * first, extracting files to a temp folder and loading them privately, then the choice's installed
 * family, then the first installed family of any choice, and finally the generic monospace family.
 * A face owns its private collection and is disposed once fonts are made from it. Preferences keep
 * choices by key in fonts.json beside the settings file, and the picker dialog previews a face and
 * size.
 */
using System.Drawing.Text;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;

namespace RENDAREN.UI.WinForms.Fonts;

/// <summary>The ANSI colours <see cref="RendarenTerminal.Colored"/> writes; Black to White are SGR 30-37, the bright ones 90-97.</summary>
public enum TerminalColor
{
    /// <summary>
    /// Values run from Black 0 to BrightWhite 15, so with the summary's codes Red 1 maps to 31 and
    /// BrightRed 9 to 91.
    /// </summary>
    Default = -1,
    Black, Red, Green, Yellow, Blue, Magenta, Cyan, White,
    BrightBlack, BrightRed, BrightGreen, BrightYellow, BrightBlue, BrightMagenta, BrightCyan, BrightWhite,
}

/// <summary>A chosen font and point size, remembered per use.</summary>
public sealed record RendarenFontPreference(string Id, float Size);

/// <summary>Font choices remembered in fonts.json beside the RENDAREN settings.</summary>
public static class RendarenFontPreferences
{
    /// <summary>
    /// Placed in the settings path's directory, or in the working directory when that path has
    /// none.
    /// </summary>
    private static string File => Path.Combine(Path.GetDirectoryName(Theming.ThemeResolver.SettingsPath) ?? ".", "fonts.json");

    /// <summary>
    /// A stored entry is used only with a non-empty Id and a positive Size; a missing, unreadable
    /// or invalid entry gives the fallback.
    /// </summary>
    public static RendarenFontPreference Load(string key, RendarenFontPreference fallback) =>
        Read().TryGetValue(key, out var stored) && stored is { Id.Length: > 0, Size: > 0 } ? stored : fallback;

    public static void Save(string key, RendarenFontPreference preference)
    {
        // Rewrites the whole map, so the other keys are read back first and survive saving one of
        // them.
        var all = Read();
        all[key] = preference;
        try
        {
            // IO and permission failures are swallowed, so a preference that cannot be written is
            // lost without notice.
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(all));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static Dictionary<string, RendarenFontPreference> Read()
    {
        try
        {
            // A missing file, an unreadable file, malformed JSON or a null document each give an
            // empty map.
            return System.IO.File.Exists(File)
                ? JsonSerializer.Deserialize<Dictionary<string, RendarenFontPreference>>(System.IO.File.ReadAllText(File)) ?? new()
                : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
}

/// <summary>An opened font: an installed family, or the files of a font pack loaded privately.</summary>
public sealed class RendarenFontFace : IDisposable
{
    /// <summary>
    /// Set only for pack fonts; Dispose releases only this collection, never the family.
    /// </summary>
    private readonly PrivateFontCollection? collection;
    private readonly FontFamily family;

    internal RendarenFontFace(FontFamily family, PrivateFontCollection? collection = null)
    {
        this.family = family;
        this.collection = collection;
    }

    /// <summary>
    /// Falls back to Regular when the family lacks the requested style, since GDI+ refuses to build
    /// a Font in a style the family lacks.
    /// </summary>
    public Font CreateFont(float size, FontStyle style, GraphicsUnit unit) =>
        new(family, size, family.IsStyleAvailable(style) ? style : FontStyle.Regular, unit);

    public void Dispose() => collection?.Dispose();
}

/// <summary>
/// The fonts offered for a use: installed families, or a pack of font files kept as a zip resource with a
/// JSON catalog of <see cref="RendarenFontChoice"/>. A choice that cannot be had opens as the system monospace font.
/// </summary>
public sealed class RendarenFontCatalog
{
    private readonly Assembly? assembly;
    private readonly string? pack;

    /// <summary>Monospace families for terminals; the first that is installed stands in for a missing one.</summary>
    public static RendarenFontCatalog Terminal { get; } = new([.. new[] { "Cascadia Mono", "Consolas", "Lucida Console", "Courier New", "DejaVu Sans Mono", "Liberation Mono" }
        .Select(name => new RendarenFontChoice(name, name, name, "Monospace", []))]);

    /// <summary>
    /// Used by Terminal: with no assembly or pack, Open goes straight to installed families.
    /// </summary>
    private RendarenFontCatalog(IReadOnlyList<RendarenFontChoice> choices) => Choices = choices;

    /// <summary>A catalog of the font files in <paramref name="pack"/> described by <paramref name="catalog"/>; with
    /// <paramref name="installed"/>, installed families of the same names are used where the pack lacks a file.</summary>
    public RendarenFontCatalog(Assembly assembly, string pack, string catalog, bool installed)
    {
        this.assembly = assembly;
        this.pack = pack;
        Installed = installed;
        // A missing catalog resource or a null JSON document leaves the catalog empty; property
        // names match without regard to case.
        using var stream = assembly.GetManifestResourceStream(catalog);
        Choices = stream is null ? [] : JsonSerializer.Deserialize<RendarenFontChoice[]>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
    }

    public IReadOnlyList<RendarenFontChoice> Choices { get; }

    /// <summary>
    /// The initializer leaves Terminal with installed families allowed; the public constructor
    /// overwrites it with its argument.
    /// </summary>
    private bool Installed { get; } = true;

    /// <summary>
    /// &amp;&amp; binds tighter than ||: a choice is available when it lists files and the pack
    /// resource exists, or when installed families are allowed and its family is installed. Only
    /// the pack's presence is checked, not the files inside it.
    /// </summary>
    public bool IsAvailable(RendarenFontChoice choice) =>
        choice.Files.Length > 0 && assembly?.GetManifestResourceInfo(pack!) is not null || Installed && IsInstalled(choice.Family);

    public RendarenFontFace Open(string id)
    {
        // An unknown id leaves choice null, which skips the pack and goes to the installed
        // fallback.
        var choice = Choices.FirstOrDefault(c => c.Id == id);
        if (choice is { Files.Length: > 0 } && pack is not null && assembly?.GetManifestResourceStream(pack) is { } stream)
        {
            using (stream)
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                var collection = new PrivateFontCollection();
                foreach (var name in choice.Files)
                {
                    if (zip.GetEntry(name) is not { } entry) continue;
                    // Files go by bare file name into one shared temp folder, and an entry missing
                    // from the zip is skipped.
                    var file = Path.Combine(Path.GetTempPath(), "rendaren-fonts", Path.GetFileName(name));
                    Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                    // An existing file is kept, not overwritten, so later opens reuse the first
                    // extraction.
                    if (!System.IO.File.Exists(file)) entry.ExtractToFile(file);
                    collection.AddFontFile(file);
                }
                // The face takes ownership of the collection; if no file produced a family, the
                // collection is disposed here and the installed fallback runs.
                if (collection.Families.Length > 0) return new RendarenFontFace(collection.Families[0], collection);
                collection.Dispose();
            }
        }
        // With Cascadia Mono missing but Consolas installed, opening Cascadia Mono from Terminal
        // yields Consolas.
        var family = choice is not null && IsInstalled(choice.Family) ? choice.Family
            : Choices.Select(c => c.Family).FirstOrDefault(IsInstalled);
        return new RendarenFontFace(family is null ? FontFamily.GenericMonospace : new FontFamily(family));
    }

    private static bool IsInstalled(string family)
    {
        // Lists the installed fonts again on every call and compares names without regard to case.
        using var fonts = new InstalledFontCollection();
        return fonts.Families.Any(f => string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Picks a font of a catalog and a point size.</summary>
public sealed class RendarenFontPickerDialog : RendarenDialog
{
    private readonly ListBox fonts = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly NumericUpDown size = new() { Dock = DockStyle.Bottom, Minimum = 6, Maximum = 72, DecimalPlaces = 0 };

    public RendarenFontPickerDialog(RendarenFontCatalog catalog, string fontId, float fontSize, bool includeUnavailable, string? sample, bool pixels)
    {
        // The title reuses the font menu text without its ellipsis.
        Text = UiStrings.Font_Menu.Replace("...", "");
        ClientSize = new Size(360, 320);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        // Unavailable choices are hidden unless asked for; the given id selects its entry, or the
        // first entry when the id is not listed.
        var choices = catalog.Choices.Where(c => includeUnavailable || catalog.IsAvailable(c)).ToArray();
        fonts.DisplayMember = nameof(RendarenFontChoice.Name);
        fonts.Items.AddRange(choices);
        fonts.SelectedItem = choices.FirstOrDefault(c => c.Id == fontId) ?? choices.FirstOrDefault();
        // Clamped because NumericUpDown throws for a value outside its range; 5.5 becomes 6.
        size.Value = (decimal)Math.Clamp(fontSize, 6f, 72f);
        var preview = new Label { Dock = DockStyle.Bottom, Height = 48, Text = sample ?? "AaBbYyZz 0123456789", TextAlign = ContentAlignment.MiddleCenter };
        // Rebuilds the preview font from a newly opened face on each selection or size change; the
        // pixels flag chooses pixel units instead of points.
        void Preview()
        {
            if (fonts.SelectedItem is not RendarenFontChoice choice) return;
            using var face = catalog.Open(choice.Id);
            preview.Font = face.CreateFont((float)size.Value, FontStyle.Regular, pixels ? GraphicsUnit.Pixel : GraphicsUnit.Point);
        }
        fonts.SelectedIndexChanged += (_, _) => Preview();
        size.ValueChanged += (_, _) => Preview();
        var ok = new RendarenButton { Text = UiStrings.Message_OK, DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new RendarenButton { Text = UiStrings.Message_Cancel, DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([cancel, ok]);
        Controls.AddRange([fonts, preview, size, buttons]);
        AcceptButton = ok;
        CancelButton = cancel;
        // Runs once here so the preview shows the initial selection before any change.
        Preview();
    }

    /// <summary>
    /// Empty when nothing is selected, as with an empty catalog.
    /// </summary>
    public string SelectedFontId => (fonts.SelectedItem as RendarenFontChoice)?.Id ?? "";

    public float SelectedFontSize => (float)size.Value;
}
