/*
 * Draws and drives the individual rows of the text-mode setup screen. ProjectStagedEntry
 * recalculates each row's state as if the staged value changes were already applied, and HelpText
 * assembles the help pane text from the row, its pending plan and its value details. DrawRow
 * writes one list row into the character grid. RenderTextScreen turns the grid into pixels,
 * filling each run of same-styled cells once and drawing characters from a size-limited glyph
 * bitmap cache. HandleKeyDown sends keys to an open popup first and otherwise to navigation and
 * the function-key actions; ProcessCmdKey feeds it keys that have no Ctrl or Alt modifier.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text.Json;
using RENDAREN.Firmware.Core.Catalog;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Nvar;
using RENDAREN.UI.WinForms;
using TextForms;
namespace RENDAREN.Firmware;

public sealed partial class RetroSetupView : UserControl, IPaletteAware
{
    /// <summary>
    /// The two synthetic save and discard rows get one state when nothing is pending and another
    /// when something is. When the computed state matches the current one, the same row object is
    /// returned and no copy is made.
    /// </summary>
    private SetupPresentationEntry ProjectStagedEntry(SetupPresentationEntry row)
    {
        if (row.Setting.Id is "rendaren:save-pending" or "rendaren:discard-pending")
        {
            var pending = PendingCount == 0 ? new FirmwareSetupQuestionState(false, true, false, false) : new FirmwareSetupQuestionState(false, false, false, false);
            return pending == row.State ? row : Project(row, pending, row.HasUnknownVisibility);
        }
        // A setting with no conditions cannot change state through staging, so it is returned as
        // is.
        if (_model is null || row.Setting.Conditions.Count == 0) return row;
        var state = StagedSettingStateEvaluator.Evaluate(row.Setting, _model.Machine.Settings, _changes.Changes);
        // Visibility is unknown only when some SuppressIf condition evaluates to Unknown against
        // the staged changes. Other condition types do not affect this flag.
        var unknown = row.Entry.Conditions.Any(condition => condition.Type == "SuppressIf" &&
                                                            StagedSettingStateEvaluator.Evaluate(row.Setting, condition, _model.Machine.Settings, _changes.Changes) == FirmwareSetupConditionState.Unknown);
        return state == row.State && unknown == row.HasUnknownVisibility ? row : Project(row, state, unknown);
    }

    /// <summary>
    /// Builds a copy of the row that changes only the setting's State, through a record
    /// with-expression, and the unknown-visibility flag. Every other field is carried over.
    /// </summary>
    private static SetupPresentationEntry Project(SetupPresentationEntry row, FirmwareSetupQuestionState state, bool unknownVisibility) => new()
    {
        Setting = row.Setting with { State = state }, Entry = row.Entry, SourceFormSet = row.SourceFormSet, SourceForm = row.SourceForm,
        HasUnknownVisibility = unknownVisibility, Alternatives = row.Alternatives, ShortcutPath = row.ShortcutPath,
        Target = row.Target, TargetQuestionId = row.TargetQuestionId, NavigationIssue = row.NavigationIssue
    };

    /// <summary>
    /// Help parts are added in a fixed order and joined with spaces: navigation issue, location,
    /// alternative texts, availability, pending change, value details, clock storage note, and
    /// finally the firmware's own help. A null row yields only the no-help message.
    /// </summary>
    private string HelpText(SetupPresentationEntry? row)
    {
        if (row is null) return Strings.RetroSetupForm_NoHelpTextWasSuppliedByTheFirmware;
        var setting = row.Setting; var parts = new List<string>();
        if (row.NavigationIssue is not null) parts.Add(row.NavigationIssue);
        if (row.ShortcutPath is { } shortcutPath) parts.Add(string.Format(Strings.RetroSetupForm_FirmwareLocation, shortcutPath));
        if (row.Alternatives.Count > 0)
            parts.Add(Strings.RetroSetupForm_AlternativeFirmwareTexts +
                string.Join(" / ", row.Alternatives.Select(x => x.Setting.StaticText)) +
                Strings.RetroSetupForm_TheControllingValueIsUnavailableNoActiveVariantCanBeSelected);
        // Unknown conditions take precedence, so an inactive row with unresolved conditions is
        // described as unknown rather than inactive.
        if (setting.State.HasUnknownConditions)
            parts.Add(Strings.RetroSetupForm_AvailabilityUnknownThisDoesNotMeanTheValueIsMissing);
        else if (setting.State.Disabled || setting.State.GrayedOut)
            parts.Add(Strings.RetroSetupForm_InactiveEntry);
        // Only one pending kind is described, checked in the order value, ordered list, then text.
        // The matching planner runs again on every call to find the plan for this row.
        var change = Pending(row);
        if (change is not null && _model is not null)
        {
            var plan = WritePlanner.Plan(_model.Machine, _changes.Changes).FirstOrDefault(x => x.Changes.Any(c => c.Setting.Id == change.Setting.Id));
            if (plan is not null)
                parts.Add(string.Format(Strings.RetroSetupView_HelpPending,
                    change.OldDisplay, change.NewDisplay, SettingFormatter.Describe(plan.Method), SettingFormatter.Describe(plan.Activation)) + (plan.CanApply ? "." : Strings.RetroSetupView_HelpBlocked));
        }
        else if (OrderedListPending(row) is { } orderedChange && _model is not null)
        {
            var plan = OrderedListWritePlanner.Plan(_model.Machine, _orderedListChanges.Changes, _changes.Changes, _textChanges.Changes)
                .FirstOrDefault(x => x.Change.Setting.Id == orderedChange.Setting.Id);
            if (plan is not null)
                parts.Add(string.Format(Strings.RetroSetupView_HelpPendingOrder,
                    orderedChange.OldDisplay, orderedChange.NewDisplay, SettingFormatter.Describe(SettingWriteMethod.HiiRuntime), SettingFormatter.Describe(plan.Activation)) + (plan.CanApply ? "." : Strings.RetroSetupView_HelpBlocked));
        }
        else if (TextPending(row) is { } textChange && _model is not null)
        {
            var plan = TextWritePlanner.Plan(_model.Machine, _textChanges.Changes, _changes.Changes)
                .FirstOrDefault(x => x.Change.Setting.Id == textChange.Setting.Id);
            if (plan is not null)
                parts.Add(string.Format(Strings.RetroSetupView_HelpPendingText,
                    textChange.OldDisplay, textChange.NewDisplay, SettingFormatter.Describe(SettingWriteMethod.HiiRuntime), SettingFormatter.Describe(plan.Activation)) + (plan.CanApply ? "." : Strings.RetroSetupView_HelpBlocked));
        }
        // The snapshot value is added only when it differs from the current raw value. A setting
        // with no current value shows its missing-value text or "not read".
        if (setting.Kind == SettingKind.Value)
        {
            var value = setting.Capabilities;
            parts.Add(string.Format(Strings.RetroSetupForm_Value, setting.Current is null ? setting.MissingValueText ?? Strings.RetroSetupForm_NotRead : SettingFormatter.Format(setting, setting.Current.Raw)) +
                (setting.Snapshot is { } snapshot && snapshot.Raw != setting.Current?.Raw ? string.Format(Strings.RetroSetupForm_Snapshot, SettingFormatter.Format(setting, snapshot.Raw)) : "") +
                string.Format(Strings.RetroSetupForm_Write, value.CanApply ? Strings.RetroSetupForm_Applicable_65 : value.CanWrite ? Strings.RetroSetupForm_PossibleNotApplied : Strings.RetroSetupForm_NotAvailable) + string.Format(Strings.RetroSetupForm_Via, SettingFormatter.Describe(value.WriteMethod), SettingFormatter.Describe(value.Activation)));
            if (setting.StandardDefault?.Value is { } standardDefault)
                parts.Add(string.Format(Strings.RetroSetupForm_Default, SettingFormatter.Format(setting, standardDefault)));
        }
        else if (setting.Kind == SettingKind.Action)
            parts.Add(Strings.RetroSetupForm_FirmwareActionNotExecuted);
        else if (setting.Kind == SettingKind.String && setting.Source == SettingSourceKind.ReportHex)
            parts.Add(Strings.RetroSetupForm_TextFromTheHiiExportEmptyTextOrNACanBeFirmwarePlaceholders);
        // For an unread Date or Time value, the storage bits are taken from ValueFlags with mask
        // 0x30. 0 means the value was not captured, 0x10 the system clock, 0x20 the wakeup clock,
        // and 0x30 a reserved mode. For example, flags 0x15 select 0x10. Null flags count as 0.
        if (setting.Kind == SettingKind.Value && setting.Current is null && setting.ValueType is "Date" or "Time")
        {
            var storage = setting.ValueFlags.GetValueOrDefault() & 0x30;
            parts.Add(storage switch
            {
                0 => string.Format(Strings.RetroSetupView_ClockValueNotCaptured, setting.ValueType == "Date" ? Strings.RetroSetupForm_Date : Strings.RetroSetupForm_Time),
                0x10 => Strings.RetroSetupView_SystemClockNotHandled,
                0x20 => Strings.RetroSetupView_WakeupClockNotHandled,
                _ => string.Format(Strings.RetroSetupView_ClockReservedStorageMode, setting.ValueType == "Date" ? Strings.RetroSetupForm_Date : Strings.RetroSetupForm_Time)
            });
        }
        parts.Add(string.IsNullOrWhiteSpace(setting.Help) ? Strings.RetroSetupForm_NoHelpTextWasSuppliedByTheFirmware : setting.Help);
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Lays out a row by column: column 2 holds a status marker, column 3 the navigation arrow,
    /// column 4 the pending star, the name starts at column 5, and a bracketed value sits just left
    /// of the split. The marker has priority: blocked '!', then warning '~', then
    /// hidden-in-diagnostics '-', then unknown conditions '?'.
    /// </summary>
    private void DrawRow(BiosTextScreen screen, int r, int split, SetupPresentationEntry row, bool selected,
        PendingChange? pending, WritePlan? pendingPlan, TextPendingChange? textPending, TextWritePlan? textPendingPlan, OrderedListPendingChange? orderedPending, OrderedListWritePlan? orderedPendingPlan)
    {
        var kind = row.Setting.Kind;
        var inactive = row.State.GrayedOut || row.State.Disabled;
        var informational = kind is SettingKind.String or SettingKind.Subtitle;
        var bg = selected ? _colors.Selection : _colors.Panel;
        var fg = selected ? _colors.SelectionText : inactive ? _colors.Inactive : informational ? _colors.Text : _colors.Item;
        // The selection bar covers columns 2 to split - 3, so it stops before the divider.
        if (selected) screen.Fill(2, r, split - 4, 1, ' ', fg, bg);
        // Rows that cannot be selected show only their prompt, with no markers or value.
        if (!SetupNavigation.IsSelectable(row)) { screen.Write(3, r, RetroText.Ellipsis(row.Setting.Prompt, split - 6), fg, bg); return; }
        if (pendingPlan?.CanApply == false || textPendingPlan?.CanApply == false || orderedPendingPlan?.CanApply == false) screen.Put(2, r, '!', selected ? _colors.SelectionText : _colors.Pending, bg);
        else if (pendingPlan?.Warnings is { Count: > 0 } || textPendingPlan?.Warnings is { Count: > 0 } || orderedPendingPlan?.Warnings is { Count: > 0 }) screen.Put(2, r, '~', selected ? _colors.SelectionText : _colors.Warning, bg);
        else if (_diagnosticsMode && row.Setting.Visibility is { IsHidden: true }) screen.Put(2, r, '-', fg, bg);
        else if (row.State.HasUnknownConditions) screen.Put(2, r, '?', fg, bg);
        if (kind == SettingKind.Navigation) screen.Put(3, r, '►', fg, bg);
        if (pending is not null || textPending is not null || orderedPending is not null) screen.Put(4, r, '*', selected ? _colors.SelectionText : _colors.Pending, bg);
        var value = FormatRowValue(row, pending, textPending, orderedPending);
        // The [IMG] prefix marks form sets defined from an external source when the model itself
        // did not come from an image.
        var name = row.SourceFormSet?.DefinitionSource == HiiDefinitionSource.External && _model?.ImageSource != true ? "[IMG] " + row.Setting.Prompt : row.Setting.Prompt;
        // The name gets the full width when there is no value, and 39 columns when a value is
        // shown.
        screen.Write(5, r, RetroText.Ellipsis(name, value.Length == 0 ? split - 9 : 39), fg, bg);
        if (value.Length > 0)
        {
            // The value is cut to 19 characters plus brackets, so at most 21 columns. It is
            // right-aligned but never starts before column 45. For example, with a split of 68,
            // "[Enabled]" (9 columns) starts at column 56.
            value = "[" + RetroText.Ellipsis(value, 19) + "]";
            screen.Write(Math.Max(45, split - value.Length - 3), r, value,
                selected ? _colors.SelectionText : pending is not null || textPending is not null || orderedPending is not null ? _colors.Pending : inactive ? _colors.Inactive : _colors.Item, bg);
        }
    }

    /// <summary>
    /// The grid is centred horizontally, and vertically in the space between header and footer.
    /// Both offsets are clamped at 0, so an oversized grid is anchored at the top left below the
    /// header.
    /// </summary>
    private void RenderTextScreen(Graphics g, BiosTextScreen screen, int width, int height)
    {
        var (cellWidth, cellHeight) = CellSize();
        var headerHeight = RetroFontLayout.HeaderHeight(cellHeight);
        var footerHeight = RetroFontLayout.FooterHeight(cellHeight);
        var logicalWidth = cellWidth * screen.Width;
        var logicalHeight = cellHeight * screen.Height;
        var x0 = Math.Max(0, (width - logicalWidth) / 2);
        var y0 = headerHeight + Math.Max(0, (height - headerHeight - footerHeight - logicalHeight) / 2);
        for (var y = 0; y < screen.Height; y++)
        {
            for (var x = 0; x < screen.Width;)
            {
                // Scans ahead while foreground, background and bold all match, then fills that
                // whole run's background with a single rectangle.
                var first = screen[x, y];
                var next = x + 1;
                while (next < screen.Width)
                {
                    var cell = screen[next, y];
                    if (cell.Foreground != first.Foreground || cell.Background != first.Background || cell.Bold != first.Bold) break;
                    next++;
                }
                using var fill = new SolidBrush(first.Background);
                g.FillRectangle(fill, x0 + x * cellWidth, y0 + y * cellHeight, (next - x) * cellWidth, cellHeight);
                for (var cellColumn = x; cellColumn < next; cellColumn++)
                {
                    var cell = screen[cellColumn, y];
                    // Space cells are skipped because the run fill already painted them. Glyph
                    // bitmaps are shifted back by GlyphPadding to undo the padding built into each
                    // bitmap.
                    if (cell.Glyph != ' ')
                        g.DrawImageUnscaled(Glyph(cell, cellWidth, cellHeight, g.DpiX, g.DpiY), x0 + cellColumn * cellWidth - GlyphPadding, y0 + y * cellHeight - GlyphPadding);
                }
                x = next;
            }
        }
    }

    /// <summary>
    /// Cached bitmaps are keyed by character, both colours, cell size and DPI. When the cache
    /// reaches 512 entries, every cached bitmap is disposed and the cache starts empty.
    /// </summary>
    private Bitmap Glyph(BiosCell cell, int cellWidth, int cellHeight, float dpiX, float dpiY)
    {
        var key = (cell.Glyph, cell.Foreground.ToArgb(), cell.Background.ToArgb(), cellWidth, cellHeight, dpiX, dpiY);
        if (_glyphs.TryGetValue(key, out var cached)) return cached;
        if (_glyphs.Count >= 512) ClearGlyphs();

        var text = cell.Glyph.ToString();
        var measured = TextRenderer.MeasureText(text, _font, Size.Empty,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        // The bitmap is at least the cell size, or the measured text size if larger, plus 8
        // pixels, so padded glyphs that overhang the cell are not clipped.
        var bitmap = new Bitmap(Math.Max(cellWidth, measured.Width) + 8,
            Math.Max(cellHeight, measured.Height) + 8, PixelFormat.Format32bppArgb);
        try
        {
            bitmap.SetResolution(dpiX, dpiY); // Preserve monitor-aware clarity.
            // The background is forced opaque so the pass below can find it by exact colour match.
            // Every pixel equal to it becomes transparent, leaving only the drawn character over
            // the run fill.
            var opaqueBackground = Color.FromArgb(255, cell.Background);
            using (var glyphGraphics = Graphics.FromImage(bitmap))
            {
                glyphGraphics.Clear(opaqueBackground);
                glyphGraphics.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                TextRenderer.DrawText(glyphGraphics, text, _font, new Point(GlyphPadding, GlyphPadding), cell.Foreground,
                    TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            } // Release the Graphics target before clearing alpha.
            // Reading and writing each pixel is slow, which is why results are cached and reused.
            for (var py = 0; py < bitmap.Height; py++)
                for (var px = 0; px < bitmap.Width; px++)
                    if (bitmap.GetPixel(px, py).ToArgb() == opaqueBackground.ToArgb())
                        bitmap.SetPixel(px, py, Color.Transparent);
            _glyphs.Add(key, bitmap);
            return bitmap;
        }
        catch
        {
            // A bitmap that failed to build is disposed before the exception propagates, so it
            // never enters the cache.
            bitmap.Dispose();
            throw;
        }
    }

    private void ClearGlyphs()
    {
        foreach (var cachedGlyph in _glyphs.Values) cachedGlyph.Dispose();
        _glyphs.Clear();
    }

    /// <summary>
    /// Draws a triangle outline crossed by horizontal lines inset by (y - 12) / 2. For example, y =
    /// 24 gives an inset of 6, a line from 60 to 148; y = 60 gives an inset of 24, from 78 to 130.
    /// </summary>
    private void DrawLogo(Graphics g)
    {
        var logoOutline = new[]
        {
            new Point(54, 64), new Point(104, 12), new Point(154, 64)
        };
        using var logoPen = new Pen(_colors.Logo, 4);
        g.DrawPolygon(logoPen, logoOutline);
        for (var y = 24; y < 62; y += 9)
        {
            var inset = (y - 12) / 2;
            g.DrawLine(logoPen, 54 + inset, y, 154 - inset, y);
        }
        DrawText(g, "RENDAREN", _font, _colors.ScreenText, 166, 21);
        DrawText(g, "Firmware", _font, _colors.ScreenText, 166, 20 + RetroFontLayout.HeaderGap(CellSize().h));
    }

    /// <summary>
    /// While a popup is open, it receives every key. In a numeric input, digits are appended up to
    /// 20 characters. In a free-text input, keys other than the listed control keys are left
    /// unhandled so normal text input can process them, and nothing is redrawn.
    /// </summary>
    private void HandleKeyDown(object? sender, KeyEventArgs e)
    {
        if (_popup is { } popup)
        {
            if (popup.Input is not null && !popup.FreeTextInput && DigitOf(e.KeyCode) is { } digit)
            {
                if (popup.Input.Length < 20) popup.Input += digit;
            }
            else if (popup.Input is not null && popup.FreeTextInput &&
                     e.KeyCode is not (Keys.Back or Keys.Enter or Keys.Escape or Keys.PageUp or Keys.PageDown or Keys.Up or Keys.Down))
            {
                e.Handled = false;
                e.SuppressKeyPress = false;
                return;
            }
            else switch (e.KeyCode)
            {
                case Keys.Back: if (popup.Input is { Length: > 0 }) popup.Input = popup.Input[..^1]; break;
                case Keys.Up: popup.Move(-1); break;
                case Keys.Down: popup.Move(1); break;
                case Keys.PageUp: popup.ScrollBy(-ListRows); break;
                case Keys.PageDown: popup.ScrollBy(ListRows); break;
                case Keys.Enter:
                    // The popup is cleared before its callback runs, so the callback can open a
                    // new popup without it being overwritten.
                    _popup = null;
                    if (popup.Input is { } input) popup.ConfirmInput?.Invoke(input);
                    else popup.Confirm?.Invoke(popup.Selected);
                    break;
                case Keys.Escape: _popup = null; break;
            }
            // Any other key pressed while a popup is open is consumed and ignored.
            _canvas.Invalidate(); e.Handled = true; e.SuppressKeyPress = true; return;
        }

        switch (e.KeyCode)
        {
            case Keys.Up: _navigation?.MoveRow(-1); break;
            case Keys.Down: _navigation?.MoveRow(1); break;
            case Keys.PageUp: _navigation?.MovePage(-ListRows); break;
            case Keys.PageDown: _navigation?.MovePage(ListRows); break;
            case Keys.Home: _navigation?.MoveFirst(); break;
            case Keys.End: _navigation?.MoveLast(); break;
            case Keys.Left: _navigation?.MoveTab(-1); break;
            case Keys.Right: _navigation?.MoveTab(1); break;
            case Keys.Enter:
                {
                    // Without navigation, Enter opens live discovery unless a collector return is
                    // already scheduled.
                    if (_navigation is null) { if (_collectorReturnState is null) _popup = LiveDiscoveryPopup(); }
                    else if (!_navigation.Enter(out var issue))
                    {
                        if (issue is not null) _popup = Message(Strings.RetroSetupForm_SetupNavigation, issue);
                        else if (_navigation.Selected is { } row)
                        {
                            // In read-only mode a value row shows details. Otherwise unresolved
                            // conditions and inactive rows produce a message, and a built-in
                            // action is tried before the edit popup.
                            if (IsReadOnly && row.Setting.Kind == SettingKind.Value) _popup = DetailsPopupFor(row);
                            else if (row.State.HasUnknownConditions) _popup = Message(Strings.RetroSetupView_SettingUnavailable, Strings.RetroSetupView_SettingConditionsUnresolved);
                            else if (row.State.GrayedOut || row.State.Disabled) _popup = Message(Strings.RetroSetupView_SettingUnavailable, Strings.RetroSetupView_SettingInactive);
                            else if (!HandleRendarenAction(row)) _popup = EditPopup(row);
                        }
                    }
                    break;
                }
            // Escape first tries to go back a level. The exit popup opens only at the top level
            // and only when something is subscribed to ExitRequested.
            case Keys.Escape: if (_navigation?.Back() != true && ExitRequested is not null) _popup = ExitPopup(); break;
            case Keys.Delete:
                {
                    var row = _navigation?.Selected;
                    if (row is null) break;
                    // The non-short-circuit | makes all three sets discard the Id. The prepared
                    // preboot plan is invalidated only if at least one change was actually
                    // removed.
                    if (_changes.Discard(row.Setting.Id) | _textChanges.Discard(row.Setting.Id) | _orderedListChanges.Discard(row.Setting.Id))
                        InvalidatePreparedPrebootPlan();
                    _navigation?.RefreshProjection();
                    break;
                }
            case Keys.F1: _popup = GeneralHelp(); break;
            case Keys.F2:
                {
                    var row = _navigation?.Selected;
                    if (row is not null) _popup = DetailsPopupFor(row);
                    break;
                }
            case Keys.F5:
                // The export opens in a separate MainForm only when the file still exists on disk.
                if (_snapshot?.ExportPath is { } path && File.Exists(path)) new MainForm(path).Show();
                break;
            case Keys.F3:
                // Shift+F3 always opens a snapshot. Plain F3 raises FirmwareFileRequested when it
                // has subscribers and falls back to opening a snapshot otherwise.
                if (e.Shift) OpenSnapshot();
                else if (FirmwareFileRequested is not null) FirmwareFileRequested(this, EventArgs.Empty);
                else OpenSnapshot();
                break;
            case Keys.F4: _popup = LiveDiscoveryPopup(); break;
            case Keys.F9: LoadSnapshot(_snapshot?.ExportPath ?? _initialSource); break;
            case Keys.F10: _popup = IsReadOnly ? ReadOnlyNotice() : SavePopup(); break;
            // F6 to F8 and unlisted keys return without redrawing or marking the key handled.
            case Keys.F6: case Keys.F7: case Keys.F8: return;
            default: return;
        }
        _canvas.Invalidate();
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    /// <summary>
    /// Keys without Ctrl or Alt go through HandleKeyDown before normal command processing, so
    /// arrows, Enter and Escape reach the screen. A key left unhandled, including free-text popup
    /// input, falls through to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if ((keyData & (Keys.Control | Keys.Alt)) == 0)
        {
            var args = new KeyEventArgs(keyData);
            HandleKeyDown(this, args);
            if (args.Handled) return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
