/*
 * Shows the firmware setup screen as a fixed grid of text cells. Attach loads a new snapshot and
 * model, re-stages the pending edits against it, and queues a report popup when there is anything
 * to report. PaintSetup draws each frame, either directly or through a cached bitmap that is
 * redrawn and run through the CRT filter only when it is marked dirty or the filter options
 * change. RenderFrame shrinks the whole screen uniformly when the control is smaller than its
 * natural size. PaintScreen draws the logo, header and footer around the grid that BuildTextScreen
 * fills.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.Cli;
using RENDAREN.Firmware;
using RENDAREN.Firmware.Core;
using RENDAREN.Firmware.Core.Boot;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Windows;
using RENDAREN.UI.WinForms;
using TextForms;

namespace RENDAREN.Firmware;

public sealed partial class RetroSetupView : UserControl, IPaletteAware
{
    /// <summary>
    /// Copies the three pending-change sets to arrays, clears them, then stages each copied change
    /// again against the new model. An entry whose setting has gone, or that now stages with
    /// errors, is reported by its trimmed prompt and is not kept. The report popup collects these
    /// failures, every write verification in the snapshot, and any preboot result file found next
    /// to the export.
    /// </summary>
    internal void Attach(SetupSnapshot snapshot, SetupPresentationModel model)
    {
        // The arrays must be taken before the Clear calls below, because those calls empty the
        // collections these copies are read from.
        PendingChange[] changes = _changes.Changes.ToArray();
        TextPendingChange[] textChanges = _textChanges.Changes.ToArray();
        OrderedListPendingChange[] orderedListChanges = _orderedListChanges.Changes.ToArray();
        _snapshot = snapshot;
        _model = model;
        // The navigation gets ProjectStagedEntry as its projection, so the rows it shows reflect
        // the freshly restaged changes.
        _navigation = new(model, ProjectStagedEntry);
        // The popup starts empty and is set at the end only if at least one report line was
        // produced.
        _popup = null;
        _changes.Clear();
        _textChanges.Clear();
        _orderedListChanges.Clear();
        List<string> invalid = [];
        foreach (PendingChange change in changes)
        {
            // The lookup is by setting Id in the reloaded machine, so a setting that disappeared
            // gives null and is counted as invalid.
            EffectiveSetting setting = model.Machine.Find(change.Setting.Id);
            if (setting is null || _changes.Stage(setting, change.NewValue).HasErrors) invalid.Add(change.Setting.Prompt.Trim());
        }
        foreach (TextPendingChange change in textChanges)
        {
            EffectiveSetting setting = model.Machine.Find(change.Setting.Id);
            if (setting is null || _textChanges.Stage(setting, change.NewValue).HasErrors) invalid.Add(change.Setting.Prompt.Trim());
        }
        foreach (OrderedListPendingChange change in orderedListChanges)
        {
            EffectiveSetting setting = model.Machine.Find(change.Setting.Id);
            if (setting is null || _orderedListChanges.Stage(setting, change.NewValue).HasErrors) invalid.Add(change.Setting.Prompt.Trim());
        }

        List<string> lines = [];
        if (invalid.Count > 0) lines.Add(Strings.RetroSetupForm_PendingChangesNoLongerValidAfterReload + string.Join(", ", invalid));
        // A null snapshot turns each of these loops into zero iterations. Every line has the same
        // form: the upper-cased outcome, then the variable, key or buffer target, then the detail.
        foreach (WriteVerification item in snapshot?.Verifications ?? [])
            lines.Add($"{SettingFormatter.Describe(item.Outcome).ToUpper(CultureInfo.CurrentUICulture)}: {item.Entry.VariableName} - {item.Detail}");
        foreach (HiiNameValueVerification item in snapshot?.NameValueVerifications ?? [])
            lines.Add($"{SettingFormatter.Describe(item.Outcome).ToUpper(CultureInfo.CurrentUICulture)}: {item.Entry.Target.Key} - {item.Detail}");
        foreach (HiiNameValueTextVerification item in snapshot?.NameValueTextVerifications ?? [])
            lines.Add($"{SettingFormatter.Describe(item.Outcome).ToUpper(CultureInfo.CurrentUICulture)}: {item.Entry.Target.Key} - {item.Detail}");
        foreach (HiiNameValueOrderedListVerification item in snapshot?.NameValueOrderedListVerifications ?? [])
            lines.Add($"{SettingFormatter.Describe(item.Outcome).ToUpper(CultureInfo.CurrentUICulture)}: {item.Entry.Target.Key} - {item.Detail}");
        foreach (HiiBufferVerification item in snapshot?.BufferVerifications ?? [])
            lines.Add($"{SettingFormatter.Describe(item.Outcome).ToUpper(CultureInfo.CurrentUICulture)}: {HiiBufferWriteJournal.Describe(item.Entry.Target)} - {item.Detail}");
        // Runs only when the export path resolves to a non-blank directory. For example, an export
        // at C:\x\export.json makes C:\x the directory that is searched.
        if (!string.IsNullOrEmpty(snapshot?.ExportPath) && Path.GetDirectoryName(Path.GetFullPath(snapshot.ExportPath)) is { } exportDirectory && !string.IsNullOrWhiteSpace(exportDirectory))
        {
            try
            {
                // A null result adds no line. Only IO, access and invalid-data failures are turned
                // into a report line; any other exception propagates out of Attach.
                var prebootResult = HiiConfigPrebootResultFile.ConsumeFromDirectory(exportDirectory);
                if (prebootResult is not null)
                    lines.Add(string.Format(prebootResult.Success
                        ? Strings.RetroSetupView_PrebootRouteconfigSuccess
                        : Strings.RetroSetupView_PrebootRouteconfigFailed, prebootResult.Detail));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                lines.Add(Strings.RetroSetupView_PrebootRouteconfigResultError + ex.Message);
            }
        }
        // The popup offers a single Continue option.
        if (lines.Count > 0) _popup = new RetroPopup { Title = Strings.RetroSetupForm_FirmwareWriteVerification, Lines = lines, Options = [Strings.RetroSetupForm_Continue] };
    }
    /// <summary>
    /// EnsureAdaptiveFont runs first so that later cell measurements use the font chosen for this
    /// size. When effects are reduced, no filter is set, or the size is empty, the cached frame is
    /// dropped and marked dirty, so the CRT path renders again once it is re-enabled.
    /// </summary>
    void PaintSetup(object sender, PaintEventArgs e)
    {
        int w = _canvas.ClientSize.Width, h = _canvas.ClientSize.Height;
        EnsureAdaptiveFont(new Size(w, h));
        var crt = _crt;
        if (_reducedEffects || crt is null || w <= 0 || h <= 0)
        {
            _crtFrame?.Dispose();
            _crtFrame = null;
            _crtFrameDirty = true;
            RenderFrame(e.Graphics);
            return;
        }

        // When no frame exists yet, the nullable size is null and the comparison is true, so the
        // first painted frame allocates the bitmap.
        if (_crtFrame?.Size != new Size(w, h))
        {
            _crtFrame?.Dispose();
            _crtFrame = new(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            _crtFrameDirty = true;
        }
        // The cached frame is redrawn only when it is marked dirty or the filter options differ
        // from those used last time. Otherwise the already-filtered bitmap is copied unchanged.
        CrtFrameOptions options = CrtFrameOptions.From(crt);
        if (_crtFrameDirty || options != _crtFrameOptions)
        {
            using (Graphics g = Graphics.FromImage(_crtFrame))
                RenderFrame(g);
            // The filter modifies the bitmap in place after drawing, so every redraw filters the
            // frame exactly once.
            CrtFilter.ApplyInPlace(_crtFrame, crt);
            _crtFrameOptions = options;
            _crtFrameDirty = false;
        }
        e.Graphics.DrawImageUnscaled(_crtFrame, 0, 0);
    }

    /// <summary>
    /// When the client area is smaller than the natural size, the screen is painted at natural size
    /// off-screen and drawn centred at a uniform scale. For example, a natural size of 1000x600 in
    /// a 500x600 client gives a scale of min(0.5, 1) = 0.5, so a 500x300 image is drawn at (0,
    /// 150).
    /// </summary>
    void RenderFrame(Graphics g)
    {
        g.Clear(_colors.Screen);
        g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        int w = _canvas.ClientSize.Width, h = _canvas.ClientSize.Height;
        // The background is cleared before this early return, so an empty client area still leaves
        // a cleared surface.
        if (w <= 0 || h <= 0) return;
        Size natural = NaturalSize();
        if (w < natural.Width || h < natural.Height)
        {
            float scale = Math.Min(w / (float)natural.Width, h / (float)natural.Height);
            using Bitmap shot = new(natural.Width, natural.Height);
            using (Graphics sg = Graphics.FromImage(shot))
            {
                sg.Clear(_colors.Screen);
                sg.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
                PaintScreen(sg, natural.Width, natural.Height);
            }
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            float displayWidth = natural.Width * scale, displayHeight = natural.Height * scale;
            g.DrawImage(shot, (w - displayWidth) / 2f, (h - displayHeight) / 2f, displayWidth, displayHeight);
        }
        else PaintScreen(g, w, h);
    }

    /// <summary>
    /// The natural size depends only on the current cell size, so it follows any font change.
    /// </summary>
    Size NaturalSize()
    {
        (int cw, int ch) = CellSize();
        return RetroFontLayout.NaturalSize(cw, ch);
    }

    (int w, int h) CellSize()
    {
        // Cell width is the width of "M". Cell height is the height of "Ag" plus one, with a
        // minimum of 14 for a manual font and 1 for an automatic font. For example, a measured
        // height of 12 gives 14 with a manual font and 13 with an automatic one.
        int cw = Math.Max(1, TextRenderer.MeasureText("M", _font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width);
        int actualCh = TextRenderer.MeasureText("Ag", _font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Height;
        int ch = _automaticFont ? Math.Max(1, actualCh + 1) : Math.Max(14, actualCh + 1);
        return (cw, ch);
    }

    void PaintScreen(Graphics g, int w, int h)
    {
        (int cw, int ch) = CellSize();
        // The subtitle sits one header gap below the title, which is at y = 20. Both start at the
        // title column to the right of the logo.
        int titleX = RetroFontLayout.TitleLeft(cw), subtitleY = 20 + RetroFontLayout.HeaderGap(ch);
        DrawLogo(g);
        DrawText(g, Strings.RetroSetupForm_RendarenSetupUtilityFirmwareConfiguration, _font, _colors.ScreenText, titleX, 20);
        DrawText(g, Strings.RetroSetupForm_HiiIfrSetupBrowser, _font, _colors.ScreenText, titleX, subtitleY);
        var screen = BuildTextScreen();
        RenderTextScreen(g, screen, w, h);
        // The footer caption is placed from the bottom edge, so it follows the control height
        // rather than the grid.
        DrawText(g, Strings.MainForm_RendarenFirmwareSetup, _font, _colors.ScreenText, 24, h - RetroFontLayout.FooterHeight(ch) + 9);
    }

    /// <summary>
    /// Without navigation, meaning no model is attached, it draws a placeholder screen. That screen
    /// shows the wrapped load error, collector message and hint, an action box that either offers
    /// live discovery or shows one already scheduled, and the key legend.
    /// </summary>
    BiosTextScreen BuildTextScreen()
    {
        var screen = new BiosTextScreen(ScreenColumns, ScreenRows, _colors.Item, _colors.Panel);
        if (_navigation is null)
        {
            screen.Write(2, 2, Strings.RetroSetupForm_NoSetupSnapshotAvailable, _colors.Item, _colors.Panel);
            int messageRow = 4;
            // OfType drops null messages. Each message wraps at 94 columns, and the text stops
            // before row 23 however many lines remain.
            foreach (string message in new[] { LoadError, _collectorReturnMessage, Strings.RetroSetupView_NoSnapshotHint }.OfType<string>())
            {
                foreach (string line in RetroText.Wrap(message, 94))
                    if (messageRow < 23) screen.Write(2, messageRow++, line, _colors.Text, _colors.Panel);
            }
            // Keep the action rows below the paragraph.
            int actionRow = Math.Max(messageRow + 1, 25);
            // With the minimum action row of 25, the box spans rows 25 to 29, above the legend on
            // row 32.
            screen.Box(2, actionRow, 96, 5, _colors.Item, _colors.Panel);
            if (_collectorReturnState is not null)
            {
                screen.Write(4, actionRow + 1, RetroText.Ellipsis(string.Format(Strings.RetroSetupView_LiveDiscoveryScheduled, _collectorReturnState.BootNumber), 90), _colors.Pending, _colors.Panel);
                screen.Write(4, actionRow + 2, RetroText.Ellipsis(Strings.RetroSetupView_LiveDiscoveryReturnHint, 90), _colors.Text, _colors.Panel);
            }
            else
            {
                screen.Write(4, actionRow + 1, RetroText.Ellipsis(Strings.RetroSetupView_LiveDiscoveryAction, 90), _colors.SelectionText, _colors.Selection);
                screen.Write(4, actionRow + 2, RetroText.Ellipsis(Strings.RetroSetupView_LiveDiscoveryHint, 90), _colors.Text, _colors.Panel);
            }
            screen.Write(2, 32, Strings.RetroSetupView_F3Open + "   " + Strings.RetroSetupView_F4LiveDiscovery, _colors.Item, _colors.Panel);
            _popup?.Render(screen, _colors.Item, _colors.Panel, _colors.Text, _colors.Selection);
            return screen;
        }
        int x = 2;
        // Each tab label is padded with a space on each side and followed by a two-column gap. The
        // active tab uses panel colours, so it appears joined to the frame below it.
        foreach (SetupPresentationPage tab in _navigation.Tabs)
        {
            bool active = tab == _navigation.Page; string label = " " + SetupPresentationModelBuilder.PageTitle(tab) + " ";
            screen.Write(x, 0, label, active ? _colors.Item : _colors.ScreenText, active ? _colors.Panel : _colors.Screen);
            x += label.Length + 2;
        }
        // AMI's form viewport and help pane have independent scroll state; do not
        // draw one continuous divider through both panes.
        screen.Box(0, 1, ScreenColumns, 33, _colors.Item, _colors.Panel);
        // The vertical divider runs down column 68 from row 2 to row 31. The tee on row 1 joins it
        // to the top of the frame.
        for (int y = 2; y < 32; y++) screen.Put(68, y, '│', _colors.Item, _colors.Panel);
        screen.Put(68, 1, '┬', _colors.Item, _colors.Panel);
        // Row 24 splits only the help pane, from column 69 to the closing tee at column 99,
        // separating help text from the key legend.
        screen.Put(68, 24, '├', _colors.Item, _colors.Panel);
        for (int i = 69; i < 99; i++) screen.Put(i, 24, '─', _colors.Item, _colors.Panel);
        screen.Put(99, 24, '┤', _colors.Item, _colors.Panel);
        // The leading ellipsis keeps the deepest part of the breadcrumb visible within 62 columns.
        screen.Write(3, 3, RetroText.LeadingEllipsis(string.Join(" ► ", _navigation.Path), 62), _colors.Text, _colors.Panel);
        screen.Write(2, 4, new('─', 64), _colors.Item, _colors.Panel);
        // The restart notice appears only on the Save & Exit page.
        if (_restartRequired && _navigation.Page == SetupPresentationPage.SaveExit)
            screen.Write(3, 5, RetroText.Ellipsis(string.Format(Strings.RetroSetupView_WrittenChangesRequireRestart, _restartRequiredChanges), 62), _colors.Pending, _colors.Panel);
        IReadOnlyList<SetupPresentationEntry> entries = _navigation.VisibleEntries;
        // Plans are computed only when a model is attached and that kind of change is staged. The
        // text planner also receives the staged value changes, and the ordered-list planner
        // receives both the value and text changes.
        IReadOnlyList<WritePlan> plans = _model is { } writePlanModel && _changes.Count > 0 ? WritePlanner.Plan(writePlanModel.Machine, _changes.Changes) : [];
        IReadOnlyList<TextWritePlan> textPlans = _model is { } textWritePlanModel && _textChanges.Count > 0 ? TextWritePlanner.Plan(textWritePlanModel.Machine, _textChanges.Changes, _changes.Changes) : [];
        IReadOnlyList<OrderedListWritePlan> orderedListPlans = _model is { } orderedListWritePlanModel && _orderedListChanges.Count > 0 ? OrderedListWritePlanner.Plan(orderedListWritePlanModel.Machine, _orderedListChanges.Changes, _changes.Changes, _textChanges.Changes) : [];
        // Each staged setting maps to the value plan that contains it. ToDictionary throws if one
        // setting Id appears in two plans.
        var planBySetting = plans.SelectMany(plan => plan.Changes.Select(change => (change.Setting.Id, plan))).ToDictionary(x => x.Id, x => x.plan);
        var textPlanBySetting = textPlans.ToDictionary(x => x.Change.Setting.Id, x => x);
        var orderedListPlanBySetting = orderedListPlans.ToDictionary(x => x.Change.Setting.Id, x => x);
        // The list scrolls so the selection sits about eight rows below the top. For example, a
        // selected index of 20 gives a first row of 12, unless that would leave fewer than
        // ListRows entries below it, in which case it is pulled back to entries.Count - ListRows.
        int first = Math.Clamp(_navigation.SelectedIndex - 8, 0, Math.Max(0, entries.Count - ListRows)), last = Math.Min(entries.Count, first + ListRows);
        for (int i = first; i < last; i++)
        {
            SetupPresentationEntry row = entries[i];
            PendingChange pending = Pending(row);
            TextPendingChange textPending = TextPending(row);
            OrderedListPendingChange orderedListPending = OrderedListPending(row);
            // A plan is looked up only for a row with a matching pending change, so rows without
            // staged edits draw without markers.
            WritePlan plan = pending is not null && planBySetting.TryGetValue(row.Setting.Id, out WritePlan planValue) ? planValue : null;
            TextWritePlan textPlan = textPending is not null && textPlanBySetting.TryGetValue(row.Setting.Id, out TextWritePlan textPlanValue) ? textPlanValue : null;
            OrderedListWritePlan orderedListPlan = orderedListPending is not null && orderedListPlanBySetting.TryGetValue(row.Setting.Id, out OrderedListWritePlan orderedListPlanValue) ? orderedListPlanValue : null;
            DrawRow(screen, ListTop + i - first, 68, row, i == _navigation.SelectedIndex && _navigation.Selected is not null, pending, plan, textPending, textPlan, orderedListPending, orderedListPlan);
        }
        // The arrows in column 66 show that entries exist above or below the visible window.
        if (first > 0) screen.Put(66, ListTop, '▲', _colors.Item, _colors.Panel);
        if (last < entries.Count) screen.Put(66, 22, '▼', _colors.Item, _colors.Panel);
        if (entries.Count == 0) screen.Write(3, ListTop, Strings.RetroSetupForm_NoVisibleEntriesInThisForm, _colors.Item, _colors.Panel);
        screen.Write(70, 3, Strings.RetroSetupForm_ItemSpecificHelp, _colors.Item, _colors.Panel);
        int helpY = 5;
        // Help text wraps at 27 columns and is cut off before row 23, leaving the area below the
        // separator to the key legend.
        foreach (string line in RetroText.Wrap(HelpText(_navigation.Selected), 27))
        {
            if (helpY >= 23) break;
            screen.Write(70, helpY++, line, _colors.Item, _colors.Panel);
        }
        int actionY = 26;
        screen.Write(70, actionY++, Strings.RetroSetupForm_SelectItem, _colors.Item, _colors.Panel);
        screen.Write(70, actionY++, Strings.RetroSetupForm_SelectScreen, _colors.Item, _colors.Panel);
        screen.Write(70, actionY++, IsReadOnly ? Strings.ReadOnly_EnterDetails : Strings.RetroSetupForm_EnterSelectDelUndo, _colors.Item, _colors.Panel);
        screen.Write(70, actionY++, Strings.RetroSetupForm_F1HelpF2Details, _colors.Item, _colors.Panel);
        screen.Write(70, actionY++, IsReadOnly ? Strings.ReadOnly_Reload : Strings.RetroSetupForm_F9ReloadF10Save, _colors.Item, _colors.Panel);
        screen.Write(70, actionY, _navigation.Depth > 0 ? Strings.RetroSetupForm_EscBack : Strings.RetroSetupForm_EscExit, _colors.Item, _colors.Panel);
        var coverage = _model.Machine.Coverage; var backendCoverage = _model.Machine.BackendCoverage; var access = _model.Machine.Access;
        var runtimePrivilege = _snapshot?.RuntimePrivilege;
        // A privilege record that is present but disabled takes precedence and shows its native
        // error. Otherwise the text depends on whether the runtime is available.
        string runtime = runtimePrivilege is not null && !runtimePrivilege.Enabled
            ? string.Format(Strings.RetroSetupForm_RuntimePrivilegeUnavailable, runtimePrivilege.NativeError)
            : access.RuntimeAvailable ? Strings.RetroSetupForm_RuntimeLive : Strings.RetroSetupForm_RuntimeOfflineExport;
        screen.Write(2, 31, RetroText.Ellipsis(string.Format(Strings.RetroSetupForm_Values, runtime, coverage.Readable, coverage.Questions) + string.Format(Strings.RetroSetupForm_LiveSnapshot, coverage.Live, coverage.SnapshotOnly), 64), _colors.Item, _colors.Panel);
        bool writes = access.WritesEnabled || access.BootManagerWritesEnabled;
        string writeState = IsReadOnly ? Strings.ReadOnly_Title : writes ? Strings.RetroSetupForm_WritesEnabled : Strings.RetroSetupForm_DryRun;
        string restartState = _restartRequired ? Strings.RetroSetupView_StatusRestartRequired : "";
        string prebootState = _prebootScheduled ? Strings.RetroSetupView_StatusPrebootScheduled : HasPreparedPrebootPlan ? Strings.RetroSetupView_StatusPrebootReady : "";
        string collectorState = _collectorReturnState is not null
            ? string.Format(Strings.RetroSetupView_LiveDiscoveryScheduled, _collectorReturnState.BootNumber) + "  "
            : "";
        // A blocked value plan counts every change it contains, while each blocked text or
        // ordered-list plan counts as one. Warnings count only plans that can still apply. For
        // example, one blocked value plan with three changes plus one blocked text plan gives 4.
        int blocked = plans.Where(x => !x.CanApply).Sum(x => x.Changes.Count) + textPlans.Count(x => !x.CanApply) + orderedListPlans.Count(x => !x.CanApply), warnings = plans.Where(x => x.CanApply && x.Warnings.Count > 0).Sum(x => x.Changes.Count) + textPlans.Count(x => x.CanApply && x.Warnings.Count > 0) + orderedListPlans.Count(x => x.CanApply && x.Warnings.Count > 0);
        // Blocked entries take precedence over warnings, so warnings are not shown while anything
        // is blocked.
        string validation = blocked > 0 ? string.Format(Strings.RetroSetupView_StatusBlocked, blocked) : warnings > 0 ? string.Format(Strings.RetroSetupView_StatusWarning, warnings) : "";
        // In read-only mode only the read-only title is shown. The line turns to the pending
        // colour when writes are enabled, a restart or preboot step is pending, discovery is
        // scheduled, or anything is blocked.
        screen.Write(2, 32, RetroText.Ellipsis(IsReadOnly ? Strings.ReadOnly_Title : restartState + prebootState + collectorState + string.Format(Strings.RetroSetupView_StatusPending, PendingCount, validation, coverage.Writable, coverage.Applicable, backendCoverage.Resolved, backendCoverage.QuestionsWithStorage) + (backendCoverage.Unresolved > 0 ? string.Format(Strings.RetroSetupView_StatusGaps, backendCoverage.Unresolved) : "") + "  " + writeState, 64), writes || _restartRequired || _prebootScheduled || _collectorReturnState is not null || HasPreparedPrebootPlan || blocked > 0 ? _colors.Pending : _colors.Item, _colors.Panel);
        // The popup is rendered last so it overlays the list and the status lines.
        _popup?.Render(screen, _colors.Item, _colors.Panel, _colors.Text, _colors.Selection);
        return screen;
    }

    /// <summary>
    /// These three lookups return null when the row's setting has no staged change of that kind.
    /// </summary>
    PendingChange Pending(SetupPresentationEntry row) => _changes.TryGet(row.Setting.Id, out var p) ? p : null;
    TextPendingChange TextPending(SetupPresentationEntry row) => _textChanges.TryGet(row.Setting.Id, out var p) ? p : null;
    OrderedListPendingChange OrderedListPending(SetupPresentationEntry row) => _orderedListChanges.TryGet(row.Setting.Id, out var p) ? p : null;
}
