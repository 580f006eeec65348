/*
 * Examines a boot configuration snapshot one entry at a time and turns what it finds into findings
 * ranked by level. Some findings carry a repair: an action on a BcdSession, a set of options to
 * choose from, or a shell command. For switches on the entry kind to the boot manager, firmware
 * boot manager or OS loader checks, then runs the partition and file checks, the device-options
 * SDI check and the firmware one-time-boot check. Count, Repairs and Worst rerun For over entries
 * and aggregate the results. The OS loader checks and recovery candidate selection call Worst, so
 * judging one entry can run For on another. Repair lambdas run later against a session and act on
 * the ids captured when the finding was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.Boot;

/// <summary>Reads a boot configuration store and finds what's wrong with it — the things a user
/// would otherwise have to know to look for. Each <see cref="BootFinding"/> may offer a <see cref="BootRepair"/>
/// the user can approve. Findings tolerate partial snapshots: a path the snapshot knows nothing about
/// draws no finding.</summary>
public static class BcdFindings
{
    /// <summary>Everything worth reporting about one entry, most significant first.</summary>
    public static IReadOnlyList<BootFinding> For(BcdSnapshot snapshot, BcdEntry entry)
    {
        // Each per-kind check appends to this one list, and the list is sorted at the end, so the
        // order in which checks add findings matters only within a level.
        var findings = new List<BootFinding>();
        // The alias is computed against the running system's id, so the current entry can be
        // labelled differently from the others.
        var alias = BcdIds.Alias(entry.Id, snapshot.CurrentId);
        // Builds the location shown with a finding as alias plus element name, so each check only
        // passes the element type it blames.
        string Source(uint type) => alias + " " + BcdElementCatalog.Name(entry.Type, type);

        // Kinds without a case here get no kind-specific checks but still go through the file, SDI
        // and one-time-boot checks below.
        switch (entry.Kind)
        {
            case BcdObjectKind.BootManager:
                BootManager(snapshot, entry, findings, Source);
                break;
            case BcdObjectKind.FirmwareBootManager:
                FirmwareBootManager(snapshot, entry, findings, Source);
                break;
            case BcdObjectKind.OsLoader:
                OsLoader(snapshot, entry, findings, Source);
                break;
        }

        // The range test relies on the declaration order of BcdObjectKind: every kind whose value
        // lies from OsLoader through LegacyLoader gets file checks, as does BootManager.
        if (entry.Kind is >= BcdObjectKind.OsLoader and <= BcdObjectKind.LegacyLoader or BcdObjectKind.BootManager)
            Files(snapshot, entry, findings, Source);

        // A device-options object is blamed only when the snapshot knows its SDI path and records
        // it as absent; a path missing from PathExists draws nothing.
        if (entry.Kind == BcdObjectKind.DeviceOptions && BcdFormat.SdiFile(entry) is { } sdi
            && snapshot.PathExists.TryGetValue(sdi.Path, out var sdiOk) && !sdiOk)
            findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_SdiMissing, sdi.File, BcdFormat.VolumeInWords(snapshot, sdi.Partition)),
                Source(BcdElements.RamdiskSdiPath))
                { Cause = "file:" + sdi.Path, Repair = RecoveryCommand(snapshot) });

        // If the firmware manager's one-time sequence starts with this entry, the entry itself
        // gets an Info note; with no firmware manager the null-conditional indexer yields null and
        // the pattern fails.
        if (snapshot.FirmwareBootManager?[BcdElements.BootSequence] is BcdObjectList { Ids: { Count: >= 1 } once }
            && BcdIds.Equal(once[0], entry.Id))
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_FirmwareOnce, BcdIds.Alias(BcdIds.FwBootMgr, null) + " bootsequence"));

        // OrderByDescending is stable, so findings of equal level keep the order the checks added
        // them.
        return findings.OrderByDescending(f => f.Level).ToList();
    }

    /// <summary>The number of distinct problems and notices in the store, as (problems, notices).</summary>
    public static (int Problems, int Notices) Count(BcdSnapshot snapshot)
    {
        // Deduplicate by cause, so a missing entry reports once whether reached by the display
        // order or by the boot sequence.
        var all = snapshot.Entries
            .SelectMany(e => For(snapshot, e)).DistinctBy(f => (f.Level, f.Key)).ToList();
        // Info findings are left out of both counts, and two findings with the same level and key
        // count once.
        return (all.Count(f => f.Level == FindingLevel.Problem), all.Count(f => f.Level == FindingLevel.Notice));
    }

    /// <summary>Every fix the store currently offers, deduplicated to one per entry and cause, and
    /// to one per command for fixes that are only a command.</summary>
    public static IReadOnlyList<(BcdEntry Entry, BootFinding Finding)> Repairs(BcdSnapshot snapshot)
        => snapshot.Entries
            .SelectMany(e => For(snapshot, e).Where(f => f.Repair is not null).Select(f => (Entry: e, f)))
            .DistinctBy(r => r.f.Repair is { Apply: null, Options: null, Command: { } command }
                ? "command:" + command
                : r.Entry.Id + "|" + r.f.Key).ToList();

    /// <summary>The most significant finding an entry has, or none when it stands fit for use.</summary>
    public static FindingLevel? Worst(BcdSnapshot snapshot, BcdEntry entry)
        => For(snapshot, entry).Where(f => f.Level != FindingLevel.Info).Select(f => (FindingLevel?)f.Level).Max();

    /// <summary>
    /// Checks the Windows boot manager: the firmware manager's presence, the default entry, dead
    /// references in both menus, timeout against menu size, the one-time sequence and the resume
    /// reference.
    /// </summary>
    private static void BootManager(BcdSnapshot snapshot, BcdEntry entry, List<BootFinding> findings, Func<uint, string> source)
    {
        var order = snapshot.DisplayOrder;
        // A store opened from a file is not expected to hold a firmware boot manager, so its
        // absence is only a problem for the live store on UEFI.
        if (snapshot.Uefi && snapshot.FirmwareBootManager == null && !snapshot.IsFile)
            findings.Add(new BootFinding(FindingLevel.Problem, Strings.Finding_FwBootMgrMissing,
                BcdIds.Alias(BcdIds.FwBootMgr, null)) { Cause = "object:" + BcdIds.FwBootMgr });

        // The candidate is computed once and shared by both default repairs; when none is found,
        // Repair returns null and the finding carries no fix.
        var candidate = DefaultCandidate(snapshot);
        var defaultId = snapshot.DefaultId;
        // At most one default finding is added: no default is a Notice, a default naming a missing
        // entry is a Problem, and a default absent from the display order is a Notice.
        if (defaultId == null)
            findings.Add(new BootFinding(FindingLevel.Notice, Strings.Finding_NoDefault, source(BcdElements.DefaultObject))
            { Repair = Repair(candidate is null ? null : string.Format(Strings.Repair_SetDefault, BcdFormat.EntryName(snapshot, candidate)),
                Strings.Repair_SetDefaultText, s => s.SetDefault(candidate!)) });
        else if (snapshot.Find(defaultId) == null)
            findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_DefaultMissing, defaultId), source(BcdElements.DefaultObject))
                { Repair = Repair(candidate is null ? null : string.Format(Strings.Repair_SetDefault, BcdFormat.EntryName(snapshot, candidate)),
                    Strings.Repair_SetDefaultText, s => s.SetDefault(candidate!)) });
        else if (!order.Any(id => BcdIds.Equal(id, defaultId)))
            findings.Add(new BootFinding(FindingLevel.Notice, Strings.Finding_DefaultNotInMenu, source(BcdElements.DisplayOrder))
                { Repair = new BootRepair(string.Format(Strings.Repair_AddDefaultToMenu, BcdFormat.EntryName(snapshot, defaultId)),
                    Strings.Repair_AddDefaultToMenuText, s => s.Move(BcdIds.BootMgr, BcdElements.DisplayOrder, defaultId, int.MaxValue)) });

        // Display and tools orders are checked together, so one finding lists all dead ids; the
        // repair removes each of them from both lists.
        var missing = order.Concat(snapshot.ToolsOrder).Where(id => snapshot.Find(id) == null).ToList();
        if (missing.Count > 0)
            findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_OrderMissing, string.Join(", ", missing)), source(BcdElements.DisplayOrder))
                { Repair = new BootRepair(Strings.Repair_RemoveDeadReferences, Strings.Repair_RemoveDeadReferencesText,
                    s => { foreach (var id in missing) { s.RemoveFromList(BcdIds.BootMgr, BcdElements.DisplayOrder, id); s.RemoveFromList(BcdIds.BootMgr, BcdElements.ToolsDisplayOrder, id); } }) });

        // The menu counts as forced only when the element is a boolean set to true; absent or
        // non-boolean reads as false.
        var displayMenu = entry[BcdElements.DisplayBootMenu] is BcdBoolean dm && dm.Value;
        // A zero timeout matters only with more than one menu entry. Example: timeout 0 and one
        // entry falls through to the next test and, without a forced menu, yields the Info
        // single-entry note.
        if (snapshot.Timeout == 0 && order.Count > 1)
            findings.Add(new BootFinding(FindingLevel.Notice, Strings.Finding_TimeoutZero, source(BcdElements.Timeout)));
        else if (order.Count == 1 && !displayMenu)
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_SingleEntry, source(BcdElements.DisplayOrder)));

        // The one-time sequence check is shared with the firmware manager, passing this manager so
        // its repair clears the right object.
        BootSequence(snapshot, entry, findings, source);

        // Only a resume reference that points at no entry in the store is reported; the repair
        // sets the element to null on the boot manager object.
        if (entry[BcdElements.ResumeObject] is BcdObjectRef resume)
        {
            var target = resume.Id;
            if (snapshot.Find(target) == null)
                findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_ResumeMissing, target), source(BcdElements.ResumeObject))
                    { Repair = new BootRepair(Strings.Repair_RemoveReference, Strings.Repair_RemoveResumeText,
                        s => s.Set(BcdIds.BootMgr, BcdElements.ResumeObject, null)) });
        }
    }

    /// <summary>
    /// Checks the firmware boot manager: where the Windows boot manager sits in the firmware order,
    /// dead ids in that order, and the one-time sequence.
    /// </summary>
    private static void FirmwareBootManager(BcdSnapshot snapshot, BcdEntry entry, List<BootFinding> findings, Func<uint, string> source)
    {
        var order = snapshot.FirmwareOrder;
        // Position -1 means the Windows boot manager is not in the firmware order; 0 means it
        // boots first and draws nothing.
        var position = order.ToList().FindIndex(id => BcdIds.Equal(id, BcdIds.BootMgr));
        // Absence is noted only when the store actually has a boot manager. Example: order [usb,
        // bootmgr] gives position 1, so the note names the usb entry and the repair moves bootmgr
        // to index 0.
        if (position < 0 && snapshot.BootManager != null)
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_FirmwareNoBootMgr, source(BcdElements.DisplayOrder)));
        else if (position > 0)
            findings.Add(new BootFinding(FindingLevel.Info,
                string.Format(Strings.Finding_FirmwareFirst, BcdFormat.EntryName(snapshot, order[0])), source(BcdElements.DisplayOrder))
                { Repair = new BootRepair(Strings.Repair_FirmwareBootMgrFirst, Strings.Repair_FirmwareBootMgrFirstText, s =>
                    s.Move(BcdIds.FwBootMgr, BcdElements.DisplayOrder, BcdIds.BootMgr, 0)) });

        // The dead-id repair edits only the firmware manager's own display order, unlike the boot
        // manager variant, which edits two lists.
        var missing = order.Where(id => snapshot.Find(id) == null).ToList();
        if (missing.Count > 0)
            findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_OrderMissing, string.Join(", ", missing)), source(BcdElements.DisplayOrder))
                { Repair = new BootRepair(Strings.Repair_RemoveDeadReferences, Strings.Repair_RemoveDeadReferencesText,
                    s => { foreach (var id in missing) s.RemoveFromList(BcdIds.FwBootMgr, BcdElements.DisplayOrder, id); }) });

        BootSequence(snapshot, entry, findings, source);
    }

    /// <summary>The one-time boot sequence of a manager: reports the entry it names, or that the
    /// entry is gone from the store.</summary>
    private static void BootSequence(BcdSnapshot snapshot, BcdEntry manager, List<BootFinding> findings, Func<uint, string> source)
    {
        // Only a list element with at least one id counts; any other element type or an empty list
        // draws nothing.
        if (!(manager[BcdElements.BootSequence] is BcdObjectList sequence) || sequence.Ids is not { Count: >= 1 } ids)
            return;
        // Only the first id matters, since a one-time boot starts that entry.
        var target = ids[0];
        if (snapshot.Find(target) != null)
        {
            findings.Add(new BootFinding(FindingLevel.Info, string.Format(Strings.Finding_BootSequence, BcdFormat.EntryName(snapshot, target)), source(BcdElements.BootSequence)));
            return;
        }
        // The repair clears the sequence on the manager passed in, so the same code serves both
        // managers.
        findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_BootSequenceMissing, target), source(BcdElements.BootSequence))
            { Repair = new BootRepair(Strings.Repair_ClearBootSequence, Strings.Repair_ClearBootSequenceText, s => s.SetBootSequence(manager.Id, null)) });
    }

    /// <summary>
    /// Checks an OS loader: current and WinPE notes, safe mode, debugging and signing flags,
    /// resource limits, then, for non-WinPE entries only, recovery, boot-failure policy, hypervisor
    /// and menu membership.
    /// </summary>
    private static void OsLoader(BcdSnapshot snapshot, BcdEntry entry, List<BootFinding> findings, Func<uint, string> source)
    {
        // Read through Effective rather than the entry's own element, so the value
        // snapshot.Effective resolves for this entry decides.
        var winpe = snapshot.Effective(entry, BcdElements.WinPe) is BcdBoolean wp && wp.Value;
        var id = entry.Id;

        // The "current" note has no element to blame, so its source is null.
        if (BcdIds.Equal(id, snapshot.CurrentId))
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_Current, null));
        if (winpe)
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_WinPe, source(BcdElements.WinPe)));

        if (snapshot.Effective(entry, BcdElements.SafeBoot) is BcdInteger safe)
        {
            // Unknown values are shown as the raw number. Example: 5 displays as "5".
            var mode = safe.Value switch
            {
                0 => Strings.SafeBoot_Minimal,
                1 => Strings.SafeBoot_Network,
                2 => Strings.SafeBoot_DsRepair,
                _ => safe.Value.ToString(),
            };
            // Value 0 with an effective alternate shell of true is shown as the shell mode instead
            // of minimal.
            if (safe.Value == 0 && snapshot.Effective(entry, BcdElements.SafeBootAlternateShell) is BcdBoolean alt && alt.Value)
                mode = Strings.SafeBoot_Shell;
            // The repair clears both elements, since an alternate shell left behind is tied to
            // safe mode.
            findings.Add(new BootFinding(FindingLevel.Notice, string.Format(Strings.Finding_SafeBoot, mode),
                source(BcdElements.SafeBoot))
                { Repair = new BootRepair(Strings.Repair_SafeBootOff, Strings.Repair_SafeBootOffText, s =>
                    { Clear(s, id, BcdElements.SafeBoot); Clear(s, id, BcdElements.SafeBootAlternateShell); }) });
        }

        // Each of these three booleans is reported only when effectively true, and each repair
        // uses Clear so a value still effective after deletion is forced to false.
        if (snapshot.Effective(entry, BcdElements.AllowPrereleaseSignatures) is BcdBoolean testSigning && testSigning.Value)
            Flag(BcdElements.AllowPrereleaseSignatures, Strings.Finding_TestSigning, Strings.Repair_TestSigningOff);
        if (snapshot.Effective(entry, BcdElements.DisableIntegrityChecks) is BcdBoolean noChecks && noChecks.Value)
            Flag(BcdElements.DisableIntegrityChecks, Strings.Finding_NoIntegrityChecks, Strings.Repair_IntegrityChecksOn);
        if (snapshot.Effective(entry, BcdElements.KernelDebugger) is BcdBoolean debug && debug.Value)
            Flag(BcdElements.KernelDebugger, Strings.Finding_Debug, Strings.Repair_DebugOff);

        // Limits count only when positive; zero or an absent element is no limit.
        if (snapshot.Effective(entry, BcdElements.NumberOfProcessors) is BcdInteger cores && cores.Value > 0)
            Limit(BcdElements.NumberOfProcessors, string.Format(Strings.Finding_NumProc, cores.Value));
        // The memory value is shown divided by 1048576 with integer division. Example: 4294967296
        // shows as 4096.
        if (snapshot.Effective(entry, BcdElements.TruncatePhysicalMemory) is BcdInteger mem && mem.Value > 0)
            Limit(BcdElements.TruncatePhysicalMemory, string.Format(Strings.Finding_MaxMemory, mem.Value / 1048576));
        if (snapshot.Effective(entry, BcdElements.RemoveMemory) is BcdInteger removable && removable.Value > 0)
            Limit(BcdElements.RemoveMemory, string.Format(Strings.Finding_RemoveMemory, removable.Value));

        // WinPE entries stop here; recovery, boot policy, hypervisor and menu checks do not apply
        // to them.
        if (winpe) return;

        // Only the first id of the recovery sequence is used; null when the element is absent, not
        // a list, or empty.
        string? recoveryId = (entry[BcdElements.RecoverySequence] as BcdObjectList)?.Ids is { Count: >= 1 } rec ? rec[0] : null;

        // Reported only when recovery is explicitly false. The repair is withheld unless the
        // recovery target exists and Worst finds no Problem on it, so re-enabling never points at
        // a broken entry.
        if (snapshot.Effective(entry, BcdElements.AutoRecoveryEnabled) is BcdBoolean recoveryOff && !recoveryOff.Value)
            findings.Add(new BootFinding(FindingLevel.Notice, Strings.Finding_RecoveryDisabled, source(BcdElements.AutoRecoveryEnabled))
            { Repair = recoveryId is null || snapshot.Find(recoveryId) is not { } r || Worst(snapshot, r) == FindingLevel.Problem
                ? null : new BootRepair(Strings.Repair_RecoveryOn, Strings.Repair_RecoveryOnText,
                    s => s.Set(id, BcdElements.AutoRecoveryEnabled, new BcdBoolean(true))) });
        // A recovery id naming no entry is a Problem. The repair depends on how many WinPE loaders
        // qualify: one is relinked directly, several become options, and none falls back to the
        // reagentc commands, which are null for a file store.
        if (recoveryId != null && snapshot.Find(recoveryId) == null)
        {
            var candidates = RecoveryCandidates(snapshot);
            findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_RecoveryMissing, recoveryId), source(BcdElements.RecoverySequence))
            { Repair = candidates.Count switch
            {
                1 => Relink(candidates[0]),
                > 1 => new BootRepair(Strings.Repair_ChooseRecovery, Strings.Repair_ChooseRecoveryText)
                    { Options = candidates.Select(c => new BootRepairOption(BcdFormat.EntryName(snapshot, c.Id) + RecoveryWhere(snapshot, c),
                        s => s.Set(id, BcdElements.RecoverySequence, new BcdObjectList([c.Id])))).ToList() },
                _ => RecoveryCommand(snapshot),
            } });
        }
        else if (recoveryId == null && BcdIds.Equal(id, snapshot.CurrentId))
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_NoRecovery, source(BcdElements.RecoverySequence))
                { Repair = RecoveryCommand(snapshot) });

        // Only policy value 1 is noted; the repair deletes the element rather than writing another
        // value.
        if (snapshot.Effective(entry, BcdElements.BootStatusPolicy) is BcdInteger failures && failures.Value == 1)
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_IgnoreAllFailures, source(BcdElements.BootStatusPolicy))
                { Repair = new BootRepair(Strings.Repair_ReportFailures, Strings.Repair_ReportFailuresText, s => s.Set(id, BcdElements.BootStatusPolicy, null)) });
        if (snapshot.Effective(entry, BcdElements.HypervisorLaunchType) is BcdInteger hv && hv.Value == 0)
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_HypervisorOff, source(BcdElements.HypervisorLaunchType)));

        // Reads the boot manager's display order from the snapshot, and the finding is sourced to
        // bootmgr's displayorder, not to this entry.
        if (!snapshot.DisplayOrder.Any(i => BcdIds.Equal(i, id)))
            findings.Add(new BootFinding(FindingLevel.Info, Strings.Finding_NotInMenu, BcdIds.Alias(BcdIds.BootMgr, null) + " displayorder"));

        // Local helpers capture id, findings and source from the enclosing call, so they are valid
        // only inside OsLoader.
        void Flag(uint type, string text, string repair)
            => findings.Add(new BootFinding(FindingLevel.Notice, text, source(type))
                { Repair = new BootRepair(repair, Strings.Repair_FlagOffText, s => Clear(s, id, type)) });
        void Limit(uint type, string text)
            => findings.Add(new BootFinding(FindingLevel.Notice, text, source(type))
                { Repair = new BootRepair(Strings.Repair_RemoveLimit, Strings.Repair_RemoveLimitText, s => Clear(s, id, type)) });
        // Writes a one-element recovery sequence naming the replacement entry.
        BootRepair Relink(BcdEntry other)
            => new BootRepair(string.Format(Strings.Repair_RelinkRecovery, BcdFormat.EntryName(snapshot, other.Id)), Strings.Repair_RelinkRecoveryText,
                s => s.Set(id, BcdElements.RecoverySequence, new BcdObjectList([other.Id])));
    }

    /// <summary>The partitions and files an entry refers to: missing partitions first, then the
    /// application file, the boot image, the ramdisk options and their SDI file.</summary>
    private static void Files(BcdSnapshot snapshot, BcdEntry entry, List<BootFinding> findings, Func<uint, string> source)
    {
        // The case-insensitive set reports one partition once even when application and OS device
        // name the same one, and its count later tells whether any partition was missing.
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Deleting is offered only for an entry that is not the running system, not a well-known
        // id and not the boot manager; the repair is flagged risky.
        var offerDelete = !BcdIds.Equal(entry.Id, snapshot.CurrentId) && !BcdIds.IsWellKnown(entry.Id) && entry.Kind != BcdObjectKind.BootManager;
        foreach (var partitionType in new[] { BcdElements.ApplicationDevice, BcdElements.OsDevice })
        {
            // The OS device is checked only for OS loaders; other kinds check just the application
            // device.
            if (partitionType == BcdElements.OsDevice && entry.Kind != BcdObjectKind.OsLoader) continue;
            var path = BcdFormat.PartitionOf(entry[partitionType] as BcdDevice);
            // A partition with no PathExists record is skipped, as is one already reported.
            if (path != null && snapshot.PathExists.TryGetValue(path, out var exists) && !exists && done.Add(path))
                findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_PartitionMissing, path), source(partitionType))
                    { Cause = "partition:" + path, Repair = offerDelete ? new BootRepair(Strings.Repair_DeleteEntry, Strings.Repair_DeleteEntryText, s => s.Delete(entry.Id), Risky: true) : null });
        }
        // The file check runs only when no partition was missing, since a file on a missing
        // partition is already explained. Boot manager files get the bcdboot repair. OS loaders
        // whose OS partition has a letter get sfc; others get none. Example: letter C: and no
        // systemroot yields "sfc /scannow /offbootdir=C:\ /offwindir=C:\Windows".
        if (done.Count == 0 && FilePath(entry) is { } label && snapshot.PathExists.TryGetValue(label, out var ok) && !ok)
            findings.Add(new BootFinding(FindingLevel.Problem,
                string.Format(Strings.Finding_FileMissing, entry[BcdElements.ApplicationPath] is BcdString tp ? tp.Value : label), source(BcdElements.ApplicationPath))
            { Cause = "file:" + label, Repair = entry.Kind != BcdObjectKind.BootManager
                ? (entry.Kind == BcdObjectKind.OsLoader
                    && BcdFormat.PartitionOf(entry[BcdElements.OsDevice] as BcdDevice) is { } part && snapshot.Volumes.TryGetValue(part, out var letter)
                    ? new BootRepair(Strings.Repair_SystemFiles, Strings.Repair_SystemFilesText,
                        Command: $"sfc /scannow /offbootdir={letter}\\ /offwindir={letter}"
                            + ((entry[BcdElements.SystemRoot] as BcdString)?.Value ?? @"\Windows"))
                    : null)
                : BootFilesCommand(snapshot) });
        // Computed again here because Files runs on its own and cannot see OsLoader's local.
        var winpe = snapshot.Effective(entry, BcdElements.WinPe) is BcdBoolean winpe1 && winpe1.Value;
        if (entry[BcdElements.OsDevice] is BcdDevice image && BcdFormat.FileOn(image) is { } imagePath
            && snapshot.PathExists.TryGetValue(imagePath, out var imageOk) && !imageOk)
        {
            // For locate devices whose parent is a file, the parent file is named in the message;
            // otherwise the image device itself. The message then reads subject.Parent's path
            // without a null test.
            var subject = image.DeviceType is BcdDeviceType.Locate or BcdDeviceType.LocateEx && image.Parent is { DeviceType: BcdDeviceType.File } ? image.Parent : image;
            findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_ImageMissing, subject.Path, BcdFormat.VolumeInWords(snapshot, subject.Parent!.Path)),
                source(BcdElements.OsDevice)) { Cause = "file:" + imagePath, Repair = winpe ? RecoveryCommand(snapshot) : null });
        }
        // A ramdisk OS device with no additional-options reference is a Problem regardless of what
        // the files look like.
        if (entry[BcdElements.OsDevice] is BcdDevice det && det.DeviceType == BcdDeviceType.Ramdisk && det.AdditionalOptions == null)
            findings.Add(new BootFinding(FindingLevel.Problem, Strings.Finding_RamdiskNoOptions, source(BcdElements.OsDevice))
                { Repair = RecoveryCommand(snapshot) });
        // Only file and ramdisk OS devices are followed to their options object.
        string? optionsId = entry[BcdElements.OsDevice] is BcdDevice dd && dd.DeviceType is BcdDeviceType.File or BcdDeviceType.Ramdisk ? dd.AdditionalOptions : null;
        if (optionsId != null)
        {
            // A missing options object ends the method, since its SDI path cannot be read.
            if (snapshot.Find(optionsId) is not { } options)
            { findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_OptionsMissing, optionsId), source(BcdElements.OsDevice))
                    { Cause = "object:" + optionsId, Repair = RecoveryCommand(snapshot) }); return; }
            // The SDI finding is sourced to the options object's alias, not this entry, while it
            // is still listed under this entry.
            if (BcdFormat.SdiFile(options) is { } sdi && snapshot.PathExists.TryGetValue(sdi.Path, out var sdiOk) && !sdiOk)
                findings.Add(new BootFinding(FindingLevel.Problem, string.Format(Strings.Finding_SdiMissing, sdi.File, BcdFormat.VolumeInWords(snapshot, sdi.Partition)),
                    BcdIds.Alias(options.Id, null) + " ramdisksdipath")
                { Cause = "file:" + sdi.Path, Repair = RecoveryCommand(snapshot) });
        }
    }

    /// <summary>The commands that re-register the running system's recovery environment; null for a
    /// store opened from a file.</summary>
    private static BootRepair? RecoveryCommand(BcdSnapshot snapshot)
        => snapshot.IsFile ? null : new BootRepair(Strings.Repair_RebuildRecovery, Strings.Repair_RebuildRecoveryText,
            Command: "reagentc /info\r\nreagentc /disable\r\nreagentc /enable\r\nreagentc /info");

    /// <summary>The command that rewrites a volume's boot files from the Windows copy on it.</summary>
    private static BootRepair? BootFilesCommand(BcdSnapshot snapshot)
    {
        // A file store has no running system, so its default entry stands in for the current one.
        var current = snapshot.Find(snapshot.IsFile ? snapshot.DefaultId : snapshot.CurrentId);
        // Needs an OS loader on a partition device whose partition has a known letter; any failure
        // means no command.
        if (current is not { Kind: BcdObjectKind.OsLoader }
            || BcdFormat.PartitionOf(current[BcdElements.OsDevice] as BcdDevice) is not { } partition
            || (current[BcdElements.OsDevice] as BcdDevice)?.DeviceType != BcdDeviceType.Partition
            || !snapshot.Volumes.TryGetValue(partition, out var letter))
            return null;
        // The Windows folder is the letter plus systemroot, or \Windows when absent. Example: D:
        // and no systemroot gives D:\Windows.
        var windows = letter + ((current[BcdElements.SystemRoot] as BcdString)?.Value ?? @"\Windows");
        var firmware = snapshot.Uefi ? "UEFI" : "BIOS";
        // For a file store, bcdboot is offered only for a discovered store whose volume is two
        // characters long, and /s targets that volume; the live store omits /s.
        return snapshot.IsFile
            ? snapshot.Origin == StoreOrigin.Discovered && snapshot.StoreVolume is { Length: 2 } store
                ? new BootRepair(Strings.Repair_BootFiles, string.Format(Strings.Repair_BootFilesOfflineText, windows, store),
                    Command: $"bcdboot {windows} /s {store} /f {firmware}")
                : null
            : new BootRepair(Strings.Repair_BootFiles, Strings.Repair_BootFilesText, Command: $"bcdboot {windows} /f {firmware}");
    }

    /// <summary>The entry best suited as default: the running system, then the menu, then any
    /// loader that is not WinPE.</summary>
    private static string? DefaultCandidate(BcdSnapshot snapshot)
        => (new[] { snapshot.CurrentId }).Concat(snapshot.DisplayOrder)
            .Concat(snapshot.Entries.Where(e => e.Kind == BcdObjectKind.OsLoader
                && !(snapshot.Effective(e, BcdElements.WinPe) is BcdBoolean w && w.Value))
                .Select(e => e.Id))
            .FirstOrDefault(id => id != null && snapshot.Find(id) is { Kind: (BcdObjectKind.OsLoader or BcdObjectKind.Resume
                or BcdObjectKind.BootSector or BcdObjectKind.LegacyLoader) });

    /// <summary>
    /// Candidates are WinPE loaders without a Problem; Worst on them returns before the recovery
    /// checks, since WinPE entries stop early in OsLoader.
    /// </summary>
    private static List<BcdEntry> RecoveryCandidates(BcdSnapshot snapshot)
        => snapshot.Entries.Where(e => e.Kind == BcdObjectKind.OsLoader
            && snapshot.Effective(e, BcdElements.WinPe) is BcdBoolean w && w.Value
            && Worst(snapshot, e) != FindingLevel.Problem).ToList();

    /// <summary>
    /// Builds the suffix that tells recovery options apart: the volume, when the entry boots from a
    /// file on a known partition, and which entries already use it.
    /// </summary>
    private static string RecoveryWhere(BcdSnapshot snapshot, BcdEntry recovery)
    {
        var where = BcdFormat.FileOn(recovery[BcdElements.OsDevice] as BcdDevice)
            is { } _ && BcdFormat.PartitionOf(recovery[BcdElements.OsDevice] as BcdDevice) is { } part
            ? " – " + BcdFormat.VolumeInWords(snapshot, part) : "";
        // Lists the titles of every entry whose recovery sequence contains this one, by any
        // position in the list.
        var used = snapshot.Entries.Where(e => e[BcdElements.RecoverySequence] is BcdObjectList l
            && l.Ids.Any(i => BcdIds.Equal(i, recovery.Id))).Select(BcdTypes.Title).ToList();
        // Example: volume V and users A, B give " – V · " followed by the used-by text for "A, B";
        // either part is empty when absent.
        return where + (used.Count > 0 ? " · " + string.Format(Strings.Repair_UsedBy, string.Join(", ", used)) : "");
    }

    /// <summary>Clears an element, forcing false where its effective value would still be true.</summary>
    private static void Clear(BcdSession session, string id, uint type)
    {
        // Deletion comes first; only if session.Working still resolves a true boolean afterwards
        // is false written, so non-boolean elements are just deleted.
        session.Set(id, type, null);
        var entry = session.Working.Find(id);
        if (entry != null && session.Working.Effective(entry, type) is BcdBoolean on && on.Value)
            session.Set(id, type, new BcdBoolean(false));
    }

    /// <summary>
    /// A null title means no repair can be offered, so the finding carries none.
    /// </summary>
    private static BootRepair? Repair(string? title, string text, Action<BcdSession> apply)
        => title == null ? null : new BootRepair(title, text, apply);

    /// <summary>An entry's application file, as partition-relative path (device + path folded).</summary>
    public static string? FilePath(BcdEntry entry)
    {
        // Only partition-type application devices with a path and a non-empty application path
        // yield a file path; anything else returns null and draws no file finding.
        if (entry[BcdElements.ApplicationDevice] is not BcdDevice { DeviceType: BcdDeviceType.Partition } device || device.Path == null
            || entry[BcdElements.ApplicationPath] is not BcdString { Value.Length: > 0 } p)
            return null;
        // Trimming both sides leaves exactly one backslash at the join. Example: "A\" and "\b"
        // give "A\b".
        return device.Path.TrimEnd('\\') + "\\" + p.Value.TrimStart('\\');
    }
}
