/*
 * Stages edits to firmware settings before anything is written. Number, text and ordered-list
 * edits go through one staging flow in the base class: validate, drop any earlier change for the
 * same setting id, refuse a value equal to the current one, then record the change with old and
 * new display text. Validators return errors, which block staging, and warnings about hidden,
 * grayed-out or read-only questions, which do not. Staged numeric changes can also stand in for
 * current values when question conditions are re-evaluated.
 */
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

public enum ChangeIssueSeverity { Error, Warning }

public sealed record ChangeIssue(string Message, ChangeIssueSeverity Severity)
{
    internal static ChangeIssue Error(string message) => new(message, ChangeIssueSeverity.Error);
    internal static ChangeIssue Warning(string message) => new(message, ChangeIssueSeverity.Warning);
}

public sealed record StageResult(bool Staged, IReadOnlyList<ChangeIssue> Issues)
{
    /// <summary>
    /// Warnings alone leave this false; only an Error-severity issue makes it true.
    /// </summary>
    public bool HasErrors => Issues.Any(x => x.Severity == ChangeIssueSeverity.Error);
}

/// <summary>Where a staged value goes: an EFI variable block, an HII buffer field through a backend, or a name/value store.</summary>
public enum PendingChangeSource { EfiBlock, Buffer, NameValueStore }

public enum HiiSettingTarget { HiiBuffer, HiiNameValue }

public sealed record PendingChangeAccess(HiiSettingTarget Target);

public sealed record PendingChange(EffectiveSetting Setting, ulong NewValue, string OldDisplay, string NewDisplay, PendingChangeSource Source,
    PendingChangeAccess Access);

public sealed record TextPendingChange(EffectiveSetting Setting, string NewValue, string OldDisplay, string NewDisplay);

public sealed record OrderedListPendingChange(EffectiveSetting Setting, IReadOnlyList<byte> NewValue, string OldDisplay, string NewDisplay);

/// <summary>Staged changes, one per setting; a change back to the current value unstages it.</summary>
public abstract class ChangeSetBase<TChange, TValue>
{
    /// <summary>
    /// Holds at most one change per setting id, because Stage discards the old entry before adding
    /// a new one; order is the order of staging.
    /// </summary>
    private readonly List<TChange> _changes = [];

    public IReadOnlyList<TChange> Changes => _changes;
    public int Count => _changes.Count;
    public void Clear() => _changes.Clear();
    /// <summary>
    /// Returns true only when a change for that id was removed.
    /// </summary>
    public bool Discard(string id) => _changes.RemoveAll(x => SettingOf(x).Id == id) > 0;

    public bool TryGet(string id, out TChange change)
    {
        // FirstOrDefault yields null for a missing id, so the out value is null exactly when the
        // method returns false.
        change = _changes.FirstOrDefault(x => SettingOf(x).Id == id)!;
        return change is not null;
    }

    /// <summary>
    /// An input with errors returns before Discard, so an earlier valid change for the setting
    /// survives. A valid value equal to the current one does discard the earlier change and returns
    /// Staged false with an extra warning, which is how staging the current value unstages an edit.
    /// </summary>
    public StageResult Stage(EffectiveSetting setting, TValue value)
    {
        var issues = Validate(setting, value);
        if (issues.Any(x => x.Severity == ChangeIssueSeverity.Error)) return new StageResult(false, issues);
        Discard(setting.Id);
        if (IsCurrent(setting, value)) return new StageResult(false, [.. issues, ChangeIssue.Warning("The value equals the current value; nothing is staged.")]);
        _changes.Add(Create(setting, value));
        return new StageResult(true, issues);
    }

    protected abstract EffectiveSetting SettingOf(TChange change);
    protected abstract IReadOnlyList<ChangeIssue> Validate(EffectiveSetting setting, TValue value);
    protected abstract bool IsCurrent(EffectiveSetting setting, TValue value);
    protected abstract TChange Create(EffectiveSetting setting, TValue value);
}

public sealed class SettingChangeSet : ChangeSetBase<PendingChange, ulong>
{
    protected override EffectiveSetting SettingOf(PendingChange change) => change.Setting;
    protected override IReadOnlyList<ChangeIssue> Validate(EffectiveSetting setting, ulong value) => ChangeValidator.Validate(setting, value);
    /// <summary>
    /// With no current value this is false, so any valid value is staged.
    /// </summary>
    protected override bool IsCurrent(EffectiveSetting setting, ulong value) => setting.Current?.Raw == value;

    protected override PendingChange Create(EffectiveSetting setting, ulong value)
    {
        var nameValue = setting.Storage?.Kind == SettingStorageKind.NameValueStorage;
        // A variable write method decides the source first; only otherwise does name/value storage
        // choose NameValueStore over Buffer. The access target follows storage kind alone, so an
        // EfiBlock change still carries HiiBuffer or HiiNameValue.
        var source = setting.Capabilities.WriteMethod == SettingWriteMethod.Variable ? PendingChangeSource.EfiBlock
            : nameValue ? PendingChangeSource.NameValueStore : PendingChangeSource.Buffer;
        return new PendingChange(setting, value, SettingFormatter.Format(setting, setting.Current?.Raw), SettingFormatter.Format(setting, value), source,
            new PendingChangeAccess(nameValue ? HiiSettingTarget.HiiNameValue : HiiSettingTarget.HiiBuffer));
    }
}

