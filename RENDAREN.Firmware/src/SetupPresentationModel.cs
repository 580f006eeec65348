/*
 * Defines the read model for firmware setup. An entry wraps an effective setting and its IFR
 * entry, a form groups entries under a title, and the model maps pages to forms and carries tab
 * order and machine context. Most entry properties forward to Setting. Target, TargetQuestionId
 * and NavigationIssue are settable, so navigation can be resolved after the entries are built.
 */
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware;

internal sealed class SetupPresentationEntry
{
    public required EffectiveSetting Setting { get; init; }
    public required FirmwareSetupEntry Entry { get; init; }
    public FirmwareSetupQuestionState State => Setting.State;
    public bool HasValue => Setting.Current is not null;
    /// <summary>
    /// Reads 0 when there is no current value; check HasValue to tell that apart from a real zero.
    /// </summary>
    public ulong RawValue => Setting.Current?.Raw ?? 0;
    /// <summary>
    /// Without a current value, the origin falls back to ProtocolObservation.
    /// </summary>
    public FirmwareSetupValueOrigin Origin => Setting.Current?.Origin ?? FirmwareSetupValueOrigin.ProtocolObservation;
    public SetupFormSetView? SourceFormSet { get; init; }
    public FirmwareSetupForm? SourceForm { get; init; }
    public bool HasUnknownVisibility { get; init; }
    public SetupPresentationForm? Target { get; set; }
    public ushort? TargetQuestionId { get; set; }
    public string? NavigationIssue { get; set; }
    public string? ShortcutPath { get; init; }
    public IReadOnlyList<SetupPresentationEntry> Alternatives { get; init; } = [];
    /// <summary>
    /// Requires a resolved target and an entry that is not suppressed, grayed out, disabled or
    /// dependent on unknown conditions.
    /// </summary>
    public bool CanEnter => Target is not null && !State.Suppressed && !State.GrayedOut &&
        !State.Disabled && !State.HasUnknownConditions;
}

/// <summary>
/// Records compare by value, whereas SetupPhotoAudit keys forms by reference so that equal-looking
/// forms stay distinct.
/// </summary>
internal sealed record SetupPresentationForm(
    string Title,
    SetupFormSetView? FormSet,
    FirmwareSetupForm? Form,
    IReadOnlyList<SetupPresentationEntry> Entries);

/// <summary>Adapter-independent read model for the firmware browser and its diagnostic projection.</summary>
internal sealed record SetupPresentationModel(
    IReadOnlyList<SetupPresentationForm> Forms,
    IReadOnlyDictionary<SetupPresentationPage, SetupPresentationForm> Pages)
{
    public bool DiagnosticsMode { get; init; } = true;
    public bool ImageSource { get; init; }
    /// <summary>
    /// Defaults to an empty machine model in offline access context.
    /// </summary>
    public EffectiveMachineModel Machine { get; init; } = new([], MachineAccessContext.Offline);
    public IReadOnlyList<RENDAREN.Firmware.Core.Hii.Setup.HiiConfigSnapshotBlock> ConfigBlocks { get; init; } = [];
    /// <summary>
    /// Defaults to six pages, listed from Main to SaveExit.
    /// </summary>
    public IReadOnlyList<SetupPresentationPage> Tabs { get; init; } =
    [
        SetupPresentationPage.Main,
        SetupPresentationPage.Advanced,
        SetupPresentationPage.Security,
        SetupPresentationPage.Boot,
        SetupPresentationPage.Power,
        SetupPresentationPage.SaveExit
    ];
}
