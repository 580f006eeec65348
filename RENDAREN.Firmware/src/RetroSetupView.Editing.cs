/*
 * Handles the setup screen's editing and exit flows by building RetroPopup dialogs and storing the
 * active one in _popup; each dialog's Confirm or ConfirmInput callback then acts on the choice.
 * Rendaren action rows, the per-type edit popups and the ordered-list editor all end in one of
 * three steps: staging a value, replacing _popup with a further popup, or calling RequestExit. The
 * three change stores (_changes, _textChanges, _orderedListChanges) are shared state, and after
 * any change to them the code calls InvalidatePreparedPrebootPlan and then
 * _navigation.RefreshProjection. Ordered-list edits always work on copies of the byte array, are
 * validated before staging, and may need a warning confirmation first. A static icon painter and a
 * digit-key helper are also defined here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.Firmware.Core.Evidence;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Firmware;

public sealed partial class RetroSetupView : UserControl, IPaletteAware
{
    /// <summary>
    /// Returns true when the row's setting id is one of the three Rendaren actions and false for
    /// any other id, so the caller can fall back to normal editing. The exit case returns true even
    /// when no ExitRequested handler is attached, in which case no popup opens.
    /// </summary>
    private bool HandleRendarenAction(SetupPresentationEntry row)
    {
        switch (row.Setting.Id)
        {
            case "rendaren:save-pending":
                // In read-only mode a notice opens instead of the save dialog, so nothing can be
                // written.
                _popup = IsReadOnly ? ReadOnlyNotice() : SavePopup();
                return true;
            case "rendaren:discard-pending":
                _popup = new RetroPopup
                {
                    Title = RENDAREN.Firmware.Strings.SetupPresentationModel_DiscardPendingChanges,
                    Lines =
                    [
                        string.Format(RENDAREN.Firmware.Strings.RetroSetupView_DiscardAllStagedChanges, PendingCount),
                        RENDAREN.Firmware.Strings.RetroSetupView_NoFirmwareSettingWillBeWritten
                    ],
                    Options = [RENDAREN.Firmware.Strings.RetroSetupView_Discard, RENDAREN.Firmware.Strings.RetroSetupForm_Cancel],
                    Selected = 1,
                    Confirm = choice =>
                    {
                        // Only option 0 (Discard) acts; Cancel, at index 1 and selected by
                        // default, leaves every staged change as it is.
                        if (choice != 0)
                        {
                            return;
                        }
                        // All three stores are cleared together so that PendingCount falls to zero
                        // and no text or ordered-list edit survives a discard.
                        _changes.Clear();
                        _textChanges.Clear();
                        _orderedListChanges.Clear();
                        // Any prepared preboot plan was built from the staged changes it replaces,
                        // so it is invalidated before the navigation projection is refreshed.
                        InvalidatePreparedPrebootPlan();
                        _navigation?.RefreshProjection();
                    }
                };
                return true;
            case "rendaren:exit":
                if (ExitRequested != null)
                {
                    _popup = ExitPopup();
                }
                return true;
            default:
                return false;
        }
    }

    private void RequestExit()
        => ExitRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Picks exactly one exit dialog, checking in this order: pending changes (with or without a
    /// prepared preboot plan), a live-discovery collector return state, a scheduled preboot apply,
    /// a required restart, and finally a plain confirmation. Only the first match is shown, so
    /// pending changes always hide the other notices.
    /// </summary>
    private RetroPopup ExitPopup()
    {
        if (PendingCount != 0)
        {
            if (HasPreparedPrebootPlan)
            {
                // With a prepared plan there are four choices, and Cancel (index 3) is selected by
                // default; it matches no case below and leaves everything in place.
                return new RetroPopup
                {
                    Title = RENDAREN.Firmware.Strings.RetroSetupView_ExitPrebootPlanPrepared,
                    Lines = [
                        string.Format(RENDAREN.Firmware.Strings.RetroSetupView_ChangesPendingWithPrebootHandOff, PendingCount),
                        RENDAREN.Firmware.Strings.RetroSetupView_LeavingThePlanSchedulesIt,
                        RENDAREN.Firmware.Strings.RetroSetupView_DiscardingRemovesChangesAndHandOff],
                    Options = [
                        RENDAREN.Firmware.Strings.RetroSetupView_ExitWithPrebootPlan,
                        RENDAREN.Firmware.Strings.RetroSetupView_ReviewSaveChanges,
                        RENDAREN.Firmware.Strings.RetroSetupView_DiscardPlanAndExit,
                        RENDAREN.Firmware.Strings.RetroSetupForm_Cancel
                    ],
                    Selected = 3,
                    Confirm = choice =>
                    {
                        switch (choice)
                        {
                            case 0:
                                // Exits without clearing anything, so both the staged changes and
                                // the prepared plan stay in place.
                                RequestExit();
                                break;
                            case 1:
                                // Replaces this dialog with the save dialog instead of exiting.
                                _popup = SavePopup();
                                break;
                            case 2:
                                // Clears every store and drops the plan before exiting, the same
                                // steps as the discard action.
                                _changes.Clear();
                                _textChanges.Clear();
                                _orderedListChanges.Clear();
                                InvalidatePreparedPrebootPlan();
                                RequestExit();
                                break;
                        }
                    }
                };
            }
            // Reached only when changes are pending but no preboot plan is prepared; Cancel (index
            // 2) is the default.
            return new RetroPopup
            {
                Title = RENDAREN.Firmware.Strings.RetroSetupView_ExitPendingChanges,
                Lines =
                [
                    string.Format(RENDAREN.Firmware.Strings.RetroSetupView_ChangesAreStillPending, PendingCount),
                    RENDAREN.Firmware.Strings.RetroSetupView_ReviewTheWritePlanBeforeLeaving
                ],
                Options = [RENDAREN.Firmware.Strings.RetroSetupView_ReviewSaveChanges, RENDAREN.Firmware.Strings.RetroSetupView_DiscardAndExit, RENDAREN.Firmware.Strings.RetroSetupForm_Cancel],
                Selected = 2,
                Confirm = choice =>
                {
                    switch (choice)
                    {
                        case 0:
                            _popup = SavePopup();
                            break;
                        case 1:
                            _changes.Clear();
                            _textChanges.Clear();
                            _orderedListChanges.Clear();
                            InvalidatePreparedPrebootPlan();
                            RequestExit();
                            break;
                    }
                }
            };
        }
        // The pattern match binds the non-null return state so its boot number can be placed in
        // the message.
        if (_collectorReturnState is { } collector)
        {
            return new RetroPopup
            {
                Title = RENDAREN.Firmware.Strings.RetroSetupView_LiveDiscoveryPrepared,
                Lines =
                [
                    string.Format(RENDAREN.Firmware.Strings.RetroSetupView_LiveDiscoveryPreparedLine, collector.BootNumber),
                    RENDAREN.Firmware.Strings.RetroSetupView_LiveDiscoveryReturnHint
                ],
                Options = [RENDAREN.Firmware.Strings.RetroSetupForm_Exit, RENDAREN.Firmware.Strings.RetroSetupForm_Cancel],
                Selected = 1,
                Confirm = choice =>
                {
                    if (choice == 0)
                    {
                        RequestExit();
                    }
                }
            };
        }
        // The boot number falls back to 0 in the text when none was recorded.
        if (_prebootScheduled)
        {
            return new RetroPopup
            {
                Title = RENDAREN.Firmware.Strings.RetroSetupView_ExitPrebootApplyScheduled,
                Lines =
                [
                    string.Format(RENDAREN.Firmware.Strings.RetroSetupView_BootIsScheduledThroughBootNext, _prebootBootNumber ?? 0),
                    RENDAREN.Firmware.Strings.RetroSetupView_RouteConfigIntentCopiedToEsp,
                    RENDAREN.Firmware.Strings.RetroSetupView_ExitAndRebootWhenReady
                ],
                Options = [RENDAREN.Firmware.Strings.RetroSetupForm_Exit, RENDAREN.Firmware.Strings.RetroSetupForm_Cancel],
                Selected = 1,
                Confirm = choice =>
                {
                    if (choice == 0)
                    {
                        RequestExit();
                    }
                }
            };
        }
        // _restartRequiredChanges is the count written into the message line.
        if (_restartRequired)
        {
            return new RetroPopup
            {
                Title = RENDAREN.Firmware.Strings.RetroSetupView_ExitRestartRequired,
                Lines =
                [
                    RENDAREN.Firmware.Strings.RetroSetupForm_QuitTheRendarenSetupUtility,
                    string.Format(RENDAREN.Firmware.Strings.RetroSetupView_WrittenChangesStillRequireRestart, _restartRequiredChanges),
                    RENDAREN.Firmware.Strings.RetroSetupView_WritesAreJournaledAndVerifiedAfterBoot
                ],
                Options = [RENDAREN.Firmware.Strings.RetroSetupForm_Exit, RENDAREN.Firmware.Strings.RetroSetupForm_Cancel],
                Selected = 1,
                Confirm = choice =>
                {
                    if (choice == 0)
                    {
                        RequestExit();
                    }
                }
            };
        }
        return new RetroPopup
        {
            Title = RENDAREN.Firmware.Strings.RetroSetupForm_Exit,
            Lines = [RENDAREN.Firmware.Strings.RetroSetupForm_QuitTheRendarenSetupUtility, RENDAREN.Firmware.Strings.RetroSetupForm_NoChangesArePending],
            Options = [RENDAREN.Firmware.Strings.RetroSetupForm_Exit, RENDAREN.Firmware.Strings.RetroSetupForm_Cancel],
            Selected = 1,
            Confirm = choice =>
            {
                if (choice == 0)
                {
                    RequestExit();
                }
            }
        };
    }

    /// <summary>
    /// Appends one typed character to the popup's input, and only when the popup has a non-null
    /// Input and FreeTextInput set. Control characters return early without being marked handled,
    /// so other key handling still sees them. When the input already holds InputMaxLength
    /// characters, the key is dropped but still marked handled.
    /// </summary>
    private void HandleKeyPress(object sender, KeyPressEventArgs e)
    {
        RetroPopup popup = _popup;
        if (popup?.Input == null || !popup.FreeTextInput || char.IsControl(e.KeyChar))
        {
            return;
        }
        if (popup.Input.Length < popup.InputMaxLength)
        {
            popup.Input += e.KeyChar;
        }
        // Repaints so the new input shows at once.
        _canvas.Invalidate();
        e.Handled = true;
    }

    /// <summary>
    /// Maps both top-row and numeric-keypad digit keys to their character by offset from the zero
    /// key; for example Keys.NumPad7 minus Keys.NumPad0 is 7, giving '7'. Any other key yields
    /// null.
    /// </summary>
    private static char? DigitOf(Keys key)
        => key is >= Keys.D0 and <= Keys.D9
            ? (char?)('0' + (key - Keys.D0))
            : key is >= Keys.NumPad0 and <= Keys.NumPad9
                ? (char?)('0' + (key - Keys.NumPad0))
                : null;

    /// <summary>
    /// Gives the canvas keyboard focus on click so that later key events reach it.
    /// </summary>
    private void CanvasMouseDown(object sender, MouseEventArgs e)
        => _canvas.Focus();

    /// <summary>
    /// Paints the icon in a 64-by-64 design space scaled to the requested size, so size 32 gives a
    /// scale of 0.5 and every coordinate is halved. It uses the default palette, not the control's
    /// current colours. The returned bitmap belongs to the caller; the Graphics object is disposed
    /// when the method returns.
    /// </summary>
    public static Bitmap CreateIcon(int size)
    {
        Bitmap bitmap = new(size, size);
        using Graphics graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.ScaleTransform(size / 64f, size / 64f);
        using (GraphicsPath outer = new())
        {
            // Four 16-unit arcs, one at each corner, join into a rounded square from 2 to 62 with
            // a corner radius of 8.
            outer.AddArc(2, 2, 16, 16, 180, 90);
            outer.AddArc(46, 2, 16, 16, 270, 90);
            outer.AddArc(46, 46, 16, 16, 0, 90);
            outer.AddArc(2, 46, 16, 16, 90, 90);
            outer.CloseFigure();
            using SolidBrush bg = new(RetroSetupColors.Default.Screen);
            graphics.FillPath(bg, outer);
        }
        using SolidBrush panel = new(RetroSetupColors.Default.Panel);
        graphics.FillRectangle(panel, 10, 30, 44, 24);
        using Pen rows = new(RetroSetupColors.Default.Item, 3);
        // Draws three rows at y 36, 42 and 48; the middle one ends at x 40 rather than 48, so it
        // looks shorter.
        for (int y = 36; y <= 48; y += 6)
        {
            graphics.DrawLine(rows, 14, y, y == 42 ? 40 : 48, y);
        }
        using Pen mark = new(RetroSetupColors.Default.Logo, 3)
        {
            LineJoin = LineJoin.Round
        };
        // An open chevron whose apex is at (32, 9), above the panel.
        graphics.DrawPolygon(mark, [new PointF(20, 24), new PointF(32, 9), new PointF(44, 24)]);
        return bitmap;
    }

    /// <summary>
    /// Builds a plain notice with a single OK option and no Confirm callback.
    /// </summary>
    private static RetroPopup Message(string title, params string[] lines)
        => new()
        {
            Title = title,
            Lines = lines,
            Options = [RENDAREN.Firmware.Strings.RetroSetupForm_Ok]
        };

    /// <summary>
    /// The checks run in order: read-only mode shows details only, and then ValueType decides
    /// between the string, ordered-list and date/time editors. Every other type goes to
    /// SelectPopup, with a callback that shows an invalid-value notice when typed text is not a
    /// decimal number.
    /// </summary>
    private RetroPopup EditPopup(SetupPresentationEntry row)
    {
        if (IsReadOnly)
        {
            return DetailsPopupFor(row);
        }
        if (row.Setting.ValueType == "String")
        {
            return TextEditPopup(row);
        }
        if (row.Setting.ValueType == "OrderedList")
        {
            return OrderedListPopup(row);
        }
        if (row.Setting.ValueType is "Date" or "Time")
        {
            return DateTimeEditPopup(row);
        }
        return SelectPopup(
            row,
            Pending(row),
            value => RequestStage(row, value),
            text => _popup = Message(RENDAREN.Firmware.Strings.RetroSetupForm_InvalidValue, string.Format(RENDAREN.Firmware.Strings.RetroSetupForm_IsNotADecimalNumber, text)));
    }

    /// <summary>
    /// A staged value wins over the setting's current raw value, and with neither the input starts
    /// empty. The date or time is edited as free text and parsed on confirm.
    /// </summary>
    private RetroPopup DateTimeEditPopup(SetupPresentationEntry row)
    {
        EffectiveSetting setting = row.Setting;
        PendingChange pending = Pending(row);
        ulong? encoded = pending?.NewValue ?? setting.Current?.Raw;
        string type = setting.ValueType;
        string text = encoded.HasValue
            ? type == "Date" ? FirmwareDateTimeValue.FormatDate(encoded.Value) : FirmwareDateTimeValue.FormatTime(encoded.Value)
            : string.Empty;
        // Bits 0x01, 0x02 and 0x04 of ValueFlags each name a component (year/month/day or
        // hour/minute/second) to list as locked; a null flag byte counts as 0, so nothing is
        // listed. For example, flags 0x05 on a Date lists Year and Day.
        byte flags = setting.ValueFlags ?? 0;
        List<string> suppressed = [];
        if (type == "Date")
        {
            if ((flags & 0x01) != 0) suppressed.Add(RENDAREN.Firmware.Strings.RetroSetupView_Year);
            if ((flags & 0x02) != 0) suppressed.Add(RENDAREN.Firmware.Strings.RetroSetupView_Month);
            if ((flags & 0x04) != 0) suppressed.Add(RENDAREN.Firmware.Strings.RetroSetupView_Day);
        }
        else
        {
            if ((flags & 0x01) != 0) suppressed.Add(RENDAREN.Firmware.Strings.RetroSetupView_Hour);
            if ((flags & 0x02) != 0) suppressed.Add(RENDAREN.Firmware.Strings.RetroSetupView_Minute);
            if ((flags & 0x04) != 0) suppressed.Add(RENDAREN.Firmware.Strings.RetroSetupView_Second);
        }
        return new RetroPopup
        {
            Title = RetroText.Clean(setting.Prompt),
            Lines = [
                string.Format(RENDAREN.Firmware.Strings.RetroSetupForm_Current, (object)setting.DisplayValue),
                type == "Date" ? RENDAREN.Firmware.Strings.RetroSetupView_DateFormat : RENDAREN.Firmware.Strings.RetroSetupView_TimeFormat,
                .. suppressed.Count == 0 ? Array.Empty<string>() : [string.Format(RENDAREN.Firmware.Strings.RetroSetupView_SuppressedComponentsAreLocked, string.Join(", ", suppressed))]
            ],
            Input = text,
            FreeTextInput = true,
            InputMaxLength = type == "Date" ? 10 : 8,
            Footer = setting.Capabilities.CanApply ? RENDAREN.Firmware.Strings.RetroSetupForm_EnterStagesTheChangeF10Applies : RENDAREN.Firmware.Strings.RetroSetupView_EnterStagesTheChangeDryRunOrBlocked,
            ConfirmInput = value =>
            {
                // The time parser writes into the same out variable, so date holds the encoded
                // value in both cases.
                bool parsed = type == "Date"
                    ? FirmwareDateTimeValue.TryParseDate(value, out ulong date)
                    : FirmwareDateTimeValue.TryParseTime(value, out date);
                if (!parsed)
                {
                    // A parse failure replaces the editor with a notice and stages nothing.
                    _popup = Message(RENDAREN.Firmware.Strings.RetroSetupForm_InvalidValue, type == "Date" ? RENDAREN.Firmware.Strings.RetroSetupView_EnterAValidDate : RENDAREN.Firmware.Strings.RetroSetupView_EnterAValidTime);
                    return;
                }
                RequestStage(row, date);
            }
        };
    }

    /// <summary>
    /// Shows the staged or current ordered list with one entry per active slot, plus an Add item
    /// while free slots remain. Selecting an entry opens its move/remove popup. The options and
    /// actions lists are filled in step, so Confirm runs the action at the chosen index.
    /// </summary>
    private RetroPopup OrderedListPopup(SetupPresentationEntry row)
    {
        EffectiveSetting setting = row.Setting;
        OrderedListPendingChange pending = OrderedListPending(row);
        // The collection expression copies the source bytes, so later edits never change the
        // pending or current arrays in place.
        byte[] value = [.. (pending?.NewValue ?? setting.Current?.OrderedValues ?? Array.Empty<byte>())];
        // A missing or non-positive container count cannot be edited, and neither can an array
        // whose length differs from it; both show a notice instead.
        if ((setting.MaxContainers ?? 0) <= 0)
        {
            return Message(RENDAREN.Firmware.Strings.RetroSetupView_OrderedListUnavailable, RENDAREN.Firmware.Strings.RetroSetupView_NoValidMaxContainers);
        }
        if (value.Length != setting.MaxContainers)
        {
            return Message(RENDAREN.Firmware.Strings.RetroSetupView_OrderedListUnavailable, string.Format(RENDAREN.Firmware.Strings.RetroSetupView_ContainerCountMismatch, value.Length, setting.MaxContainers));
        }
        // A zero byte marks the end of the used slots, so the active count is the index of the
        // first zero, or the full length when there is none. For example, [3, 5, 0, 0] gives 2.
        int activeCount = Array.IndexOf(value, (byte)0);
        if (activeCount < 0)
        {
            activeCount = value.Length;
        }
        List<string> options = [];
        List<Action> actions = [];
        for (int i = 0; i < activeCount; i++)
        {
            int captured = i;
            byte entry = value[i];
            // Uses the matching option's trimmed text as the label, falling back to hex; a byte of
            // 10 without an option shows as 0x0A.
            string label = setting.Options.FirstOrDefault(option => option.Value == entry)?.Text?.Trim() ?? $"0x{entry:X2}";
            options.Add($"{i + 1}. {label}");
            // Each closure keeps its own copy of the loop index, so every entry opens the popup
            // for its own position.
            actions.Add(() => _popup = OrderedListItemPopup(row, value, captured));
        }
        if (activeCount < setting.MaxContainers)
        {
            options.Add(RENDAREN.Firmware.Strings.RetroSetupView_AddItem);
            // New items go into the first empty slot, which is at index activeCount.
            actions.Add(() => _popup = OrderedListAddPopup(row, value, activeCount));
        }
        if (options.Count == 0)
        {
            options.Add(RENDAREN.Firmware.Strings.RetroSetupView_AddItem);
            actions.Add(() => _popup = OrderedListAddPopup(row, value, 0));
        }
        return new RetroPopup
        {
            Title = RetroText.Clean(setting.Prompt),
            Lines = [
                string.Format(RENDAREN.Firmware.Strings.RetroSetupForm_Current, setting.DisplayValue),
                string.Format(RENDAREN.Firmware.Strings.RetroSetupView_Staged, SettingFormatter.FormatOrderedList(setting, value)),
                $"{string.Format(RENDAREN.Firmware.Strings.RetroSetupView_Containers, activeCount, setting.MaxContainers)}{(((setting.ValueFlags ?? 0) & 0x01) != 0 ? RENDAREN.Firmware.Strings.RetroSetupView_ContainersUnique : "")}{(((setting.ValueFlags ?? 0) & 0x02) != 0 ? RENDAREN.Firmware.Strings.RetroSetupView_ContainersNoEmpty : "")}"
            ],
            Options = options,
            Footer = setting.Capabilities.CanApply ? RENDAREN.Firmware.Strings.RetroSetupView_OrderedListFooterApplicable : RENDAREN.Firmware.Strings.RetroSetupView_OrderedListFooterBlocked,
            Confirm = choice => actions[choice]()
        };
    }

    /// <summary>
    /// Builds Move up, Move down and Remove actions for one slot, plus a Back option, which is
    /// always last and selected by default. Each action copies current and changes only the copy
    /// before asking for it to be staged.
    /// </summary>
    private RetroPopup OrderedListItemPopup(SetupPresentationEntry row, byte[] current, int index)
    {
        EffectiveSetting setting = row.Setting;
        byte entry = current[index];
        string label = setting.Options.FirstOrDefault(option => option.Value == entry)?.Text?.Trim() ?? $"0x{entry:X2}";
        // When bit 0x02 of ValueFlags is set, the Remove option is left out.
        bool uniqueOnly = ((setting.ValueFlags ?? 0) & 0x02) != 0;
        List<string> options = [];
        List<Action> actions = [];
        // The first slot has no Move up option.
        if (index > 0)
        {
            options.Add(RENDAREN.Firmware.Strings.RetroSetupView_MoveUp);
            actions.Add(() =>
                {
                    byte[] updated = [.. current];
                    (updated[index - 1], updated[index]) = (updated[index], updated[index - 1]);
                    RequestOrderedListStage(row, updated);
                });
        }
        int active = Array.IndexOf(current, (byte)0);
        if (active < 0)
        {
            active = current.Length;
        }
        // Move down is offered only when the next slot is also active, so an item is never swapped
        // into the zero-filled tail.
        if (index < active - 1)
        {
            options.Add(RENDAREN.Firmware.Strings.RetroSetupView_MoveDown);
            actions.Add(() =>
                {
                    byte[] updated = [.. current];
                    (updated[index], updated[index + 1]) = (updated[index + 1], updated[index]);
                    RequestOrderedListStage(row, updated);
                });
        }
        if (!uniqueOnly)
        {
            options.Add(RENDAREN.Firmware.Strings.RetroSetupView_Remove);
            actions.Add(() =>
                {
                    byte[] updated = [.. current];
                    // Removing shifts the later entries left by one and zeroes the last slot,
                    // keeping the length equal to the container count. For example, removing index
                    // 0 from [3, 5, 7, 0] gives [5, 7, 0, 0].
                    for (int writeIndex = index; writeIndex < updated.Length - 1; writeIndex++)
                    {
                        updated[writeIndex] = updated[writeIndex + 1];
                    }
                    updated[^1] = 0;
                    RequestOrderedListStage(row, updated);
                });
        }
        options.Add(RENDAREN.Firmware.Strings.RetroSetupView_Back);
        // Back rebuilds the list popup from the staged state, so it reflects any change already
        // staged.
        actions.Add(() => _popup = OrderedListPopup(row));
        return new RetroPopup
        {
            Title = $"{RetroText.Clean(setting.Prompt)} - {label}",
            Lines = [string.Format(RENDAREN.Firmware.Strings.RetroSetupView_PositionOf, index + 1, setting.MaxContainers)],
            Options = options,
            Selected = options.Count - 1,
            Confirm = choice => actions[choice]()
        };
    }

    /// <summary>
    /// Lists the option values that can be placed at insertIndex and stages a copy of the list with
    /// the chosen value written there.
    /// </summary>
    private RetroPopup OrderedListAddPopup(SetupPresentationEntry row, byte[] current, int insertIndex)
    {
        EffectiveSetting setting = row.Setting;
        // With bit 0x01 of ValueFlags set, values already present in the list are left out of the
        // choices.
        bool uniqueOnly = ((setting.ValueFlags ?? 0) & 0x01) != 0;
        HashSet<byte> existing = current.Where(value => value != 0).ToHashSet();
        // Only values from 1 to 255 fit in a byte slot without looking like the zero terminator;
        // null values fail the comparison and are excluded as well.
        SettingOption[] available = setting.Options
            .Where(option => option.Value > 0 && option.Value <= byte.MaxValue)
            .Where(option => !uniqueOnly || !existing.Contains((byte)option.Value!.Value))
            .ToArray();
        // When every option is filtered out, a notice is shown instead of an empty chooser.
        if (available.Length == 0)
        {
            return Message(RENDAREN.Firmware.Strings.RetroSetupView_OrderedList, RENDAREN.Firmware.Strings.RetroSetupView_NoAdditionalOptionCanBeAdded);
        }
        return new RetroPopup
        {
            Title = $"{RetroText.Clean(setting.Prompt)} - {RENDAREN.Firmware.Strings.RetroSetupView_Add}",
            Lines = [string.Format(RENDAREN.Firmware.Strings.RetroSetupView_AddAtPosition, insertIndex + 1)],
            Options = [.. available.Select(option => RetroText.Clean(option.Text))],
            Confirm = choice =>
                {
                    byte[] updated = [.. current];
                    updated[insertIndex] = (byte)available[choice].Value!.Value;
                    RequestOrderedListStage(row, updated);
                }
        };
    }

    /// <summary>
    /// Validates before staging. Any Error-severity issue rejects the value with its messages.
    /// Warnings alone open a confirmation whose default is Cancel. With no issues the value is
    /// staged straight away.
    /// </summary>
    private void RequestOrderedListStage(SetupPresentationEntry row, IReadOnlyList<byte> value)
    {
        // Read-only mode blocks staging here as well as at the edit entry point.
        if (IsReadOnly)
        {
            _popup = ReadOnlyNotice();
            return;
        }
        IReadOnlyList<ChangeIssue> issues = OrderedListChangeValidator.Validate(row.Setting, value);
        ChangeIssue[] blocking = [.. issues.Where(issue => issue.Severity == ChangeIssueSeverity.Error)];
        if (blocking.Length > 0)
        {
            _popup = Message(RENDAREN.Firmware.Strings.RetroSetupForm_ChangeRejected, blocking.Select(issue => issue.Message).ToArray());
            return;
        }
        ChangeIssue[] warnings = [.. issues.Where(issue => issue.Severity == ChangeIssueSeverity.Warning)];
        if (warnings.Length > 0)
        {
            // Takes a snapshot of the value so the confirmation stages exactly the list it
            // displayed.
            byte[] requested = [.. value];
            _popup = new RetroPopup
            {
                Title = RENDAREN.Firmware.Strings.RetroSetupView_ConfirmOrderedListWarning,
                Lines =
                [
                    $"{row.Setting.Prompt.Trim()}: {SettingFormatter.FormatOrderedList(row.Setting, row.Setting.Current?.OrderedValues ?? Array.Empty<byte>())} -> {SettingFormatter.FormatOrderedList(row.Setting, requested)}",
                    "",
                    .. warnings.Select(issue => $"! {issue.Message}")
                ],
                Options = [RENDAREN.Firmware.Strings.RetroSetupView_StageAnyway, RENDAREN.Firmware.Strings.RetroSetupForm_Cancel],
                Selected = 1,
                Confirm = choice =>
                {
                    if (choice == 0)
                    {
                        StageOrderedList(row, requested);
                    }
                }
            };
            return;
        }
        StageOrderedList(row, value);
    }

    /// <summary>
    /// The store can still reject the value, in which case only its error messages are shown and
    /// nothing else changes. On success the prepared preboot plan is invalidated and the navigation
    /// projection refreshed, so the row shows the staged order.
    /// </summary>
    private void StageOrderedList(SetupPresentationEntry row, IReadOnlyList<byte> value)
    {
        RENDAREN.Firmware.Core.Machine.StageResult result = _orderedListChanges.Stage(row.Setting, value);
        if (result.HasErrors)
        {
            _popup = Message(RENDAREN.Firmware.Strings.RetroSetupForm_ChangeRejected, result.Issues.Where(issue => issue.Severity == ChangeIssueSeverity.Error).Select(issue => issue.Message).ToArray());
            return;
        }
        InvalidatePreparedPrebootPlan();
        _navigation?.RefreshProjection();
    }
}
