using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
using RENDAREN.UI.WinForms;
using System.Drawing;

namespace RENDAREN.Firmware;

public sealed record RetroSetupColors
{
    public static RetroSetupColors Default { get; } = new();

    public static IReadOnlyList<string> Names { get; } =
    [
        "screen", "screenText", "panel", "item", "text", "selection", "selectionText", "inactive", "pending", "warning", "logo",
    ];

    /// <summary>Default colors plus optional explicit Setup tokens.</summary>
    /// <param name="colors">Setup color token names and replacement colors.</param>
    /// <returns>Retro Setup colors with supplied tokens applied.</returns>
    /// <exception cref="ArgumentException">A supplied token name is not a defined Setup color role.</exception>
    public static RetroSetupColors From(IReadOnlyDictionary<string, Color> colors) => Overlay(Default, colors);

    /// <summary>Colors derived from an active theme palette.</summary>
    /// <param name="palette">Canonical UI palette whose semantic colors should become the default Setup surface.</param>
    /// <returns>Retro Setup colors derived fully from the supplied palette.</returns>
    public static RetroSetupColors FromPalette(RENDAREN.Theming.ThemePalette palette)
    {
        palette = palette.WithBaseColors();
        return Overlay(new RetroSetupColors
        {
            Screen = palette.Canvas,
            ScreenText = palette.Text,
            Panel = palette.Surface,
            Item = palette.Accent,
            Text = palette.Text,
            Selection = palette.Selection,
            SelectionText = palette.Text,
            Inactive = palette.Muted,
            Pending = palette.Danger,
            Warning = palette.Warning,
            Logo = palette.Accent
        }, palette.FirmwareSetup);
    }

    private static RetroSetupColors Overlay(RetroSetupColors result, IReadOnlyDictionary<string, Color> colors)
    {
        foreach (var (name, color) in colors ?? new Dictionary<string, Color>())
            result = name.ToLowerInvariant() switch
            {
                "screen" => result with { Screen = color },
                "screentext" => result with { ScreenText = color },
                "panel" => result with { Panel = color },
                "item" => result with { Item = color },
                "text" => result with { Text = color },
                "selection" => result with { Selection = color },
                "selectiontext" => result with { SelectionText = color },
                "inactive" => result with { Inactive = color },
                "pending" => result with { Pending = color },
                "warning" => result with { Warning = color },
                "logo" => result with { Logo = color },
                _ => throw new ArgumentException(string.Format(Strings.RetroSetupColors_UnknownRole, name, string.Join(", ", Names)), nameof(colors))
            };
        return result;
    }

    /// <summary>Setup screen background color.</summary>
    public Color Screen { get; init; } = Color.FromArgb(8, 20, 174);
    /// <summary>Setup normal foreground text color.</summary>
    public Color ScreenText { get; init; } = Color.White;
    /// <summary>Panel background color on disabled rows and option rows.</summary>
    public Color Panel { get; init; } = Color.FromArgb(190, 190, 190);
    /// <summary>Setup item background color.</summary>
    public Color Item { get; init; } = Color.FromArgb(8, 20, 174);
    /// <summary>Setup item foreground color.</summary>
    public Color Text { get; init; } = Color.Black;
    /// <summary>Background color to use when a row is selected.</summary>
    public Color Selection { get; init; } = Color.FromArgb(18, 28, 184);
    /// <summary>Foreground color to use when a row is selected.</summary>
    public Color SelectionText { get; init; } = Color.White;
    /// <summary>Color used for inactive setting values.</summary>
    public Color Inactive { get; init; } = Color.DimGray;
    /// <summary>Color used for the top-right pending indicator.</summary>
    public Color Pending { get; init; } = Color.DarkRed;
    /// <summary>Color used for the warning label.</summary>
    public Color Warning { get; init; } = Color.DarkOrange;
    /// <summary>Color used for the Setup utility name and status text.</summary>
    public Color Logo { get; init; } = Color.Red;
}