public sealed class TextSettingChangeSet : ChangeSetBase<TextPendingChange, string>
{
    protected override EffectiveSetting SettingOf(TextPendingChange change) => change.Setting;
    protected override IReadOnlyList<ChangeIssue> Validate(EffectiveSetting setting, string value) => TextChangeValidator.Validate(setting, value);
    protected override bool IsCurrent(EffectiveSetting setting, string value) => setting.Current?.Text == value;
    protected override TextPendingChange Create(EffectiveSetting setting, string value) =>
        new(setting, value, setting.Current?.Text ?? setting.MissingValueText ?? "", value);
}

public sealed class OrderedListSettingChangeSet : ChangeSetBase<OrderedListPendingChange, IReadOnlyList<byte>>
{
    protected override EffectiveSetting SettingOf(OrderedListPendingChange change) => change.Setting;
    protected override IReadOnlyList<ChangeIssue> Validate(EffectiveSetting setting, IReadOnlyList<byte> value) => OrderedListChangeValidator.Validate(setting, value);
    /// <summary>
    /// A setting with no captured ordered values never counts as current, so any valid list is
    /// staged.
    /// </summary>
    protected override bool IsCurrent(EffectiveSetting setting, IReadOnlyList<byte> value) => setting.Current?.OrderedValues?.SequenceEqual(value) == true;
    protected override OrderedListPendingChange Create(EffectiveSetting setting, IReadOnlyList<byte> value) =>
        new(setting, [.. value], setting.Current?.OrderedValues is { } old ? SettingFormatter.FormatOrderedList(setting, old) : setting.MissingValueText ?? "",
            SettingFormatter.FormatOrderedList(setting, value));
}

public static class ChangeValidator
{
    public static IReadOnlyList<ChangeIssue> Validate(EffectiveSetting setting, ulong value)
    {
        var issues = new List<ChangeIssue>();
        // Non-question kinds and non-numeric value types get this single error and skip the state
        // warnings.
        if (setting.Kind != SettingKind.Question || setting.ValueType is "String" or "Password" or "OrderedList" or "Action" or "Reference")
            return [ChangeIssue.Error($"{setting.Prompt.Trim()} does not take a number.")];
        // The bit width comes from the storage bit width for bit fields, otherwise from byte width
        // times 8 when the width is under 8 bytes, otherwise 64. Width 2 gives 16 bits, and 70000
        // >> 16 is 1, so it does not fit; at 64 bits no fit check runs.
        var bits = setting.Storage?.BitWidth ?? (setting.Storage?.Width is { } width and < 8 ? width * 8 : 64);
        if (bits < 64 && value >> bits != 0) issues.Add(ChangeIssue.Error($"{value} does not fit the setting's {bits} bits."));
        if (setting.ValueType == "Checkbox" && value > 1) issues.Add(ChangeIssue.Error("A checkbox is 0 or 1."));
        // When the setting has options, membership is the only value check. Range and step are
        // checked only for Numeric or OneOf questions without options.
        if (setting.Options.Count > 0 && setting.Options.All(x => x.Value != value))
            issues.Add(ChangeIssue.Error($"{value} is not one of the setting's options."));
        else if (setting.Options.Count == 0 && setting.ValueType is "Numeric" or "OneOf")
        {
            // A null Minimum or Maximum makes that comparison false, so the bound is skipped. For
            // the step, a null Minimum counts as 0. With Minimum 10 and Step 5, 22 leaves
            // remainder 2 and fails, while 25 passes.
            if (value < setting.Minimum || value > setting.Maximum)
                issues.Add(ChangeIssue.Error($"{value} lies outside {setting.Minimum}..{setting.Maximum}."));
            else if (setting.Step is > 0 and var step && (value - setting.Minimum.GetValueOrDefault()) % step != 0)
                issues.Add(ChangeIssue.Error($"{value} is not a step of {step} from {setting.Minimum.GetValueOrDefault()}."));
        }
        // A date is checked by formatting the packed number and parsing it back, so month 13 or
        // day 0 fails. Time works the same way on the next check.
        if (setting.ValueType == "Date" && !FirmwareDateTimeValue.TryParseDate(FirmwareDateTimeValue.FormatDate(value), out _))
            issues.Add(ChangeIssue.Error("Not a valid date."));
        if (setting.ValueType == "Time" && !FirmwareDateTimeValue.TryParseTime(FirmwareDateTimeValue.FormatTime(value), out _))
            issues.Add(ChangeIssue.Error("Not a valid time."));
        return [.. issues, .. StateWarnings(setting)];
    }

