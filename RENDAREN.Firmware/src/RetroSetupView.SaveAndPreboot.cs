/*
 * Builds the Save Changes popup and the preboot testbed flow for the setup view. Pending changes
 * come in three kinds: numeric, text and ordered list. Each kind is turned into write plans, and
 * at most one direct apply path is offered, only when exactly one kind is pending and one backend
 * can take every plan. Numeric changes from EFI blocks can instead be routed into a preboot plan.
 * That plan is written as JSON and binary files beside the snapshot export and can then be
 * scheduled through the collector boot scheduler. Prepared plan file paths are kept in fields so
 * that discarding or scheduling can delete them.
 */
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.UI.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RENDAREN.Firmware;

public sealed partial class RetroSetupView : UserControl, IPaletteAware
{
    private RetroPopup SavePopup()
    {
        // With no model loaded or nothing pending, only a notice is shown and no planner runs.
        if (_model == null || PendingCount == 0)
            return Message(Strings.RetroSetupForm_SaveChanges, new[] { Strings.RetroSetupForm_NoChangesArePending });
        // Each planner runs only for a non-empty change set. An empty array keeps the later
        // All/Sum/Count checks valid, which is why every path flag also tests Count > 0: All is
        // true on an empty list.
        IReadOnlyList<WritePlan> plans = _changes.Count == 0
            ? Array.Empty<WritePlan>()
            : WritePlanner.Plan(_model.Machine, _changes.Changes);
        // The text planner also receives the numeric changes, and the ordered-list planner
        // receives both other sets, so each can plan against the full pending state.
        IReadOnlyList<TextWritePlan> textPlans = _textChanges.Count == 0
            ? Array.Empty<TextWritePlan>()
            : TextWritePlanner.Plan(_model.Machine, _textChanges.Changes, _changes.Changes);
        IReadOnlyList<OrderedListWritePlan> orderedPlans = _orderedListChanges.Count == 0
            ? Array.Empty<OrderedListWritePlan>()
            : OrderedListWritePlanner.Plan(_model.Machine, _orderedListChanges.Changes, _changes.Changes, _textChanges.Changes);
        // Route plans are derived from the numeric changes and the model's config blocks and are
        // used only for the preboot testbed option and preview.
        IReadOnlyList<HiiConfigRoutePlan> routePlans = _changes.Count == 0
            ? Array.Empty<HiiConfigRoutePlan>()
            : HiiConfigRoutePlanner.Plan(_model.Machine, _model.ConfigBlocks, _changes.Changes);
        // These three flags are mutually exclusive. When two or more kinds are pending, all three
        // are false, so no apply option can be offered.
        bool numericOnly = _changes.Count > 0 && _textChanges.Count == 0 && _orderedListChanges.Count == 0;
        bool textOnly = _textChanges.Count > 0 && _changes.Count == 0 && _orderedListChanges.Count == 0;
        bool orderedOnly = _orderedListChanges.Count > 0 && _changes.Count == 0 && _textChanges.Count == 0;
        // The EFI path needs every numeric plan to use EfiVariable writes.
        bool efiPath = numericOnly && plans.Count > 0 && plans.All(x => x.Method == SettingWriteMethod.EfiVariable);
        // The name-value and buffer paths each need every change in every plan to come from that
        // one source, plus the matching backend. A set mixing NameValueStore and Buffer sources
        // fits neither.
        bool nameValuePath = numericOnly && plans.Count > 0 &&
            plans.All(x => x.Method == SettingWriteMethod.NameValueProvider &&
                x.Changes.All(c => c.Source == PendingChangeSource.NameValueStore)) &&
            _model.Machine.Access.NameValueBackend != null;
        bool bufferPath = numericOnly && plans.Count > 0 &&
            plans.All(x => x.Method == SettingWriteMethod.NameValueProvider &&
                x.Changes.All(c => c.Source == PendingChangeSource.Buffer)) &&
            _model.Machine.Access.BufferBackend != null;
        bool numericApplyPath = efiPath || nameValuePath || bufferPath;
        // Text writes go only through a name-value backend that also implements the text backend
        // interface; the same pattern holds for ordered lists below.
        bool textPath = textOnly && textPlans.Count > 0 &&
            _model.Machine.Access.NameValueBackend is RENDAREN.Firmware.Core.Hii.Setup.IHiiNameValueTextBackend;
        bool orderedListPath = orderedOnly && orderedPlans.Count > 0 &&
            _model.Machine.Access.NameValueBackend is RENDAREN.Firmware.Core.Hii.Setup.IHiiNameValueOrderedListBackend;
        // A single plan that cannot apply hides the apply option for the whole set.
        bool canApply = numericApplyPath && plans.All(x => x.CanApply);
        bool textCanApply = textPath && textPlans.All(x => x.CanApply);
        bool orderedCanApply = orderedListPath && orderedPlans.All(x => x.CanApply);
        // Preboot is offered only if every numeric change comes from an EFI block and the route
        // plans account for all of them. For example, 3 pending changes with routes covering 2
        // means no preboot option.
        bool canPreparePreboot = _enablePrebootTestbed && numericOnly
            && _changes.Changes.All(x => x.Source == PendingChangeSource.EfiBlock)
            && routePlans.Count > 0 && routePlans.All(x => x.CanRoute)
            && routePlans.Sum(x => x.Changes.Count) == _changes.Count;
        // Blocked numeric plans are counted by their changes, while blocked text and ordered-list
        // plans count one per plan.
        int blockedCount = plans.Where(x => !x.CanApply).Sum(x => x.Changes.Count) +
            textPlans.Count(x => !x.CanApply) + orderedPlans.Count(x => !x.CanApply);

        // Options and actions are parallel lists: Confirm runs actions[choice], so each option
        // must be added together with its action in the same order.
        List<string> options = new();
        List<Action> actions = new();
        if (canApply)
        {
            int changeCount = plans.Sum(x => x.Changes.Count);
            options.Add(string.Format(Strings.RetroSetupView_ApplyAllChanges, changeCount));
            // The action swaps the current popup for a confirmation popup rather than writing
            // immediately.
            actions.Add(() => _popup = ConfirmApply(plans));
        }
        else if (textCanApply)
        {
            options.Add(string.Format(Strings.RetroSetupView_ApplyAllStringChanges, textPlans.Count));
            actions.Add(() => _popup = ConfirmApplyText(textPlans));
        }
        else if (orderedCanApply)
        {
            options.Add(string.Format(Strings.RetroSetupView_ApplyAllOrderedListChanges, orderedPlans.Count));
            actions.Add(() => _popup = ConfirmApplyOrderedList(orderedPlans));
        }
        // The preboot option can appear alongside a numeric apply option.
        if (canPreparePreboot)
        {
            options.Add(string.Format(Strings.RetroSetupView_PrepareAllForPrebootTestbed, _changes.Count));
            actions.Add(() => PreparePrebootPlan(routePlans));
        }
        // Keep Changes Pending closes the popup without touching any change set.
        options.Add(Strings.RetroSetupForm_KeepChangesPending);
        actions.Add(() => { });
        options.Add(Strings.RetroSetupForm_DiscardAllChanges);
        // Discard empties all three change sets, deletes any prepared preboot files and refreshes
        // the navigation projection so edited values revert on screen.
        actions.Add(() =>
        {
            _changes.Clear();
            _textChanges.Clear();
            _orderedListChanges.Clear();
            InvalidatePreparedPrebootPlan();
            _navigation?.RefreshProjection();
        });
        // The popup body lists every plan's description, followed by blocked-reason notes appended
        // below.
        List<string> lines = plans.SelectMany(x => x.Describe())
            .Concat(textPlans.SelectMany(x => x.Describe()))
            .Concat(orderedPlans.SelectMany(x => x.Describe()))
            .ToList();
        // Counts how many kinds have pending entries; for example, numeric plus text gives 2 and
        // triggers the mixed-kinds note.
        int pendingKindCount = (_changes.Count > 0 ? 1 : 0) + (_textChanges.Count > 0 ? 1 : 0) + (_orderedListChanges.Count > 0 ? 1 : 0);
        if (pendingKindCount > 1)
        {
            lines.Add("");
            lines.Add(Strings.RetroSetupView_BlockedMixedPendingKinds);
        }
        // The testbed preview shows each route, including its config response string when one was
        // produced.
        if (_enablePrebootTestbed && routePlans.Count > 0)
        {
            lines.Add("");
            lines.Add(Strings.RetroSetupView_DevelopmentTestbedPreview);
            foreach (HiiConfigRoutePlan route in routePlans)
            {
                lines.AddRange(route.Describe());
                if (route.ConfigResponse != null) lines.Add("  ConfigResp: " + route.ConfigResponse);
            }
            lines.Add(Strings.RetroSetupView_TestbedOnlyRouteConfigPath);
        }
        // Every plan is applicable but no single backend path matched, meaning sources span
        // backends or the needed backend is absent.
        if (numericOnly && plans.Count > 0 && plans.All(x => x.CanApply) && !numericApplyPath)
        {
            lines.Add("");
            lines.Add(Strings.RetroSetupView_BlockedMixedNumericBackends);
        }
        if (textOnly && textPlans.Count > 0 && textPlans.All(x => x.CanApply) && !textPath)
        {
            lines.Add("");
            lines.Add(Strings.RetroSetupView_BlockedNoStringWrites);
        }
        if (orderedOnly && orderedPlans.Count > 0 && orderedPlans.All(x => x.CanApply) && !orderedListPath)
        {
            lines.Add("");
            lines.Add(Strings.RetroSetupView_BlockedNoOrderedListWrites);
        }
        // Either write flag counts here, so boot manager writes alone avoid the dry-run footer.
        bool writesEnabled = _model.Machine.Access.WritesEnabled || _model.Machine.Access.BootManagerWritesEnabled;
        // Footer priority: preboot hand-off, then dry run, mixed kinds, blocked count, all
        // applicable, and finally no production backend.
        string footer = canPreparePreboot
            ? Strings.RetroSetupView_FooterTestbedHandOff
            : !writesEnabled
            ? Strings.RetroSetupForm_DryRunNothingIsWrittenStartWithEnableWritesToApply
            : pendingKindCount > 1
                ? Strings.RetroSetupView_FooterMixedPendingSets
                : blockedCount > 0
                    ? string.Format(Strings.RetroSetupView_FooterBlockedChanges, blockedCount)
                    : canApply || textCanApply || orderedCanApply
                        ? Strings.RetroSetupView_FooterAllApplicable
                        : Strings.RetroSetupView_FooterNoProductionBackend;

        // The default selection is Keep Changes Pending, which is always added. Math.Max guards
        // the -1 that IndexOf returns when nothing matches.
        return new RetroPopup
        {
            Title = Strings.RetroSetupForm_SaveChangesWritePlan,
            Lines = lines,
            Options = options,
            Selected = Math.Max(0, options.IndexOf(Strings.RetroSetupForm_KeepChangesPending)),
            Confirm = choice => actions[choice](),
            Footer = footer
        };
    }

