/*
 * Builds the setup view's edit popups and stages the values they confirm. Numeric edits go through
 * RequestStage: validator errors reject the edit, warnings prompt for confirmation, and Stage then
 * hands the value to _changes. Text edits go from TextEditPopup through RequestTextStage into
 * _textChanges. A successful stage on either path invalidates the prepared preboot plan and
 * refreshes the navigation projection. Failures don't throw; they replace _popup with a message
 * listing the error texts.
 */
using RENDAREN.Cli;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Firmware;

public sealed partial class RetroSetupView : UserControl, IPaletteAware
{
    private RetroPopup TextEditPopup(SetupPresentationEntry row)
    {
        var setting = row.Setting;
        // A staged text value takes priority over the current firmware text, so reopening the
        // editor shows the pending edit.
        var existing = TextPending(row)?.NewValue;
        var text = existing ?? setting.Current?.Text ?? string.Empty;
        // A missing size limit falls back to 255. InputMaxLength below is clamped to at least 1,
        // so a MaximumSize of 0 still allows one character.
        var maxBytes = setting.MaximumSize ?? 255;
        return new RetroPopup
        {
            Title = RetroText.Clean(setting.Prompt),
            Lines = [
                string.Format(Strings.RetroSetupForm_Current, setting.DisplayValue),
                string.Format(Strings.RetroSetupView_LengthCharacters, setting.MinimumSize ?? 0, setting.MaximumSize?.ToString() ?? Strings.RetroSetupView_Unbounded)],
            Input = text,
            FreeTextInput = true,
            InputMaxLength = Math.Max(1, maxBytes),
            Footer = setting.Capabilities.CanApply
                ? Strings.RetroSetupView_EnterStagesTheTextChangeF10Applies
                : Strings.RetroSetupView_EnterStagesTheTextChangeDryRunOrBlocked,
            ConfirmInput = value => RequestTextStage(row, value)
        };
    }

    private void RequestTextStage(SetupPresentationEntry row, string value)
    {
        // In read-only mode, a notice replaces the popup and nothing is staged.
        if (IsReadOnly) { _popup = ReadOnlyNotice(); return; }
        // Only error-severity issues block here. Text warnings are dropped rather than confirmed,
        // unlike the numeric path.
        var issues = TextChangeValidator.Validate(row.Setting, value)
            .Where(x => x.Severity == ChangeIssueSeverity.Error).ToArray();
        if (issues.Length > 0)
        {
            _popup = Message(Strings.RetroSetupForm_ChangeRejected, issues.Select(x => x.Message).ToArray());
            return;
        }
        // Staging can still report errors after the validator passes, so its result is checked
        // separately.
        var staged = _textChanges.Stage(row.Setting, value);
        if (staged.HasErrors)
        {
            _popup = Message(Strings.RetroSetupForm_ChangeRejected,
                staged.Issues.Where(x => x.Severity == ChangeIssueSeverity.Error).Select(x => x.Message).ToArray());
            return;
        }
        // The prepared preboot plan was built from the previous change set, so every successful
        // stage must discard it.
        InvalidatePreparedPrebootPlan();
        _navigation?.RefreshProjection();
    }

    private void RequestStage(SetupPresentationEntry row, ulong value)
    {
        if (IsReadOnly) { _popup = ReadOnlyNotice(); return; }
        var issues = ChangeValidator.Validate(row.Setting, value);
        var rejected = issues.Where(x => x.Severity == ChangeIssueSeverity.Error).ToArray();
        if (rejected.Length > 0)
        {
            _popup = Message(Strings.RetroSetupForm_ChangeRejected, rejected.Select(x => x.Message).ToArray());
            return;
        }
        // With no warnings, the value is staged at once; otherwise the user must confirm.
        var warnings = issues.Where(x => x.Severity == ChangeIssueSeverity.Warning).ToArray();
        if (warnings.Length == 0)
        {
            Stage(row, value);
            return;
        }
        // The dialog shows "Prompt: old -> new", a blank line, then each warning prefixed with "!
        // ". Selected = 1 preselects Cancel, and only choice 0 stages.
        _popup = new RetroPopup
        {
            Title = Strings.RetroSetupView_ConfirmChangeWarning,
            Lines = [$"{row.Setting.Prompt.Trim()}: {SettingFormatter.Format(row.Setting, row.Setting.Current?.Raw)} -> {SettingFormatter.Format(row.Setting, value)}", "", .. warnings.Select(x => $"! {x.Message}")],
            Options = [Strings.RetroSetupView_StageAnyway, Strings.RetroSetupForm_Cancel],
            Selected = 1,
            Confirm = choice => { if (choice == 0) Stage(row, value); }
        };
    }