/// <summary>Retro platform form chrome with one access-compatible view.</summary>
internal sealed class RetroSetupForm : RendarenChromeForm
{
    /// <summary>Creates a themed form around one Setup view.</summary>
    /// <param name="initialSource">Source to select when the view appears.</param>
    /// <param name="enableWrites">Whether the current UI context allows staged operations.</param>
    /// <param name="enablePrebootTestbed">Whether external synthetic Boot Entry preview fixtures are shown.</param>
    /// <param name="diagnosticsMode">Whether every snapshot subtree is enabled, including diagnostic-only ones.</param>
    public RetroSetupForm(string initialSource, bool enableWrites = false, bool enablePrebootTestbed = false, bool diagnosticsMode = true)
    {
        Text = Strings.RetroSetupForm_RendarenSetupUtility;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 650);
        View = new RetroSetupView(initialSource, enableWrites, enablePrebootTestbed, diagnosticsMode) { Dock = DockStyle.Fill };
        View.ExitRequested += delegate { Close(); };
        Controls.Add(View);
        InitializeRendarenChrome();

        var palette = RENDAREN.Theming.ThemeResolver.LoadActive();
        View.ApplyPalette(palette);
    }

    /// <summary>Gets the interactive Setup surface owned by this themed form.</summary>
    internal RetroSetupView View { get; }

    /// <summary>Selected read source.</summary>
    internal IUefiVariableAccess Runtime { get => View.Runtime; set => View.Runtime = value; }

    /// <summary>Formatted HII NameValue reader/writer.</summary>
    internal IHiiNameValueBackend NameValueBackend { get => View.NameValueBackend; set => View.NameValueBackend = value; }

    /// <summary>Validated HII Buffer item-value reader/writer.</summary>
    internal IHiiBufferBackend BufferBackend { get => View.BufferBackend; set => View.BufferBackend = value; }

    /// <summary>Exact-byte variable write boundary.</summary>
    internal FirmwareWriteJournal Journal { get => View.Journal; set => View.Journal = value; }

    /// <summary>Formatted NameValue writer boundary.</summary>
    internal HiiNameValueWriteJournal NameValueJournal { get => View.NameValueJournal; set => View.NameValueJournal = value; }

    /// <summary>Formatted NameValue text writer boundary.</summary>
    internal HiiNameValueTextWriteJournal NameValueTextJournal { get => View.NameValueTextJournal; set => View.NameValueTextJournal = value; }

    /// <summary>Formatted NameValue ordered-list writer boundary.</summary>
    internal HiiNameValueOrderedListWriteJournal NameValueOrderedListJournal { get => View.NameValueOrderedListJournal; set => View.NameValueOrderedListJournal = value; }

    internal HiiBufferWriteJournal BufferJournal { get => View.BufferJournal; set => View.BufferJournal = value; }

    /// <summary>Collector-bracketed boot scheduling boundary.</summary>
    internal Func<CollectorBootScheduleRequest, CollectorBootScheduleResult> CollectorBootScheduler { get => View.CollectorBootScheduler; set => View.CollectorBootScheduler = value; }

    /// <summary>Shared numeric setting edit session.</summary>
    internal SettingChangeSet Changes => View.Changes;

    /// <summary>Shared string setting edit session.</summary>
    internal TextSettingChangeSet TextChanges => View.TextChanges;

    internal OrderedListSettingChangeSet OrderedListChanges => View.OrderedListChanges;

    /// <summary>Applies a replacement projection to the view.</summary>
    internal void Attach(SetupSnapshot snapshot, SetupPresentationModel model) => View.Attach(snapshot, model);

    /// <summary>Builds a choice popup from presentation data only.</summary>
    internal static RetroPopup SelectPopup(SetupPresentationEntry row, PendingChange pending = null, Action<ulong> stage = null, Action<string> reject = null) => RetroSetupView.SelectPopup(row, pending, stage, reject);

    /// <summary>Builds a details popup from presentation data only.</summary>
    internal static RetroPopup DetailsPopup(SetupPresentationEntry row, PendingChange pending = null) => RetroSetupView.DetailsPopup(row, pending);

    /// <summary>Formats numeric, bit-field, or nested presentation value text.</summary>
    internal static string FormatValue(SetupPresentationEntry row, PendingChange pending = null) => RetroSetupView.FormatValue(row, pending);

    internal static string FormatRowValue(SetupPresentationEntry row, PendingChange pending = null, TextPendingChange textPending = null, OrderedListPendingChange orderedPending = null) => RetroSetupView.FormatRowValue(row, pending, textPending, orderedPending);

}
