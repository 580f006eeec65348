/*
 * Carries out pending firmware setting writes and manages the screen's display font. Each apply
 * method checks MayWrite, runs one batch executor, turns executions and rollback steps into popup
 * lines through StepLine, discards written pending changes only on batch success, and adds
 * restart-needing writes to the shared restart state. It then reloads the snapshot from its export
 * path and refreshes navigation before replacing _popup. Font changes create the new face and font
 * first, then dispose and swap the old _fontFace/_font pair, clear cached glyphs and mark the CRT
 * frame dirty.
 */
using RENDAREN.UI.WinForms.Fonts;
using System.Diagnostics.CodeAnalysis;
using RENDAREN.Firmware;
using RENDAREN.Firmware.Core.Asn1;
using RENDAREN.Firmware.Core.Export;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
using RENDAREN.Firmware.Core.Tables;
using RENDAREN.Firmware.Core.Uefi;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Firmware;

public sealed partial class RetroSetupView : UserControl, IPaletteAware
    {
        private sealed partial record CrtFrameOptions(CrtMode Mode, float Scanlines, int Frequency,
        bool Noise, float NoiseIntensity, float Bloom, bool Curvature, float CurvatureAmount);
        /// <summary>
        /// Catalog shared by every instance, read from two resources embedded in this assembly: a
        /// font archive and a JSON catalog. Fonts are opened from it by id.
        /// </summary>
        public static RendarenFontCatalog DisplayFonts { get; } = new(typeof(RetroSetupView).Assembly,
        "RENDAREN.Firmware.Fonts.oldschool_pc_font_pack_v2.2_FULL.zip",
        "RENDAREN.Firmware.Fonts.catalog.json", false);
        /// <summary>
        /// Grouping happens once and is then shared. DisplayFontChoices reads .Value during type
        /// initialization, so this field has to stay declared above it.
        /// </summary>
        static readonly Lazy<IReadOnlyList<RetroFontLayout.Group>> FontGroups = new(
            () => RetroFontLayout.GroupFonts(DisplayFonts.Choices));
        /// <summary>
        /// One entry per group: the group's preview font renamed to the group name, so a picker
        /// offers groups rather than single size variants.
        /// </summary>
        public static IReadOnlyList<RendarenFontChoice> DisplayFontChoices { get; } = FontGroups.Value.Select(g => g.Preview with
        {
            Name = g.Name
        }).ToArray();
        private RetroPopup ReadOnlyNotice() => Message(
            Strings.ReadOnly_Title, Strings.ReadOnly_Explanation);

        /// <summary>
        /// Three gates, evaluated in order. A read-only distribution blocks everything. Next,
        /// either the constructor's write flag or the boot-manager flag must be on. Only then is
        /// the permission demanded for the owning form. When this returns false, the apply methods
        /// return silently and leave pending changes and _popup untouched.
        /// </summary>
        private bool MayWrite() => !FirmwareProductPolicy.IsReadOnlyDistribution
            && (_enableWrites || BootManagerWritesEnabled)
            && RendarenPermissions.Demand(FindForm(), "firmware.write", Strings.RetroSetupView_WriteAction);

        internal void ApplyOrderedList(IReadOnlyList<OrderedListWritePlan> plans)
        {
            if (!MayWrite()) return;
            // A null _model also fails this pattern, so it gets the same failure popup. Pending
            // changes are kept.
            if (_model?.Machine.Access.NameValueBackend is not IHiiNameValueOrderedListBackend backend)
            {
                _popup = Message(Strings.RetroSetupView_WriteFailed, Strings.RetroSetupView_NoOrderedListProviderConnected);
                return;
            }
            var batch = new HiiNameValueOrderedListBatchExecutor(
                backend, NameValueOrderedListJournal, FirmwareWriteJournal.CurrentBootUtc).Apply(plans);
            // Each plan contributes a header line with its target and outcome, followed by one
            // indented line per step.
            var lines = new List<string>();
            foreach (var execution in batch.Executions)
            {
                lines.Add(execution.Plan.Target + ": " + (execution.Success ? Strings.Write_Written : Strings.Write_Failed));
                lines.AddRange(execution.Steps.Select(x => StepLine(x.Success, x.Name, x.Detail)));
            }
            // The rollback section, set off by a blank line, appears only when the executor
            // reported rollback steps.
            if (batch.RollbackSteps.Count > 0)
            {
                lines.Add(""); lines.Add(Strings.RetroSetupView_BatchRollback);
                lines.AddRange(batch.RollbackSteps.Select(x => StepLine(x.Success, x.Name, x.Detail)));
            }
            if (batch.Success)
            {
                // Reached only when the whole batch succeeded. After a failed batch every pending
                // ordered-list change stays, so the owner can retry.
                foreach (var plan in plans) _orderedListChanges.Discard(plan.Change.Setting.Id);
                // Counts plans, one per setting here. For example, three plans with one
                // RequiresReset and one RequiresShutdown give restart = 2. That is added to the
                // running total, and the restart flag is never cleared here.
                int restart = plans.Count(x => x.Activation is SettingActivation.RequiresReset or SettingActivation.RequiresShutdown);
                if (restart > 0)
                {
                    _restartRequired = true; _restartRequiredChanges += restart;
                    lines.Add(""); lines.Add(string.Format(Strings.RetroSetupView_WrittenOrderedListChangesRequireRestart, restart));
                    lines.Add(Strings.RetroSetupView_OrderedListWritesJournaled);
                }
            }
            else { lines.Add(""); lines.Add(Strings.RetroSetupView_OrderedListBatchNotCompleted); }
            // Rebuilds the view from the written state. resetPendingChanges is false so that
            // pending changes of other kinds survive. The reload is skipped when the export file
            // is no longer on disk.
            if (_snapshot is not null && File.Exists(_snapshot.ExportPath))
                LoadSnapshot(_snapshot.ExportPath, resetPendingChanges: false);
            _navigation?.RefreshProjection();
            // _restartRequired persists from earlier writes. A successful batch needing no restart
            // still gets the restart title if an earlier write needed one.
            _popup = new RetroPopup
            {
                Title = batch.Success && _restartRequired ? Strings.RetroSetupView_WriteResultRestartRequired : batch.Success ? Strings.RetroSetupForm_WriteResult : Strings.RetroSetupView_WriteFailed,
                Lines = lines,
                Options = [Strings.RetroSetupForm_Continue]
            };
        }
        /// <summary>
        /// Same flow as ApplyOrderedList, using the text backend, text journal and text change set.
        /// </summary>
        internal void ApplyText(IReadOnlyList<TextWritePlan> plans)
        {
            if (!MayWrite()) return;
            if (_model?.Machine.Access.NameValueBackend is not IHiiNameValueTextBackend backend)
            {
                _popup = Message(Strings.RetroSetupView_WriteFailed, Strings.RetroSetupView_NoStringProviderConnected);
                return;
            }
            var batch = new HiiNameValueTextBatchExecutor(
                backend, NameValueTextJournal, FirmwareWriteJournal.CurrentBootUtc).Apply(plans);
            var lines = new List<string>();
            foreach (var execution in batch.Executions)
            {
                lines.Add(execution.Plan.Target + ": " + (execution.Success ? Strings.Write_Written : Strings.Write_Failed));
                lines.AddRange(execution.Steps.Select(x => StepLine(x.Success, x.Name, x.Detail)));
            }
            if (batch.RollbackSteps.Count > 0)
            {
                lines.Add(""); lines.Add(Strings.RetroSetupView_BatchRollback);
                lines.AddRange(batch.RollbackSteps.Select(x => StepLine(x.Success, x.Name, x.Detail)));
            }
            if (batch.Success)
            {
                foreach (var plan in plans) _textChanges.Discard(plan.Change.Setting.Id);
                int restart = plans.Count(x => x.Activation is SettingActivation.RequiresReset or SettingActivation.RequiresShutdown);
                if (restart > 0)
                {
                    _restartRequired = true; _restartRequiredChanges += restart;
                    lines.Add(""); lines.Add(string.Format(Strings.RetroSetupView_WrittenTextChangesRequireRestart, restart));
                    lines.Add(Strings.RetroSetupView_TextWritesJournaled);
                }
            } else { lines.Add(""); lines.Add(Strings.RetroSetupView_TextBatchNotCompleted); }
            if (_snapshot is not null && File.Exists(_snapshot.ExportPath))
                LoadSnapshot(_snapshot.ExportPath, resetPendingChanges: false);
            _navigation?.RefreshProjection();
            _popup = new RetroPopup
            {
                Title = batch.Success && _restartRequired ? Strings.RetroSetupView_WriteResultRestartRequired : batch.Success ? Strings.RetroSetupForm_WriteResult : Strings.RetroSetupView_WriteFailed,
                Lines = lines,
                Options = [Strings.RetroSetupForm_Continue]
            };
        }
        /// <summary>
        /// Every plan must go through one executor. If plans mix write methods or HII targets, or
        /// the needed backend is missing, no branch matches and nothing is written. An empty list
        /// also fails all three Count &gt; 0 checks and ends in the failed result.
        /// </summary>
        internal void Apply(IReadOnlyList<WritePlan> plans)
        {
            if (!MayWrite()) return;
            WriteBatchExecutionResult batch;
            if (plans.Count > 0 && plans.All(x => x.Method == SettingWriteMethod.Variable))
            {
                // Uses the injected Runtime when set, otherwise Windows UEFI variable access. The
                // model's boot-manager mutation is passed along.
                batch = new FirmwareWriteBatchExecutor(
                    Runtime ?? new WindowsUefiVariableAccess(), Journal, FirmwareWriteJournal.CurrentBootUtc,
                    _model?.Machine.Access.BootManagerMutation).Apply(plans);
            }
            else if (plans.Count > 0 && plans.All(x => x.Method == SettingWriteMethod.HiiNameValue
                && x.Changes.All(c => c.Access.Target == HiiSettingTarget.HiiNameValue))
                && _model?.Machine.Access.NameValueBackend is { } nameValueBackend)
            {
                batch = new HiiNameValueBatchExecutor(
                    nameValueBackend, NameValueJournal, FirmwareWriteJournal.CurrentBootUtc).Apply(plans);
            }
            else if (plans.Count > 0 && plans.All(x => x.Method == SettingWriteMethod.HiiNameValue
                && x.Changes.All(c => c.Access.Target == HiiSettingTarget.HiiBuffer))
                && _model?.Machine.Access.BufferBackend is { } bufferBackend)
            {
                batch = new HiiBufferBatchExecutor(bufferBackend, BufferJournal, FirmwareWriteJournal.CurrentBootUtc).Apply(plans);
            }
            else batch = new WriteBatchExecutionResult(false, [], [new WriteStep("Batch", false, Strings.RetroSetupView_MixedBackendsNotAppliedInOneTransaction)]);
            var lines = new List<string>();
            foreach (var execution in batch.Executions)
            {
                lines.Add(execution.Plan.Target + ": " + (execution.Success ? Strings.Write_Written : Strings.Write_Failed));
                lines.AddRange(execution.Steps.Select(x => StepLine(x.Success, x.Name, x.Detail)));
            }
            if (batch.RollbackSteps.Count > 0)
            {
                lines.Add(""); lines.Add(Strings.RetroSetupView_BatchRollback);
                lines.AddRange(batch.RollbackSteps.Select(x => StepLine(x.Success, x.Name, x.Detail)));
            }
            if (batch.Success)
            {
                // Plans here can hold several changes, and every change's setting is discarded
                // individually.
                foreach (var change in plans.SelectMany(x => x.Changes).ToArray())
                    _changes.Discard(change.Setting.Id);
                // Unlike the text and ordered-list paths, this counts changes, not plans. One
                // RequiresReset plan with three changes adds 3.
                var requiring = plans.Where(x => x.Activation is SettingActivation.RequiresReset or SettingActivation.RequiresShutdown).ToArray();
                if (requiring.Length > 0) {
                    _restartRequired = true;
                    _restartRequiredChanges += requiring.Sum(x => x.Changes.Count);
                    lines.Add(""); lines.Add(string.Format(Strings.RetroSetupView_WrittenChangesRequireRestartPlain, requiring.Sum(x => x.Changes.Count)));
                    // The batch succeeded, so the plans share one method and target. The buffer
                    // note is the remaining case.
                    if (plans.All(x => x.Method == SettingWriteMethod.Variable))
                        lines.Add(Strings.RetroSetupView_UefiVariableWritesJournaled);
                    else if (plans.All(x => x.Changes.All(c => c.Access.Target == HiiSettingTarget.HiiNameValue)))
                        lines.Add(Strings.RetroSetupView_NameValueWritesJournaled);
                    else lines.Add(Strings.RetroSetupView_BufferWritesJournaled);
                }
            }
            else { lines.Add(""); lines.Add(Strings.RetroSetupView_BatchNotCompleted); }
            if (_snapshot is not null && File.Exists(_snapshot.ExportPath))
                LoadSnapshot(_snapshot.ExportPath, resetPendingChanges: false);
            _navigation?.RefreshProjection();
            _popup = new RetroPopup
            {
                Title = batch.Success && _restartRequired ? Strings.RetroSetupView_WriteResultRestartRequired : batch.Success ? Strings.RetroSetupForm_WriteResult : Strings.RetroSetupView_WriteFailed,
                Lines = lines,
                Options = [Strings.RetroSetupForm_Continue]
            };
        }
        /// <summary>
        /// Looks up the localized label "WriteStep_" + name in Strings.Culture and falls back to
        /// the raw name. The two-space indent nests the line under its plan header. For example,
        /// (false, "Batch", d) with no resource gives "  !! Batch: d".
        /// </summary>
        private static string StepLine(bool success, string name, string detail)
        {
            string label = Strings.ResourceManager.GetString("WriteStep_" + name, Strings.Culture) ?? name;
            return $"  {(success ? Strings.Write_Success : "!!")} {label}: {detail}";
        }
        private RetroPopup GeneralHelp() {
            var lines = new List<string> { Strings.RetroSetupForm_SelectScreenResetsSubmenuPath, Strings.RetroSetupForm_SelectItem_252, Strings.RetroSetupForm_PgupPgdnScrollPageHomeEndFirstLastItem,
            Strings.RetroSetupForm_EnterOpenSubmenuChooseOrTypeAValue, Strings.RetroSetupForm_DelUndoThePendingChangeOfTheItem, Strings.RetroSetupForm_EscBackOneLevelExitOnTopLevel,
            Strings.RetroSetupForm_F2ItemDetailsCapabilitiesAndProvenance, Strings.RetroSetupForm_F5ExplorerF9ReloadF10WritePlanSave, Strings.RetroSetupView_F3Open, Strings.RetroSetupView_F4LiveDiscovery, "", Strings.RetroSetupView_HelpLegend, Strings.RetroSetupView_HelpLegendHidden, Strings.RetroSetupView_HelpLegendPending,Strings.RetroSetupForm_GrayEntriesAreInactiveGrayoutifDisableif,
            Strings.RetroSetupView_HelpChangesValidated, Strings.RetroSetupView_HelpVariablesAndProviders, Strings.RetroSetupView_HelpRouteConfigTestbedOnly };
            // Read-only views drop the editing, pending-change and live-discovery lines. The three
            // read-only explanations go to the top, positions 0 to 2. Remove deletes the first
            // line equal to each string.
            if (IsReadOnly)
            {
                lines.Remove(Strings.RetroSetupForm_EnterOpenSubmenuChooseOrTypeAValue); lines.Remove(Strings.RetroSetupForm_DelUndoThePendingChangeOfTheItem); lines.Remove(Strings.RetroSetupForm_F5ExplorerF9ReloadF10WritePlanSave);
                lines.Remove(Strings.RetroSetupView_HelpLegendPending); lines.Remove(Strings.RetroSetupView_HelpChangesValidated); lines.Remove(Strings.RetroSetupView_HelpRouteConfigTestbedOnly); lines.Remove(Strings.RetroSetupView_F4LiveDiscovery);
                lines.Insert(0, Strings.ReadOnly_Explanation); lines.Insert(1, Strings.ReadOnly_EnterDetails); lines.Insert(2, Strings.ReadOnly_Reload);
            }
            // Coverage appears only once a model is attached. At most 8 unresolved backends are
            // listed, then a count of the rest. For example, 11 unresolved gives 8 lines plus a "3
            // more" line.
            if (_model is not null)
            {
                var coverage = _model.Machine.BackendCoverage;
                lines.Add("");
                lines.Add(Strings.RetroSetupView_ProductionBackendCoverage);
                lines.Add(string.Format(Strings.RetroSetupView_CoverageResolved, coverage.Resolved, coverage.QuestionsWithStorage, coverage.Unresolved));
                lines.Add(string.Format(Strings.RetroSetupView_CoverageRuntime, coverage.RuntimeVariables, coverage.DirectOsProviders));
                lines.Add(string.Format(Strings.RetroSetupView_CoverageMaps, coverage.ExplicitNameValueMappings, coverage.ExplicitBufferMappings));
                foreach (var item in _model.Machine.UnresolvedProductionBackends.Take(8))
                    lines.Add(string.Format(Strings.RetroSetupView_CoverageGap, RetroText.Clean(item.Prompt), item.Capabilities.Reason));
                if (_model.Machine.UnresolvedProductionBackends.Count > 8)
                    lines.Add(string.Format(Strings.RetroSetupView_CoverageMoreGaps, _model.Machine.UnresolvedProductionBackends.Count - 8));
            }
            return new RetroPopup { Title = Strings.RetroSetupForm_GeneralHelp, Lines = lines, Options = [Strings.RetroSetupForm_Continue] };
        }
        internal static string FormatRowValue(SetupPresentationEntry row, PendingChange? pending = null, TextPendingChange? textPending = null, OrderedListPendingChange? orderedPending = null)
        {
            // Precedence is ordered-list pending, then text pending, then ordinary pending. Each
            // shows the cleaned old and new displays joined by an arrow. With none pending the
            // row's plain value is shown.
            if (orderedPending is not null) return RetroText.Clean(orderedPending.OldDisplay) + "→" + RetroText.Clean(orderedPending.NewDisplay);
            if (textPending is not null) return RetroText.Clean(textPending.OldDisplay) + "→" + RetroText.Clean(textPending.NewDisplay);
            if (pending is null) return FormatValue(row);
            var old = RetroText.Clean(pending.OldDisplay); var new_ = RetroText.Clean(pending.NewDisplay);
            return old + "→" + new_;
        }
        /// <summary>
        /// An action with unknown visibility shows Unknown. A row with a navigation issue shows
        /// Unresolved. Otherwise the value is the pending new display or the setting's display
        /// value, not cleaned here.
        /// </summary>
        internal static string FormatValue(SetupPresentationEntry row, PendingChange? pending = null)
        {
            if (row.Setting.Kind == SettingKind.Action && row.HasUnknownVisibility) return Strings.MainForm_Unknown;
            if (row.NavigationIssue is not null) return Strings.RetroSetupForm_Unresolved;
            return pending is not null ? pending.NewDisplay : row.Setting.DisplayValue;
        }
        public string? DisplayFontId => _fontId;
        public float DisplayFontSize => _fontSize;
        public string DisplayFontGroup => _fontGroup.Name;
        /// <summary>
        /// An unknown name throws before any state changes. Clearing _fontSelection and
        /// _fontViewport makes the next EnsureAdaptiveFont pick a size for the new group, and the
        /// actual font swap happens there. The preference is saved as "group:" + name, which the
        /// constructor parses back.
        /// </summary>
        public void SetDisplayFontGroup(string name)
        {
            _fontGroup = FontGroups.Value.FirstOrDefault(g => g.Name == name)
                ?? throw new ArgumentException("Unknown font group.", nameof(name));
            _automaticFont = true;
            _fontSelection = null; _fontViewport = Size.Empty; _crtFrameDirty = true;
            _canvas.Invalidate();
            RendarenFontPreferences.Save("retro-viewer",
                new RendarenFontPreference($"group:{name}", 12));
        }
        private void EnsureAdaptiveFont(Size viewport)
        {
            // Does nothing when a fixed font is pinned or the viewport is empty. Also does nothing
            // when this viewport already has a selection, so repeated paints at one size don't
            // recompute.
            if (!_automaticFont || viewport.Width <= 0 || viewport.Height <= 0
                || (_fontSelection is not null && viewport == _fontViewport)) return;
            var selection = RetroFontLayout.Select(_fontGroup, viewport, _fontSelection);
            // The viewport is recorded even when the selection comes back unchanged, so the early
            // return above catches the next call.
            _fontViewport = viewport;
            if (selection == _fontSelection) return;
            var face = DisplayFonts.Open(selection.Font.Id);
            Font font;
            // The pixel size is the variant's height times its integer scale; for example, 16 px ×
            // 2 gives a 32 px font. If creation fails, the new face is disposed and the old pair
            // stays in use.
            try { font = face.CreateFont(selection.Font.PixelHeight * selection.Scale,
                FontStyle.Regular, GraphicsUnit.Pixel); }
            catch { face.Dispose(); throw; }
            _font.Dispose(); _fontFace.Dispose();
            _fontFace = face; _font = font; _fontId = selection.Font.Id; _fontSize = font.SizeInPoints;
            _fontSelection = selection; ClearGlyphs(); _crtFrameDirty = true;
        }
        /// <summary>
        /// points must be finite and within (0, 144], so NaN, infinity, 0 and negatives all throw
        /// before anything is opened. Automatic sizing is switched off until a group is chosen
        /// again.
        /// </summary>
        public void SetDisplayFont(string id, float points)
        {
            if (!float.IsFinite(points) || points <= 0 || points > 144)
                throw new ArgumentOutOfRangeException(nameof(points));
            var face = DisplayFonts.Open(id);
            Font font;
            try { font = face.CreateFont(points, FontStyle.Regular, GraphicsUnit.Point); }
            catch { face.Dispose(); throw; }
            _font.Dispose(); _fontFace.Dispose();
            _fontFace = face; _font = font; _fontId = id; _fontSize = points;
            _automaticFont = false; _fontSelection = null;
            // Single requires the id to belong to exactly one group. That keeps DisplayFontGroup
            // consistent with the pinned font.
            _fontGroup = FontGroups.Value.Single(g => g.Variants.Any(f => f.Id == id));
            ClearGlyphs(); _crtFrameDirty = true; _canvas.Invalidate();
            RendarenFontPreferences.Save("retro-viewer", new RendarenFontPreference(id, points));
        }
        /// <summary>
        /// NoPadding places the glyphs exactly at (x, y) for the grid. NoPrefix draws '&amp;'
        /// literally instead of treating it as a mnemonic marker.
        /// </summary>
        static void DrawText(Graphics g, string text, Font font, Color color, int x, int y)
            => TextRenderer.DrawText(g, text, font, new Point(x, y), color,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
 }