    /// <summary>
    /// Shared by direct staging and confirmed-warning staging. It does not re-check read-only mode
    /// or run the validator.
    /// </summary>
    private void Stage(SetupPresentationEntry row, ulong value)
    {
        var result = _changes.Stage(row.Setting, value);
        if (result.HasErrors)
        {
            _popup = Message(Strings.RetroSetupForm_ChangeRejected,
                result.Issues.Where(x => x.Severity == ChangeIssueSeverity.Error).Select(x => x.Message).ToArray());
            return;
        }
        InvalidatePreparedPrebootPlan();
        _navigation?.RefreshProjection();
    }

    private static ulong[] OptionValues(EffectiveSetting setting)
    {
        // A checkbox with no options maps to 0 and 1, matching the Disabled/Enabled labels that
        // SelectPopup substitutes.
        if (setting.Options.Count == 0 && setting.ValueType == "Checkbox") return [0, 1];
        // Options without a value become ulong.MaxValue, so the indices stay aligned one-to-one
        // with the option labels.
        return setting.Options.Select(x => x.Value ?? ulong.MaxValue).ToArray();
    }

    internal static RetroPopup SelectPopup(
        SetupPresentationEntry row,
        PendingChange? pending = null,
        Action<ulong>? stage = null,
        Action<string>? reject = null)
    {
        var setting = row.Setting;
        // Unresolved conditions take precedence over the grayed-out or disabled notice. The
        // subtitle is joined directly in front of the action text.
        var subtitle = setting.State.HasUnknownConditions ? Strings.RetroSetupForm_AvailabilityIsUnresolved
            : setting.State.GrayedOut || setting.State.Disabled ? Strings.RetroSetupForm_ThisEntryIsInactiveInTheFirmware : "";
        var action = setting.Capabilities.CanApply ? Strings.RetroSetupForm_EnterStagesTheChangeF10Applies : Strings.RetroSetupForm_EnterStagesTheChangeDryRun;
        var footer = subtitle + action;
        // Free numeric entry is used only when Kind and ValueType are both Numeric and the setting
        // has no options.
        if (setting.Kind == SettingKind.Numeric && setting.ValueType == "Numeric" && setting.Options.Count == 0)
        {
            return new RetroPopup
            {
                Title = RetroText.Clean(setting.Prompt),
                Lines = [
                    string.Format(Strings.RetroSetupForm_Current, setting.DisplayValue),
                    string.Format(Strings.RetroSetupForm_Range, setting.Minimum, setting.Maximum) +
                    (setting.Step is > 1 ? string.Format(Strings.RetroSetupForm_Step, setting.Step) : "")],
                Input = pending?.NewValue.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    ?? setting.Current?.Raw.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Footer = footer,
                ConfirmInput = stage == null ? null : text =>
                {
                    // NumberStyles.None accepts digits only. For example, "42" stages 42, while "
                    // 42", "-1", "1,000" or a value above ulong.MaxValue goes to reject.
                    if (ulong.TryParse(text, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                        stage(value);
                    else reject?.Invoke(text);
                }
            };
        }

        // Options carrying a note get " !" appended to their label.
        var labels = setting.Options.Select(x => RetroText.Clean(x.Text) + (string.IsNullOrWhiteSpace(x.Note) ? "" : " !")).ToList();
        if (setting.ValueType == "Checkbox" && labels.Count == 0) labels = [Strings.MainForm_Disabled_86, Strings.RetroSetupForm_Enabled];
        // Non-numeric kinds, and numeric settings with no labels, fall back to the details popup.
        if (setting.Kind != SettingKind.Numeric || labels.Count == 0) return DetailsPopup(row, pending);
        var values = OptionValues(setting);
        // A pending staged value is preselected ahead of the value read from firmware.
        var current = pending?.NewValue ?? setting.Current?.Raw;
        // Example: with values [0, 1] and current 1, index is 1. With current 5, index is -1, so
        // the selection clamps to 0 and a line explains that no option matches.
        var index = current.HasValue ? Array.IndexOf(values, current.Value) : -1;
        return new RetroPopup
        {
            Title = RetroText.Clean(setting.Prompt),
            Lines = index < 0
                ? [setting.Current is { } known
                    ? string.Format(Strings.RetroSetupForm_CurrentValueMatchesNoOption, known.Raw)
                    : setting.MissingValueText is { } missing
                        ? string.Format(Strings.RetroSetupForm_Current_197, missing)
                        : Strings.RetroSetupForm_CurrentValueWasNotRead]
                : [],
            Options = labels,
            Selected = Math.Max(0, index),
            Footer = footer,
            Confirm = stage == null ? null : choice => stage(values[choice])
        };
    }

    private RetroPopup DetailsPopupForText(SetupPresentationEntry row, RetroPopup popup, TextPendingChange pending)
    {
        // The popup is returned unchanged when no model is loaded or the planner yields no entry
        // for this setting.
        if (_model is null) return popup;
        // All staged text and numeric changes are planned together, and this setting's plan is
        // picked by Id.
        var plan = TextWritePlanner.Plan(_model.Machine, _textChanges.Changes, _changes.Changes)
            .FirstOrDefault(x => x.Change.Setting.Id == pending.Setting.Id);
        if (plan is null) return popup;
        var lines = popup.Lines.ToList();
        var details = new List<string>
        {
            Strings.RetroSetupView_StagedStringWritePlan,
            string.Format(Strings.RetroSetupView_CurrentToNewText, pending.OldDisplay, pending.NewDisplay),
            string.Format(Strings.RetroSetupView_Backend, SettingFormatter.Describe(pending.Setting.Capabilities.WriteMethod)),
            string.Format(Strings.RetroSetupView_Target, plan.Target),
            string.Format(Strings.RetroSetupView_Activation, SettingFormatter.Describe(plan.Activation)),
            string.Format(Strings.RetroSetupView_ApplicableYn, plan.CanApply ? Strings.RetroSetupForm_Yes_199 : Strings.RetroSetupForm_No_200)
        };
        // Blockers are deduplicated by value and warnings by message text, so repeated planner
        // entries appear once.
        details.AddRange(plan.Blockers.Distinct().Select(x => Strings.RetroSetupView_BlockedPrefix + x));
        details.AddRange(plan.Warnings.DistinctBy(x => x.Message).Select(x => Strings.RetroSetupView_WarningPrefix + x.Message));
        details.Add("");
        // Details go after the first two lines, or three when the setting has help text, clamped
        // to the line count. For example, a popup with one line gets them appended at the end.
        var detailIndex = Math.Min(lines.Count, string.IsNullOrWhiteSpace(row.Setting.Help) ? 2 : 3);
        lines.InsertRange(detailIndex, details);
        // Every property is copied, so the rebuilt popup keeps the original's actions, input text
        // and selection with only its lines changed.
        return new RetroPopup
        {
            Title = popup.Title,
            Lines = lines,
            Options = popup.Options,
            Footer = popup.Footer,
            Confirm = popup.Confirm,
            Input = popup.Input,
            FreeTextInput = popup.FreeTextInput,
            InputMaxLength = popup.InputMaxLength,
            ConfirmInput = popup.ConfirmInput,
            Selected = popup.Selected
        };
    }
}