    /// <summary>
    /// Suppressed or disabled is checked before grayed out, so at most one of those two warnings
    /// appears. The read-only warning comes from bit 0x04 of the question flags and can be added on
    /// top.
    /// </summary>
    internal static IEnumerable<ChangeIssue> StateWarnings(EffectiveSetting setting)
    {
        if (setting.State.Suppressed || setting.State.Disabled) yield return ChangeIssue.Warning("The firmware hides this setting in its setup.");
        else if (setting.State.GrayedOut) yield return ChangeIssue.Warning("The firmware shows this setting grayed out (read-only) in its setup.");
        if ((setting.Provenance.QuestionFlags & 0x04) != 0) yield return ChangeIssue.Warning("The question is marked read-only.");
    }
}

public static class TextChangeValidator
{
    public static IReadOnlyList<ChangeIssue> Validate(EffectiveSetting setting, string value)
    {
        if (setting.ValueType is not ("String" or "Password")) return [ChangeIssue.Error($"{setting.Prompt.Trim()} does not take text.")];
        var issues = new List<ChangeIssue>();
        // Lengths count UTF-16 characters; a null minimum size means no lower bound.
        if (value.Length < setting.MinimumSize.GetValueOrDefault()) issues.Add(ChangeIssue.Error($"At least {setting.MinimumSize} characters are needed."));
        if (setting.MaximumSize is { } max && value.Length > max) issues.Add(ChangeIssue.Error($"At most {max} characters fit."));
        if (value.Any(char.IsControl)) issues.Add(ChangeIssue.Error("Control characters cannot be stored."));
        return [.. issues, .. ChangeValidator.StateWarnings(setting)];
    }
}

public static class OrderedListChangeValidator
{
    public static IReadOnlyList<ChangeIssue> Validate(EffectiveSetting setting, IReadOnlyList<byte> value)
    {
        if (setting.Kind != SettingKind.OrderedList) return [ChangeIssue.Error($"{setting.Prompt.Trim()} is not an ordered list.")];
        var issues = new List<ChangeIssue>();
        // With no value flags, neither the non-empty rule nor the unique-entry rule applies.
        var flags = setting.ValueFlags.GetValueOrDefault();
        if (setting.MaxContainers is { } max && value.Count > max) issues.Add(ChangeIssue.Error($"At most {max} entries fit."));
        if ((flags & EfiHiiOrderedListFlags.NoEmpty) != 0 && value.Count == 0) issues.Add(ChangeIssue.Error("The list may not be empty."));
        if ((flags & EfiHiiOrderedListFlags.UniqueSet) != 0 && value.Distinct().Count() != value.Count) issues.Add(ChangeIssue.Error("Each entry may appear once."));
        // Only the first byte that matches no option is reported, even when several are unknown.
        if (setting.Options.Count > 0 && value.Where(v => setting.Options.All(x => x.Value != v)).ToArray() is [var unknown, ..])
            issues.Add(ChangeIssue.Error($"0x{unknown:X2} is not one of the list's options."));
        return [.. issues, .. ChangeValidator.StateWarnings(setting)];
    }
}

/// <summary>Conditions re-evaluated with staged values in place of the current ones (same form set, by question id).</summary>
public static class StagedSettingStateEvaluator
{
    /// <summary>
    /// The question state and a single condition are evaluated with staged numeric changes taking
    /// the place of current values for the questions they refer to.
    /// </summary>
    public static FirmwareSetupQuestionState Evaluate(EffectiveSetting setting, IReadOnlyList<EffectiveSetting> settings, IReadOnlyList<PendingChange> changes) =>
        FirmwareSetupQuestionStateEvaluator.Evaluate(setting.Conditions, new StagedValues(setting, settings, changes));

    public static FirmwareSetupConditionState Evaluate(EffectiveSetting setting, FirmwareSetupCondition condition, IReadOnlyList<EffectiveSetting> settings,
        IReadOnlyList<PendingChange> changes) => FirmwareSetupExpressionEvaluator.Evaluate(condition, new StagedValues(setting, settings, changes));

    private sealed class StagedValues(EffectiveSetting setting, IReadOnlyList<EffectiveSetting> settings, IReadOnlyList<PendingChange> changes)
        : IFirmwareSetupQuestionValueSource
    {
        /// <summary>
        /// A question matches on its id, the form set GUID, and whether both setting ids carry the
        /// "img:" prefix, so captured and image settings never stand in for each other.
        /// </summary>
        private bool Same(EffectiveSetting other, ushort id) =>
            other.Provenance.QuestionId == id && other.Provenance.FormSetGuid == setting.Provenance.FormSetGuid
            && other.Id.StartsWith("img:") == setting.Id.StartsWith("img:");   // the same IFR (captured or image)

        public bool TryGetQuestionValue(ushort questionId, out ulong value)
        {
            // The last staged change for the question wins. Otherwise the first matching setting
            // with a current value is used; with neither, the value is 0 and the method returns
            // false.
            if (changes.LastOrDefault(x => Same(x.Setting, questionId)) is { } change) { value = change.NewValue; return true; }
            var current = settings.FirstOrDefault(x => Same(x, questionId) && x.Current is not null)?.Current;
            value = current?.Raw ?? 0;
            return current is not null;
        }
    }
}