    /// <summary>
    /// Writes the route plans as JSON and binary files beside the snapshot export, records their
    /// paths, and reports whether the agent and collector are staged there for scheduling.
    /// </summary>
    private void PreparePrebootPlan(IReadOnlyList<HiiConfigRoutePlan> routes)
    {
        if (IsReadOnly)
        {
            _popup = ReadOnlyNotice();
            return;
        }
        // The snapshot export path supplies the directory for every artifact, so without it there
        // is nowhere to write.
        if (_snapshot == null || string.IsNullOrEmpty(_snapshot.ExportPath))
        {
            _popup = Message(Strings.RetroSetupView_PrebootPlan, new[] { Strings.RetroSetupView_NoSetupSnapshotIsAttached });
            return;
        }
        try
        {
            HiiConfigPrebootPlanDocument plan = HiiConfigPrebootPlan.Create(routes);
            // GetDirectoryName returns null for a root path; in that case the current directory is
            // used.
            string directory = Path.GetDirectoryName(Path.GetFullPath(_snapshot.ExportPath)) ?? Environment.CurrentDirectory;
            string path = Path.Combine(directory, "rendaren-hii-preboot-plan.json");
            string binaryPath = Path.Combine(directory, "rendaren-hii-preboot-plan.bin");
            string agentPath = Path.Combine(directory, "RendarenHiiRouteAgent.efi");
            // The prepared-plan fields are set only after both writes return without throwing.
            HiiConfigPrebootPlan.WriteAtomic(path, plan);
            HiiConfigPrebootPlan.WriteBinaryAtomic(binaryPath, plan);
            _preparedPrebootPlanPath = path;
            _preparedPrebootBinaryPath = binaryPath;
            string collectorPath = Path.Combine(directory, "RendarenHiiCollector.efi");
            // The agent and collector are looked up only in the same directory as the plan files.
            bool agentStaged = File.Exists(agentPath), collectorStaged = File.Exists(collectorPath);
            // Scheduling needs WritesEnabled specifically; BootManagerWritesEnabled alone does not
            // qualify. Both EFI files must also be present.
            bool canSchedule = (_model?.Machine.Access.WritesEnabled ?? false)
                && agentStaged && collectorStaged;
            List<string> lines =
            [
                string.Format(Strings.RetroSetupView_ChangesPreparedForRouting, routes.Sum(x => x.Changes.Count)),
                string.Format(Strings.RetroSetupView_DiagnosticPlan, path),
                string.Format(Strings.RetroSetupView_UefiHandOff, binaryPath),
                string.Format(Strings.RetroSetupView_Collector, (collectorStaged ? collectorPath : string.Format(Strings.RetroSetupView_FileNotBesideArtifacts, "RendarenHiiCollector.efi"))),
                string.Format(Strings.RetroSetupView_Agent, agentStaged ? agentPath : string.Format(Strings.RetroSetupView_FileNotBesideArtifacts, "RendarenHiiRouteAgent.efi")),
                "",
                Strings.RetroSetupView_NoFirmwareValueHasBeenChanged
            ];
            // The last line explains which of the three states applies: ready to schedule, files
            // staged but writes off, or files missing.
            lines.Add(canSchedule
                ? Strings.RetroSetupView_PlanCanBeScheduled
                : agentStaged && collectorStaged ? Strings.RetroSetupView_StartWithEnableWritesToSchedule : Strings.RetroSetupView_InstallCollectorAndAgentFirst);
            // The schedule option exists only when canSchedule is true. Continue is always last
            // and is the default selection.
            List<string> options = [];
            List<Action> actions = [];
            if (canSchedule)
            {
                options.Add(Strings.RetroSetupView_ScheduleNextCollectorBoot);
                actions.Add(() => _popup = ConfirmSchedulePreboot(collectorPath, agentPath, path, binaryPath, routes.Sum(x => x.Changes.Count)));
            }
            options.Add(Strings.RetroSetupForm_Continue);
            actions.Add(() => { });
            _popup = new RetroPopup
            {
                Title = canSchedule || agentStaged ? Strings.RetroSetupView_PrebootPlanPrepared : Strings.RetroSetupView_PrebootPlanPreparedAgentMissing,
                Lines = lines,
                Options = options,
                Selected = options.Count - 1,
                Confirm = choice => actions[choice]()
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException)
        {
            // Only the listed I/O and data exceptions become an error popup; any other exception
            // propagates.
            _popup = Message(Strings.RetroSetupView_PrebootPlanFailed, new[]
            {
                ex.Message
            });
        }
    }

    /// <summary>
    /// Confirmation step before scheduling. It defaults to Cancel (index 1), so only an explicit
    /// choice of Schedule Now reaches SchedulePreboot.
    /// </summary>
    private RetroPopup ConfirmSchedulePreboot(
        string collectorPath,
        string agentPath,
        string planJsonPath,
        string planBinaryPath,
        int changeCount)
    {
        return new RetroPopup
        {
            Title = Strings.RetroSetupView_SchedulePrebootApply,
            Lines =
            [
                string.Format(Strings.RetroSetupView_StagedChangesWillBeScheduled, changeCount),
                Strings.RetroSetupView_RendarenWillInstallBootEntry,
                Strings.RetroSetupView_MachineIsNotRebootedAutomatically,
                Strings.RetroSetupView_AgentRereadsExpectedBytes
            ],
            Options = [Strings.RetroSetupView_ScheduleNow, Strings.RetroSetupForm_Cancel],
            Selected = 1,
            Confirm = choice =>
            {
                if (choice == 0)
                    SchedulePreboot(collectorPath, agentPath, planJsonPath, planBinaryPath, changeCount);
            }
        };
    }

    /// <summary>
    /// Hands the staged files to the collector boot scheduler and, on success, records the boot
    /// number it returns.
    /// </summary>
    private void SchedulePreboot(
        string collectorPath,
        string agentPath,
        string planJsonPath,
        string planBinaryPath,
        int changeCount)
    {
        // Read-only mode is rechecked here as well as in PreparePrebootPlan.
        if (IsReadOnly)
        {
            _popup = ReadOnlyNotice();
            return;
        }
        try
        {
            // ResumeFastBoot is passed as false.
            CollectorBootScheduleResult result = CollectorBootScheduler.Invoke(new CollectorBootScheduleRequest(
                collectorPath,
                agentPath,
                planJsonPath,
                planBinaryPath,
                ResumeFastBoot: false));
            // After a successful schedule, only the numeric set is cleared, since preboot is
            // offered only when nothing else is pending. The prepared-plan fields are then reset
            // through InvalidatePreparedPrebootPlan.
            _prebootScheduled = true;
            _prebootBootNumber = result.BootNumber;
            _changes.Clear();
            InvalidatePreparedPrebootPlan();
            _navigation?.RefreshProjection();
            // The scheduler's step messages are listed under the boot-number line.
            _popup = new RetroPopup
            {
                Title = Strings.RetroSetupView_PrebootApplyScheduled,
                Lines =
                [
                    string.Format(Strings.RetroSetupView_ChangesScheduledForBoot, changeCount, result.BootNumber),
                    .. result.Steps,
                    "",
                    Strings.RetroSetupView_RebootWhenReadyCollectorRunsPlan
                ],
                Options = [Strings.RetroSetupForm_Continue]
            };
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
            or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // PlatformNotSupportedException is caught here in addition to the exceptions caught
            // during preparation.
            _popup = Message(Strings.RetroSetupView_PrebootSchedulingFailed, new[]
            {
                ex.Message
            });
        }
    }

    /// <summary>
    /// Deletes both prepared plan files on a best-effort basis. Delete failures from I/O or access
    /// errors are swallowed, and both fields are nulled either way. It is therefore harmless to
    /// call when no plan was prepared.
    /// </summary>
    private void InvalidatePreparedPrebootPlan()
    {
        foreach (string path in new[] { _preparedPrebootPlanPath, _preparedPrebootBinaryPath })
        {
            if (path == null) continue;
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        _preparedPrebootPlanPath = null;
        _preparedPrebootBinaryPath = null;
    }

    /// <summary>
    /// The closing note depends on the backend: EFI variable writes are read back, while name-value
    /// and buffer writes are stale-checked. Buffer is the fallback when sources are neither all EFI
    /// nor all name-value. The default selection is Cancel.
    /// </summary>
    private RetroPopup ConfirmApply(IReadOnlyList<WritePlan> plans)
    {
        bool allEfi = plans.All(x => x.Method == SettingWriteMethod.EfiVariable);
        bool allNameValue = plans.All(x => x.Changes.All(c => c.Source == PendingChangeSource.NameValueStore));
        return new RetroPopup
        {
            Title = Strings.RetroSetupView_ApplyFirmwareSettings,
            Lines = plans.SelectMany(x => x.Describe())
                .Append(string.Empty)
                .Append(allEfi
                    ? Strings.RetroSetupView_EachUefiVariableWriteIsReadBack
                    : allNameValue
                        ? Strings.RetroSetupView_EachNameValueWriteIsStaleChecked
                        : Strings.RetroSetupView_EachBufferWriteIsStaleChecked)
                .ToArray(),
            Options = [Strings.RetroSetupForm_WriteNow, Strings.RetroSetupForm_Cancel],
            Selected = 1,
            Confirm = choice =>
            {
                if (choice == 0) Apply(plans);
            }
        };
    }

    /// <summary>
    /// Same confirm pattern for string writes: the plan descriptions, a stale-check note, and
    /// Cancel as the default.
    /// </summary>
    private RetroPopup ConfirmApplyText(IReadOnlyList<TextWritePlan> plans)
    {
        return new RetroPopup
        {
            Title = Strings.RetroSetupView_ApplyFirmwareTextSettings,
            Lines = plans.SelectMany(x => x.Describe())
                .Append(string.Empty)
                .Append(Strings.RetroSetupView_EachTextWriteIsStaleChecked)
                .ToArray(),
            Options = [Strings.RetroSetupForm_WriteNow, Strings.RetroSetupForm_Cancel],
            Selected = 1,
            Confirm = choice => { if (choice == 0) ApplyText(plans); }
        };
    }

    /// <summary>
    /// Same confirm pattern for ordered-list writes; ApplyOrderedList runs only when Write Now is
    /// chosen.
    /// </summary>
    private RetroPopup ConfirmApplyOrderedList(IReadOnlyList<OrderedListWritePlan> plans)
    {
        return new RetroPopup
        {
            Title = Strings.RetroSetupView_ApplyFirmwareOrderedLists,
            Lines = plans.SelectMany(x => x.Describe())
                .Append(string.Empty)
                .Append(Strings.RetroSetupView_EachOrderedListWriteIsStaleChecked)
                .ToArray(),
            Options = [Strings.RetroSetupForm_WriteNow, Strings.RetroSetupForm_Cancel],
            Selected = 1,
            Confirm = choice => { if (choice == 0) ApplyOrderedList(plans); }
        };
    }
}
