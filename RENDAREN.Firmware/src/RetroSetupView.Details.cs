/*
 * Builds the scrolling details popup shown for one setup row. DetailsPopup turns a setting's
 * prompt, help, provenance, type, values, defaults, limits, flags, storage, conditions,
 * validations, capabilities and options into text lines. DetailsPopupFor wraps that popup: when a
 * model is loaded and the row has a staged change, it asks the matching planner for a write plan
 * built from the staged change sets and splices a preview of that plan into the lines. Flag bytes
 * are decoded per value type by DescribeQuestionFlags and DescribeClockStorage, and condition and
 * validation expressions are rendered token by token.
 */
using RENDAREN.Firmware.Core;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Firmware;

public sealed partial class RetroSetupView : UserControl, IPaletteAware
{
	/// <summary>
	/// Looks up the row's staged numeric, text and ordered-list changes and builds the base popup
	/// first. A preview is added for at most one kind, checked in this order: numeric, then ordered
	/// list, then text. If there is no model or no staged change, the base popup is returned
	/// unchanged.
	/// </summary>
	private RetroPopup DetailsPopupFor(SetupPresentationEntry row)
	{
		var pending = Pending(row);
		var textPending = TextPending(row);
		var orderedPending = OrderedListPending(row);
		// Only the numeric pending change is passed here, so only that kind also gets the base
		// popup's own "pending" line.
		var popup = DetailsPopup(row, pending);
		if (_model is null || (pending is null && textPending is null && orderedPending is null))
			return popup;
		var lines = popup.Lines.ToList();
		List<string> preview = [Strings.RetroSetupView_StagedWritePlan];
		if (pending is not null)
		{
			// The planner runs over every staged numeric change, and the plan group that contains
			// this setting's id is picked out of the results.
			var plan = WritePlanner.Plan(_model.Machine, _changes.Changes)
				.FirstOrDefault(x => x.Changes.Any(c => c.Setting.Id == pending.Setting.Id));
			// When no plan covers the setting, the bare popup is returned instead of a preview
			// with only a header.
			if (plan is null) return popup;
			preview.Add(string.Format(Strings.RetroSetupView_CurrentToNew, pending.OldDisplay, pending.NewDisplay));
			preview.Add(string.Format(Strings.RetroSetupView_Backend, SettingFormatter.Describe(plan.Method)));
			preview.Add(string.Format(Strings.RetroSetupView_Target, plan.Target));
			preview.Add(string.Format(Strings.RetroSetupView_Activation, SettingFormatter.Describe(plan.Activation)));
			preview.Add(string.Format(Strings.RetroSetupView_ApplicableYn, plan.CanApply ? Strings.RetroSetupForm_Yes_199 : Strings.RetroSetupForm_No_200));
			// Blockers are de-duplicated by value and warnings by message text, so repeated
			// entries from grouped changes show once.
			preview.AddRange(plan.Blockers.Distinct().Select(x => Strings.RetroSetupView_BlockedPrefix + x));
			preview.AddRange(plan.Warnings.DistinctBy(x => x.Message).Select(x => Strings.RetroSetupView_WarningPrefix + x.Message));
			// The HII config-routing section appears only with the preboot testbed enabled and
			// only for bit-level storage.
			if (_enablePrebootTestbed && pending.Setting.Storage?.Kind == SettingStorageKind.Bits)
			{
				var hiiPlan = HiiConfigRoutePlanner.Plan(_model.ConfigBlocks, _changes.Changes)
					.FirstOrDefault(x => x.Changes.Any(c => c.Setting.Id == pending.Setting.Id));
				if (hiiPlan is not null)
				{
					preview.Add("");
					preview.Add(Strings.RetroSetupView_PrebootHiiConfigRouting);
					preview.Add(string.Format(Strings.RetroSetupView_Routable, hiiPlan.CanRoute ? Strings.RetroSetupForm_Yes_199 : Strings.RetroSetupForm_No_200));
					if (hiiPlan.Path is not null) preview.Add("PATH: " + hiiPlan.Path);
					// Each routed range prints its offset, length, expected bytes and new bytes as
					// hex.
					preview.AddRange(hiiPlan.Ranges.Select(x => string.Format(Strings.RetroSetupView_RouteRange, x.Offset, x.Length, x.ExpectedHex, x.ValueHex)));
					preview.AddRange(hiiPlan.Blockers.Select(x => Strings.RetroSetupView_RouteBlockedPrefix + x));
					if (hiiPlan.ConfigResponse is { } response) preview.Add("ConfigResp: " + response);
					preview.Add(Strings.RetroSetupView_TestbedOnlyRouteConfig);
				}
			}
		}
		else if (orderedPending is not null)
		{
			// The ordered-list planner also receives the numeric and text change sets, not just
			// the ordered-list ones.
			var plan = OrderedListWritePlanner.Plan(_model.Machine, _orderedListChanges.Changes, _changes.Changes, _textChanges.Changes)
				.FirstOrDefault(x => x.Change.Setting.Id == orderedPending.Setting.Id);
			if (plan is null) return popup;
			// Replaces the generic header that preview was initialised with.
			preview[0] = Strings.RetroSetupView_StagedOrderedListWritePlan;
			preview.Add(string.Format(Strings.RetroSetupView_CurrentToNew, orderedPending.OldDisplay, orderedPending.NewDisplay));
			// The backend shown is fixed to the Question write method rather than read from the
			// plan; the text branch below does the same.
			preview.Add(string.Format(Strings.RetroSetupView_Backend, SettingFormatter.Describe(SettingWriteMethod.Question)));
			preview.Add(string.Format(Strings.RetroSetupView_Target, plan.Target));
			preview.Add(string.Format(Strings.RetroSetupView_Activation, SettingFormatter.Describe(plan.Activation)));
			preview.Add(string.Format(Strings.RetroSetupView_ApplicableYn, plan.CanApply ? Strings.RetroSetupForm_Yes_199 : Strings.RetroSetupForm_No_200));
			preview.AddRange(plan.Blockers.Distinct().Select(x => Strings.RetroSetupView_BlockedPrefix + x));
			preview.AddRange(plan.Warnings.DistinctBy(x => x.Message).Select(x => Strings.RetroSetupView_WarningPrefix + x.Message));
		}
		else if (textPending is not null)
		{
			var plan = TextWritePlanner.Plan(_model.Machine, _textChanges.Changes, _changes.Changes)
				.FirstOrDefault(x => x.Change.Setting.Id == textPending.Setting.Id);
			if (plan is null) return popup;
			preview.Add(string.Format(Strings.RetroSetupView_CurrentToNewText, textPending.OldDisplay, textPending.NewDisplay));
			preview.Add(string.Format(Strings.RetroSetupView_Backend, SettingFormatter.Describe(SettingWriteMethod.Question)));
			preview.Add(string.Format(Strings.RetroSetupView_Target, plan.Target));
			preview.Add(string.Format(Strings.RetroSetupView_Activation, SettingFormatter.Describe(plan.Activation)));
			preview.Add(string.Format(Strings.RetroSetupView_ApplicableYn, plan.CanApply ? Strings.RetroSetupForm_Yes_199 : Strings.RetroSetupForm_No_200));
			preview.AddRange(plan.Blockers.Distinct().Select(x => Strings.RetroSetupView_BlockedPrefix + x));
			preview.AddRange(plan.Warnings.DistinctBy(x => x.Message).Select(x => Strings.RetroSetupView_WarningPrefix + x.Message));
		}
		preview.Add("");
		// DetailsPopup puts the prompt at index 0, the help at 1 only when it is not blank, then a
		// blank line. The preview therefore goes just after that blank line and before the Source
		// line. Example: with help, lines are prompt, help, "", so the insert index is 3. Math.Min
		// keeps the index inside a shorter list.
		int insert = Math.Min(lines.Count, string.IsNullOrWhiteSpace(row.Setting.Help) ? 2 : 3);
		lines.InsertRange(insert, preview);
		// Copies every other popup field from the base popup and replaces only Lines.
		return new()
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

	/// <summary>
	/// Returns a read-only popup that sets only Title, Lines and Footer, with no options or input.
	/// Sections appear only when their data is present. pending, when given, adds a current-to-new
	/// line near the end.
	/// </summary>
	internal static RetroPopup DetailsPopup(SetupPresentationEntry row, PendingChange? pending = null)
	{
		// Local helper that maps a bool to the localized Yes or No text.
		string Yn(bool value) => value ? Strings.RetroSetupForm_Yes_199 : Strings.RetroSetupForm_No_200;
		var item = row.Setting;
		var capabilities = item.Capabilities;
		List<string> lines = [RetroText.Clean(item.Prompt)];
		if (!string.IsNullOrWhiteSpace(item.Help))
			lines.Add(RetroText.Clean(item.Help));
		lines.Add("");
		var provenance = item.Provenance;
		// The provenance detail is appended after a dash only when it is non-null.
		lines.Add(string.Format(Strings.RetroSetupForm_Source, SettingFormatter.Describe(item.Source), provenance.Provider)
			+ (provenance.Detail is null ? "" : " - " + provenance.Detail));
		if (provenance.FormSetGuid is { } formSet)
			lines.Add(string.Format(Strings.RetroSetupForm_FormXX4, RetroText.Clean(provenance.FormTitle), provenance.FormId, RetroText.Clean(provenance.FormSetTitle), formSet));
		if (row.ShortcutPath is not null)
			lines.Add(string.Format(Strings.RetroSetupForm_RendarenShortcutToFirmwareForm, row.ShortcutPath));
		// Shows the question id and flags, followed by the IFR offset when one is known. Without a
		// question id, the offset still gets its own line.
		if (provenance.QuestionId is { } qid)
			lines.Add(string.Format(Strings.RetroSetupForm_QuestionXX4FlagsXX2, qid, provenance.QuestionFlags)
				+ (provenance.IfrOffset is { } offset ? string.Format(Strings.RetroSetupForm_IfrOffsetXX, offset) : ""));
		else if (provenance.IfrOffset is { } ifrOffset)
			lines.Add(string.Format(Strings.RetroSetupForm_IfrOffsetXX_207, ifrOffset));
		lines.Add(string.Format(Strings.RetroSetupForm_Type, SettingFormatter.Describe(item.Kind), item.ValueType is null ? "" : " / " + item.ValueType));
		// When the current value carries text, only its origin and method follow the formatted
		// value. Otherwise the raw value comes first. With no current value nothing is appended.
		lines.Add(string.Format(Strings.RetroSetupForm_Value, FormatValue(row)) + (item.Current is { } current ? current.Text is not null ? string.Format(Strings.RetroSetupView_TextOrigin, SettingFormatter.Describe(current.Origin), SettingFormatter.Describe(current.Method)) : string.Format(Strings.RetroSetupForm_Raw, current.Raw, SettingFormatter.Describe(current.Origin), SettingFormatter.Describe(current.Method)) : ""));
		if (item.Snapshot is { } snapshot)
			lines.Add(snapshot.Text is not null ? string.Format(Strings.RetroSetupView_SnapshotText, SettingFormatter.Format(item, snapshot), SettingFormatter.Describe(snapshot.Method)) : string.Format(Strings.RetroSetupForm_SnapshotRaw, SettingFormatter.Format(item, snapshot), snapshot.Raw, SettingFormatter.Describe(snapshot.Method)));
		// Default id 0 is labelled Standard, 1 Manufacturing, and any other id by number (for
		// example 5 becomes "#5"). A default without a value shows the expression placeholder.
		foreach (var declared in item.Defaults)
			lines.Add(string.Format(Strings.RetroSetupForm_Default_212, declared.DefaultId == 0 ? Strings.RetroSetupForm_Standard : declared.DefaultId == 1 ? Strings.RetroSetupForm_Manufacturing : $"#{declared.DefaultId}")
				+ ": " + (declared.Value is { } defaultValue ? SettingFormatter.Format(item, defaultValue) : Strings.Detail_Expression) + " (" + declared.Source + ")");
		if (item.Minimum is not null || item.Maximum is not null)
			lines.Add(string.Format(Strings.RetroSetupForm_RangeStep, item.Minimum, item.Maximum, item.Step));
		if (item.MinimumSize is not null || item.MaximumSize is not null)
			lines.Add(string.Format(Strings.RetroSetupView_SizeCharacters, item.MinimumSize ?? 0, item.MaximumSize ?? 0));
		if (item.MaxContainers is { } maxContainers)
			lines.Add(string.Format(Strings.RetroSetupView_OrderedListMaxItems, maxContainers) + (item.ValueFlags is { } orderedFlags ? string.Format(Strings.RetroSetupView_OrderedListUniqueEmpty, (orderedFlags & 1) != 0 ? Strings.RetroSetupForm_Yes_199 : Strings.RetroSetupForm_No_200, (orderedFlags & 2) != 0 ? Strings.RetroSetupForm_No_200 : Strings.RetroSetupView_Allowed) : ""));
		if (item.ValueFlags is { } questionFlags)
			lines.Add(Strings.RetroSetupView_TypeFlags + DescribeQuestionFlags(item.ValueType, questionFlags));
		if (item.Storage is { } storage)
			lines.Add(Strings.RetroSetupForm_Storage + storage.Describe() + (storage.DeclaredSize is { } declaredSize ? string.Format(Strings.RetroSetupForm_IfrSize, declaredSize) : ""));
		if (item.Live is { } live)
			lines.Add(string.Format(Strings.RetroSetupForm_Live, SettingFormatter.Describe(live.State), live.Detail));
		// Availability is checked in order of precedence: suppressed, then unresolved conditions,
		// then grayed out or disabled (Inactive), and only then Active.
		lines.Add(string.Format(Strings.RetroSetupForm_Availability, item.State.Suppressed ? Strings.RetroSetupForm_Suppressed : item.State.HasUnknownConditions ? Strings.RetroSetupForm_Unresolved_86 : item.State.GrayedOut || item.State.Disabled ? Strings.RetroSetupForm_Inactive : Strings.RetroSetupForm_Active));
		if (row.NavigationIssue is not null)
			lines.Add(Strings.RetroSetupForm_Navigation + row.NavigationIssue);
		if (row.Alternatives.Count > 0)
			lines.Add(Strings.RetroSetupForm_UnresolvedTextVariants + string.Join(" / ", row.Alternatives.Select(x => x.Setting.StaticText)));
		foreach (var condition in item.Conditions)
			lines.Add(condition.Type + ": " + string.Join(" ", condition.Expression.Select(DescribeExpressionToken)));
		foreach (var validation in item.Validations)
		{
			string timeout = validation.TimeoutSeconds is { } seconds ? string.Format(Strings.RetroSetupView_ValidationTimeout, seconds) : "";
			lines.Add(string.Format(Strings.RetroSetupView_Validation, validation.Type, timeout) + string.Join(" ", validation.Expression.Select(DescribeExpressionToken)));
			if (!string.IsNullOrWhiteSpace(validation.Message))
				lines.Add(Strings.RetroSetupView_FirmwareMessage + RetroText.Clean(validation.Message));
		}
		lines.Add("");
		lines.Add(string.Format(Strings.RetroSetupForm_DiscoverReadWriteApply, Yn(capabilities.CanDiscover), Yn(capabilities.CanRead), Yn(capabilities.CanWrite), Yn(capabilities.CanApply)));
		lines.Add(string.Format(Strings.RetroSetupForm_ReadWriteActivation, SettingFormatter.Describe(capabilities.ReadMethod), SettingFormatter.Describe(capabilities.WriteMethod), SettingFormatter.Describe(capabilities.Activation)));
		// Scalar settings list every evidence fact. Other kinds show a single visibility category
		// and reason, and only when visibility is set.
		if (item.Kind == SettingKind.Scalar)
		{
			lines.Add("");
			lines.Add(Strings.RetroSetupView_Evidence);
			foreach (var fact in SettingExplorerFacts.Describe(item))
				lines.Add("  " + fact.Text + (fact.Detail is null ? "" : ": " + RetroText.Clean(fact.Detail)));
		}
		else if (item.Visibility is { } visibility)
		{
			lines.Add("");
			lines.Add(Strings.RetroSetupView_Evidence);
			lines.Add("  " + SettingFormatter.Describe(visibility.Category) + ": " + RetroText.Clean(visibility.Reason));
		}
		if (capabilities.BackendResolution is { } resolution)
		{
			lines.Add(string.Format(Strings.RetroSetupView_BackendPath, SettingFormatter.Describe(resolution.Route)));
			lines.Add(string.Format(Strings.RetroSetupView_Provider, resolution.Provider));
			lines.Add(string.Format(Strings.RetroSetupView_ProviderTarget, resolution.Target));
			lines.Add(Strings.RetroSetupView_BackendDetail + resolution.Detail);
		}
		if (capabilities.WriteTarget is not null)
			lines.Add(Strings.RetroSetupForm_WriteTarget + capabilities.WriteTarget);
		lines.Add(Strings.RetroSetupForm_Reason + capabilities.Reason);
		if (pending is not null)
			lines.Add(string.Format(Strings.RetroSetupForm_Pending_230, pending.OldDisplay, pending.NewDisplay));
		// Each option prints its cleaned text, its value and, for the default option, a suffix.
		if (item.Options.Count > 0)
			lines.AddRange(item.Options.Select(x => $"  {RetroText.Clean(x.Text)} = {x.Value}{(x.IsDefault ? Strings.Detail_DefaultSuffix : "")}"));
		return new()
		{
			Title = Strings.RetroSetupForm_SetupItem,
			Lines = lines,
			Footer = Strings.RetroSetupForm_PgupPgdnScrollFirmwareActionsAreNeverExecuted
		};
	}

	/// <summary>
	/// Always starts with the flags as two hex digits, then adds decoded meanings for the String,
	/// OrderedList, Date and Time types. For Date and Time, bits 0 to 2 name the hidden fields,
	/// null entries are filtered out, and a clock-storage part is always added. Example: a Date
	/// with 0x15 lists year hidden, day hidden and the clock storage for 0x10.
	/// </summary>
	private static string DescribeQuestionFlags(string? valueType, byte flags)
	{
		return valueType switch
		{
			"String" => $"0x{flags:X2}{((flags & 1) != 0 ? Strings.RetroSetupView_FlagMultiLine : "")}",
			"OrderedList" => $"0x{flags:X2}{((flags & 1) != 0 ? Strings.RetroSetupView_FlagUniqueSet : "")}{((flags & 2) != 0 ? Strings.RetroSetupView_FlagNoEmptySet : "")}",
			"Date" => $"0x{flags:X2} ({string.Join(", ", new[] { (flags & 1) != 0 ? Strings.RetroSetupView_YearHidden : null, (flags & 2) != 0 ? Strings.RetroSetupView_MonthHidden : null, (flags & 4) != 0 ? Strings.RetroSetupView_DayHidden : null, string.Format(Strings.RetroSetupView_ClockStorage, DescribeClockStorage(flags)) }.Where(x => x is not null))})",
			"Time" => $"0x{flags:X2} ({string.Join(", ", new[] { (flags & 1) != 0 ? Strings.RetroSetupView_HourHidden : null, (flags & 2) != 0 ? Strings.RetroSetupView_MinuteHidden : null, (flags & 4) != 0 ? Strings.RetroSetupView_SecondHidden : null, string.Format(Strings.RetroSetupView_ClockStorage, DescribeClockStorage(flags)) }.Where(x => x is not null))})",
			_ => $"0x{flags:X2}"
		};
	}

	/// <summary>
	/// Looks only at bits 4 and 5 (mask 0x30): 0x10 is time storage, 0x20 is wakeup storage, and
	/// both 0x00 and 0x30 fall to normal. Example: 0x15 &amp; 0x30 is 0x10.
	/// </summary>
	private static string DescribeClockStorage(byte flags) => (flags & 0x30) switch
	{
		0x10 => Strings.RetroSetupView_ClockStorageTime,
		0x20 => Strings.RetroSetupView_ClockStorageWakeup,
		_ => Strings.RetroSetupView_ClockStorageNormal,
	};

	/// <summary>
	/// Renders a token as its type, followed by its detail in parentheses when a detail exists.
	/// </summary>
	private static string DescribeExpressionToken(FirmwareSetupExpressionToken token)
		=> token.Type + (token.Detail is null ? "" : "(" + token.Detail + ")");
}
