/*
 * Turns a BCD snapshot into an ordered list of start-up steps plus side branches, and can render
 * that list as plain text. Resolve walks three stages in order: the firmware (UEFI or BIOS), then
 * the boot manager and its menu decision, then the chosen entry with its program and kernel steps.
 * Each branch records the index of the main step it hangs from. The static helpers build nodes for
 * firmware entries, boot files, loaders and the recovery chain. A node or edge is raised to
 * Problem only when an entry is absent or a file or partition probe reports it missing. Explain
 * prints the steps, inserting each step's branches right after it.
 */
using System.IO;
using System.Text;

namespace RENDAREN.Boot;

/// The boot path of a store: how one start of the computer proceeds, derived
/// from the firmware boot manager and `bootmgr`. Pure — the same snapshot
/// yields the same path. Branches (firmware order, resume, recovery) hang as
/// sub-sequences below their step, never as one chain.
public sealed record BootPath(
    IReadOnlyList<PathStep> Steps,
    IReadOnlyList<PathBranch> Branches,
    bool NextStart,
    bool HasOneTime)
{
    /// <summary>
    /// Returns early once a stage cannot be resolved. When nextStart is false, one-time boot
    /// sequences are ignored. HasOneTime still records whether one exists, so Explain can pick its
    /// heading.
    /// </summary>
    public static BootPath Resolve(BcdSnapshot s, bool nextStart = true)
    {
        var steps = new List<PathStep>();
        var branches = new List<PathBranch>();
        var bootMgr = s.BootManager;
        // An entry that is found is named by its title; an absent one is named by its plain alias
        // plus the missing marker.
        static string Name(BcdSnapshot s, string id) =>
            s.Find(id) is { } e ? BcdTypes.Title(e) : BcdIds.Alias(id) + " (" + Strings.Value_Missing + ")";
        // Resolves the alias against the snapshot's CurrentId, unlike Name's fallback, which uses
        // the plain alias.
        static string Alias(BcdSnapshot s, string id) => BcdIds.Alias(id, s.CurrentId);
        // An absent entry counts as a Problem; otherwise the worst finding for the entry decides.
        static FindingLevel? Worst(BcdSnapshot s, BcdEntry? e) => e is null ? FindingLevel.Problem : BcdFindings.Worst(s, e);

        // Only the first id of the firmware BootSequence list is used. The result is null if the
        // firmware manager, the element or the list is absent, or if the list is empty.
        var firmwareOnce = (s.FirmwareBootManager?[BcdElements.BootSequence] as BcdObjectList)?.Ids.FirstOrDefault();
        var once = (bootMgr?[BcdElements.BootSequence] as BcdObjectList)?.Ids.FirstOrDefault();
        // Computed before the one-time values are cleared below, so it reflects the store rather
        // than the nextStart choice.
        var hasOneTime = firmwareOnce is not null || once is not null;
        // A one-time choice only applies to the next start.
        if (!nextStart) { once = null; firmwareOnce = null; }

        // The live UEFI case: the firmware boot manager entry exists, so its display order can be
        // shown.
        if (s.Uefi && s.FirmwareBootManager is { } fw)
        {
            var order = s.FirmwareOrder;
            // Yields -1 when BOOTMGR is absent from the firmware order; later branches treat that
            // case separately.
            var managerPosition = order.ToList().FindIndex(id => BcdIds.Equal(id, BcdIds.BootMgr));
            var fwAlias = Alias(s, BcdIds.FwBootMgr);
            // Options are numbered from 1. Since && binds tighter than ||, the marked option is
            // BOOTMGR when there is no one-time entry, and otherwise the one-time entry. Example:
            // order [A, BOOTMGR, B] with no one-time gives "2. …" marked.
            steps.Add(new PathStep(null, new PathNode(PathNodeKind.Firmware, Strings.Path_Uefi,
                new[] { Strings.Path_UefiDetail }, BcdIds.FwBootMgr, Worst(s, fw),
                order.Select((id, i) => new PathOption($"{i + 1}. {Name(s, id)}",
                    firmwareOnce is null && BcdIds.Equal(id, BcdIds.BootMgr) || BcdIds.Equal(id, firmwareOnce))).ToList())));
            if (firmwareOnce is not null && !BcdIds.Equal(firmwareOnce, BcdIds.BootMgr))
            {
                // BootSequence names another program than the manager; the
                // path stops at the firmware decision rather than guess from
                // the manager.
                steps.Add(new PathStep(new PathEdge(string.Format(Strings.Path_FirmwareOnceOther, Name(s, firmwareOnce)),
                        fwAlias + " bootsequence", FindingLevel.Notice),
                    FirmwareEntry(s, firmwareOnce)));
                // The boot manager is never reached on this start, so no manager, menu or loader
                // steps follow.
                return Make(steps, branches, nextStart, hasOneTime);
            }
            // Entries ahead of BOOTMGR are each tried first and get their own branch from step 0.
            // Example: order [A, B, BOOTMGR] gives managerPosition 2 and branches "1" for A and
            // "2" for B. With BOOTMGR absent (-1), every entry in the order is taken.
            if (firmwareOnce is null && managerPosition != 0)
            {
                foreach (var (id, i) in order.Take(managerPosition < 0 ? order.Count : managerPosition).Select((id, i) => (id, i)))
                    branches.Add(new PathBranch(0, new[] { new PathStep(
                        new PathEdge(string.Format(Strings.Path_TriedFirst, i + 1), fwAlias + " displayorder", FindingLevel.Notice),
                        FirmwareEntry(s, id, Strings.Path_TriedFirstDetail)) }));
            }
            // Reached only with no one-time entry and BOOTMGR absent; the branches added just
            // above are kept.
            if (firmwareOnce is null && managerPosition < 0)
            {
                // BOOTMGR is missing from the firmware's list; where the
                // manager comes in the order is not derivable from the store.
                steps.Add(new PathStep(
                    new PathEdge(Strings.Path_FirmwareMissing, fwAlias + " displayorder", FindingLevel.Info),
                    new PathNode(PathNodeKind.FirmwareEntry, Strings.Path_FirmwareUnresolved,
                        new[] { Strings.Path_FirmwareMissingDetail })));
                // Returns early; this case shares that with a null boot manager.
                return Make(steps, branches, nextStart, hasOneTime);
            }
            // The edge into the boot file is chosen in this order: one-time, then first in order,
            // then later in order. Example: managerPosition 2 formats the Nth text with 3 and "A,
            // B", at Notice level.
            var edge = firmwareOnce is not null ? new PathEdge(Strings.Path_FirmwareOnce, fwAlias + " bootsequence")
                : managerPosition == 0 ? new PathEdge(Strings.Path_FirmwareFirst, fwAlias + " displayorder")
                : new PathEdge(string.Format(Strings.Path_FirmwareNth, managerPosition + 1,
                        string.Join(", ", order.Take(managerPosition).Select(id => Name(s, id)))), fwAlias + " displayorder", FindingLevel.Notice);
            // BootFile yields a missing node when bootMgr is null; the check below then raises
            // this edge.
            steps.Add(new PathStep(edge, BootFile(s, bootMgr)));
        }
        else if (s.Uefi && s.IsFile)
        {
            // A store opened from a file carries no live firmware state, so no order or options
            // are shown.
            steps.Add(new PathStep(null, new PathNode(PathNodeKind.Firmware, Strings.Path_Uefi,
                new[] { Strings.Path_OfflineFirmwareDetail })));
            steps.Add(new PathStep(new PathEdge(Strings.Path_OfflineFirmwareEdge, null, FindingLevel.Info),
                BootFile(s, bootMgr)));
        }
        else if (s.Uefi)
        {
            // A live UEFI system without a firmware manager entry: both the firmware node and its
            // edge are Problems.
            steps.Add(new PathStep(null, new PathNode(PathNodeKind.Firmware, Strings.Path_Uefi,
                new[] { Strings.Path_UefiDetail }, null, FindingLevel.Problem)));
            steps.Add(new PathStep(new PathEdge(Strings.Path_FwBootMgrMissing,
                    BcdIds.Alias(BcdIds.FwBootMgr), FindingLevel.Problem),
                new PathNode(PathNodeKind.Missing,
                    BcdIds.Alias(BcdIds.FwBootMgr) + " – " + Strings.Value_Missing,
                    new[] { Strings.Path_FwBootMgrMissingDetail }, null, FindingLevel.Problem)));
            // The boot file below is only a candidate.
            steps.Add(new PathStep(new PathEdge(Strings.Path_IfFirmwareStartsIt, null, FindingLevel.Notice),
                BootFile(s, bootMgr)));
        }
        else
        {
            // Under BIOS there is no firmware order, so the path goes straight to bootmgr.
            steps.Add(new PathStep(null, new PathNode(PathNodeKind.Firmware, Strings.Path_Bios, new[] { Strings.Path_BiosDetail })));
            steps.Add(new PathStep(new PathEdge(Strings.Path_BiosEdge), BootFile(s, bootMgr)));
        }

        // Each branch above ends with a step that has an edge, so the null-forgiving access holds.
        // The missing manager is marked on that last edge and the path ends.
        if (bootMgr is null)
        {
            steps[^1] = steps[^1] with { Edge = steps[^1].Edge! with { Level = FindingLevel.Problem } };
            return Make(steps, branches, nextStart, hasOneTime);
        }

        var displayOrder = s.DisplayOrder;
        // Precedence is the one-time entry, then the default, then the first displayed entry. The
        // result may be null when all three are absent.
        var target = once ?? s.DefaultId ?? displayOrder.FirstOrDefault();
        // The menu options mark the target, so the one-time entry, not the default, is highlighted
        // when one applies. A null timeout is shown as 0.
        steps.Add(new PathStep(
            new PathEdge(string.Format(Strings.Path_ReadsBcdFrom, PartitionText(s, bootMgr[BcdElements.ApplicationDevice] as BcdDevice)), Alias(s, BcdIds.BootMgr) + " device"),
            new PathNode(PathNodeKind.BootManager, BcdTypes.Title(bootMgr), new[] { string.Format(Strings.Path_MenuDetail,
                displayOrder.Count, s.Timeout ?? 0) }, BcdIds.BootMgr, Worst(s, bootMgr),
                displayOrder.Select(id => new PathOption(Name(s, id), BcdIds.Equal(id, target))).ToList())));
        // The resume branch hangs from this index.
        var menuIndex = steps.Count - 1;

        // The menu waits when it lists more than one entry or displaybootmenu is explicitly true.
        var waitsInMenu = displayOrder.Count > 1 || (bootMgr[BcdElements.DisplayBootMenu] as BcdBoolean)?.Value == true;
        var managerAlias = Alias(s, BcdIds.BootMgr);
        // Checked in order: one-time, no default, default entry absent (Problem), then the menu
        // cases. Example: two entries, timeout 30 and an existing default gives MenuThenDefault.
        // One entry without displaybootmenu gives Single. Two entries with timeout 0 or unset
        // gives NoWait at Notice.
        var decision = once is not null
            ? new PathEdge(string.Format(Strings.Path_Once, Name(s, once)), managerAlias + " bootsequence", FindingLevel.Notice)
            : s.DefaultId is null ? new PathEdge(Strings.Path_NoDefault, managerAlias + " default", FindingLevel.Notice)
            : s.Find(s.DefaultId) is null ? new PathEdge(string.Format(Strings.Path_DefaultMissing, Alias(s, s.DefaultId!)), managerAlias + " default", FindingLevel.Problem)
            : waitsInMenu && s.Timeout is > 0
                ? new PathEdge(string.Format(Strings.Path_MenuThenDefault, displayOrder.Count, s.Timeout, Name(s, s.DefaultId)), managerAlias + " displayorder · timeout · default")
            : !waitsInMenu ? new PathEdge(string.Format(Strings.Path_Single, Name(s, s.DefaultId)), managerAlias + " default")
            : new PathEdge(string.Format(Strings.Path_NoWait, Name(s, s.DefaultId)), managerAlias + " timeout · default", FindingLevel.Notice);

        // Resume is a side branch of the menu step, not part of the main path.
        if (bootMgr[BcdElements.ResumeObject] is BcdObjectRef resume)
        {
            var e = s.Find(resume.Id);
            branches.Add(new PathBranch(menuIndex, new[] { new PathStep(
                new PathEdge(Strings.Path_ResumeEdge, managerAlias + " resumeobject"),
                e is null ? Missing(resume.Id) : new PathNode(PathNodeKind.Resume, BcdTypes.Title(e),
                    new[] { Strings.Path_ResumeDetail }, e.Id, Worst(s, e))) }));
        }
        // With a null target, Missing(target) falls back to the generic missing title.
        var loader = s.Find(target);
        if (loader is null)
        {
            // The decision edge is kept but raised to Problem because its target does not exist.
            steps.Add(new PathStep(decision with { Level = FindingLevel.Problem }, Missing(target)));
            return Make(steps, branches, nextStart, hasOneTime);
        }
        var alias = Alias(s, loader.Id);
        // The first detail line shows the kind and alias; a volume line is added only when
        // osdevice resolves to a partition.
        var details = new List<string> { $"{BcdTypes.KindName(loader.Kind)} · {alias}" };
        if (BcdFormat.PartitionOf(loader[BcdElements.OsDevice] as BcdDevice) is { } p)
            details.Add(string.Format(Strings.Preview_OnVolume, BcdFormat.VolumeInWords(s, p)));
        steps.Add(new PathStep(decision, new PathNode(PathNodeKind.Entry, BcdTypes.Title(loader), details, loader.Id, Worst(s, loader))));
        // The recovery branch hangs from the entry step, not from the program or kernel steps
        // added after it.
        var loaderIndex = steps.Count - 1;
        steps.AddRange(Loader(s, loader));
        // Only OS loaders have recovery handling; any other kind ends the path after its program
        // step.
        if (loader.Kind != BcdObjectKind.OsLoader) return Make(steps, branches, nextStart, hasOneTime);

        // The recovery environment the loader falls back to.
        if (loader[BcdElements.RecoverySequence] is BcdObjectList sequence
            && sequence.Ids is { Count: >= 1 } sequenceIds)
        {
            // Only the first recovery entry is followed.
            var id = sequenceIds[0];
            // Recovery counts as enabled unless the effective value is an explicit false; an
            // absent element leaves it enabled.
            var enabled = s.Effective(loader, BcdElements.AutoRecoveryEnabled) is not BcdBoolean { Value: false };
            var edge = new PathEdge(enabled ? Strings.Path_RecoveryEdge : Strings.Path_RecoveryOff,
                alias + " recoverysequence" + (enabled ? "" : " · recoveryenabled"), enabled ? null : FindingLevel.Notice);
            branches.Add(new PathBranch(loaderIndex, Recovery(s, id, edge)));
        }
        else if (s.Effective(loader, BcdElements.WinPe) is not BcdBoolean { Value: true })
        {
            // No recovery sequence on a non-WinPE loader yields an Info-level "no recovery" branch
            // rather than nothing.
            branches.Add(new PathBranch(loaderIndex, new[] { new PathStep(
                new PathEdge(Strings.Path_RecoveryEdge, alias + " recoverysequence", FindingLevel.Info),
                new PathNode(PathNodeKind.Missing, Strings.Path_NoRecovery,
                    new[] { Strings.Path_NoRecoveryDetail }, loader.Id, FindingLevel.Info)) }));
        }
        return Make(steps, branches, nextStart, hasOneTime);
    }

    /// Steps for a loader object (Windows Boot Loader).
    static IEnumerable<PathStep> Loader(BcdSnapshot s, BcdEntry e, bool inImage = false)
    {
        // Inside a ramdisk image (inImage), file and partition probes are skipped, because the
        // program lives in the image and not on a probed volume.
        var alias = BcdIds.Alias(e.Id, s.CurrentId);
        var program = (e[BcdElements.ApplicationPath] as BcdString)?.Value ?? "";
        var device = e[BcdElements.ApplicationDevice] as BcdDevice;
        // The image comes from the managing loader; its own path is only a candidate.
        yield return new PathStep(
            new PathEdge(inImage ? Strings.Path_StartsFromImage : Strings.Path_StartsProgram, alias + " device · path",
                !inImage && (Missing(s, BcdFindings.FilePath(e)) || Missing(s, BcdFormat.PartitionOf(device))) ? FindingLevel.Problem : null),
            new PathNode(PathNodeKind.LoaderFile, System.IO.Path.GetFileName(program.TrimEnd('\\')) is { Length: > 0 } n ? n : Strings.Value_NotSet,
                inImage ? new[] { program, Strings.Path_InImage } : new[] { program, device is null ? Strings.Value_NotSet : BcdFormat.Device(s, device) }, e.Id,
                !inImage && (Missing(s, BcdFindings.FilePath(e)) || Missing(s, BcdFormat.PartitionOf(device))) ? FindingLevel.Problem : null));
        // Only OS loaders get the kernel step.
        if (e.Kind != BcdObjectKind.OsLoader) yield break;
        var osDevice = e[BcdElements.OsDevice] as BcdDevice;
        // An unset systemroot is shown as \Windows.
        var systemRoot = (e[BcdElements.SystemRoot] as BcdString)?.Value ?? @"\Windows";
        var winPe = s.Effective(e, BcdElements.WinPe) is BcdBoolean { Value: true };
        // Only Notice-level findings are copied; they become extra details and raise the kernel
        // step to Notice.
        var findings = BcdFindings.For(s, e).Where(f => f.Level == FindingLevel.Notice).Select(f => f.Text).ToList();
        // The kernel runs from the osdevice volume.
        var deviceText = inImage
            ? "X:" + systemRoot
            : osDevice is { DeviceType: BcdDeviceType.Partition, Vhd: false } && osDevice.Path is { } partition && s.Volumes.TryGetValue(partition, out var vol)
                ? vol + systemRoot : osDevice is null ? systemRoot : BcdFormat.Device(s, osDevice) + " " + systemRoot;
        // deviceText, example: inImage gives "X:\Windows". A plain, non-VHD partition with a known
        // volume letter gives that letter plus the root. No osdevice gives the root alone. Any
        // other case gives the device text, a space, then the root.
        var kernel = string.Format(Strings.Path_Kernel, deviceText);
        // The title is "Windows RE" only when WinPE is set and the loader runs in an image,
        // "Windows PE" for WinPE alone, and otherwise "Windows".
        yield return new PathStep(
            new PathEdge(kernel, alias + " osdevice · systemroot", findings.Count > 0 ? FindingLevel.Notice : null),
            new PathNode(PathNodeKind.Windows, winPe ? inImage ? "Windows RE" : "Windows PE" : "Windows", [deviceText, .. findings], e.Id, findings.Count > 0 ? FindingLevel.Notice : null));
    }

    /// The recovery environment, with everything it requires.
    static List<PathStep> Recovery(BcdSnapshot s, string id, PathEdge edge)
    {
        // The first step always uses the given edge; later steps describe the ramdisk chain or a
        // plain loader.
        var steps = new List<PathStep>();
        if (s.Find(id) is not { } e)
        {
            // An absent recovery entry ends the branch with the edge raised to Problem.
            steps.Add(new PathStep(edge with { Level = FindingLevel.Problem }, Missing(id)));
            return steps;
        }
        var alias = BcdIds.Alias(e.Id, s.CurrentId);
        steps.Add(new PathStep(edge, new PathNode(PathNodeKind.Recovery, BcdTypes.Title(e),
            new[] { BcdTypes.KindName(e.Kind) + " · " + alias }, e.Id, BcdFindings.Worst(s, e))));
        // Anything other than a file or ramdisk osdevice with a parent is treated as an ordinary
        // loader on a volume.
        if (e[BcdElements.OsDevice] is not BcdDevice device || device.DeviceType is not (BcdDeviceType.File or BcdDeviceType.Ramdisk)
            || device.Parent is null)
        {
            steps.AddRange(Loader(s, e));
            return steps;
        }
        // A ramdisk needs its options entry; without it the chain stops at a Problem node.
        if (device.DeviceType == BcdDeviceType.Ramdisk && device.AdditionalOptions is null)
        {
            steps.Add(new PathStep(new PathEdge(Strings.Path_RamdiskOptions, alias + " device", FindingLevel.Problem),
                new PathNode(PathNodeKind.Missing, Strings.Path_NoRamdiskOptions,
                    new[] { Strings.Path_NoRamdiskOptionsDetail }, e.Id, FindingLevel.Problem)));
            return steps;
        }
        // File devices may also carry options; when they do, those options are resolved the same
        // way.
        if (device.AdditionalOptions is { } optionsId)
        {
            if (s.Find(optionsId) is not { } options)
            {
                steps.Add(new PathStep(new PathEdge(Strings.Path_RamdiskOptions, alias + " device", FindingLevel.Problem), Missing(optionsId)));
                return steps;
            }
            var optionsAlias = BcdIds.Alias(options.Id);
            steps.Add(new PathStep(new PathEdge(Strings.Path_RamdiskOptions, alias + " device"),
                new PathNode(PathNodeKind.RamdiskOptions, BcdTypes.Title(options),
                    new[] { BcdTypes.KindName(options.Kind) + " · " + optionsAlias }, options.Id)));
            // Reports the SDI file only when the options name one; a known-missing SDI stops the
            // chain.
            if (BcdFormat.SdiFile(options) is (var sdiFullPath, var sdiPartition, var sdiFile))
            {
                var sdiMissing = Missing(s, sdiFullPath);
                steps.Add(new PathStep(new PathEdge(Strings.Path_Sdi, optionsAlias + " ramdisksdidevice · ramdisksdipath",
                    sdiMissing ? FindingLevel.Problem : null),
                    new PathNode(PathNodeKind.LoaderFile, Path.GetFileName(sdiFile), new[] { sdiFile, BcdFormat.VolumeInWords(s, sdiPartition) }, options.Id,
                        sdiMissing ? FindingLevel.Problem : null)));
                if (sdiMissing) return steps;
            }
        }
        // The image is missing if either its file or its partition probe reports absent.
        var file = BcdFormat.FileOn(device);
        var missing = Missing(s, file) || Missing(s, BcdFormat.PartitionOf(device));
        steps.Add(new PathStep(new PathEdge(Strings.Path_RamdiskImage, alias + " osdevice",
            missing ? FindingLevel.Problem : null),
            new PathNode(PathNodeKind.LoaderFile, Path.GetFileName(device.Path ?? ""),
                new[] { device.Path ?? "", BcdFormat.VolumeInWords(s, device.Parent.Path ?? "") }, e.Id, missing ? FindingLevel.Problem : null)));
        // The loader inside a missing image cannot be described, so the branch ends here.
        if (missing) return steps;
        // The loader is described again, now as running from the image.
        steps.AddRange(Loader(s, e, true));
        return steps;
    }

    /// Only a path known not to exist is reported as missing; an unknown
    /// probe says nothing in either direction.
    static bool Missing(BcdSnapshot s, string? path)
        => path is not null && s.PathExists.TryGetValue(path, out var exists) && !exists;

    /// A firmware boot entry as the boot path names it.
    static PathNode FirmwareEntry(BcdSnapshot s, string id, string? note = null) => s.Find(id) is not { } e
        ? Missing(id)
        : new PathNode(PathNodeKind.FirmwareEntry, BcdTypes.Title(e),
            new[] { BcdTypes.KindName(e.Kind), note, e[BcdElements.ApplicationPath] is BcdString { Value: { Length: > 0 } p } ? p : null,
                e[BcdElements.ApplicationDevice] is BcdDevice d ? BcdFormat.Device(s, d) : null }.OfType<string>().ToList(),
            e.Id, BcdFindings.Worst(s, e));

    /// The boot manager's file as the firmware loads it: `bootmgfw.efi` on
    /// UEFI, `bootmgr` on BIOS.
    static PathNode BootFile(BcdSnapshot s, BcdEntry? manager)
    {
        // Without a manager entry, the node is the missing node for BOOTMGR.
        if (manager is null) return Missing(BcdIds.BootMgr);
        // Falls back to the platform's standard boot manager path when the element is unset.
        var path = (manager[BcdElements.ApplicationPath] as BcdString)?.Value ?? (s.Uefi ? @"\EFI\Microsoft\Boot\bootmgfw.efi" : @"\bootmgr");
        var device = manager[BcdElements.ApplicationDevice] as BcdDevice;
        var missing = Missing(s, BcdFindings.FilePath(manager)) || Missing(s, BcdFormat.PartitionOf(device));
        return new PathNode(PathNodeKind.BootFile, Path.GetFileName(path), new[] { path, PartitionText(s, device) }, BcdIds.BootMgr,
            missing ? FindingLevel.Problem : null);
    }

    /// A `device` element reduced to the volume it points at.
    static string PartitionText(BcdSnapshot s, BcdDevice? device)
    {
        // Falls back in order: partition volume, then raw device text, then "not set" when there
        // is no device.
        var partition = BcdFormat.PartitionOf(device);
        return partition is null
            ? device is null ? Strings.Value_NotSet : BcdFormat.Device(s, device)
            : BcdFormat.VolumeInWords(s, partition);
    }

    /// <summary>
    /// A null id gives only the bare missing text. The node carries no entry id and is always a
    /// Problem.
    /// </summary>
    static PathNode Missing(string? id) => new(PathNodeKind.Missing,
        id is null ? Strings.Value_Missing : BcdIds.Alias(id) + " – " + Strings.Value_Missing,
        new[] { Strings.Path_MissingDetail }, null, FindingLevel.Problem);

    /// <summary>
    /// Every exit of Resolve builds its result through this.
    /// </summary>
    static BootPath Make(List<PathStep> steps, List<PathBranch> branches, bool nextStart, bool hasOneTime)
        => new(steps, branches, nextStart, hasOneTime);

    /// Readable text of the path for export.
    public string Explain()
    {
        // The heading marks a next-start explanation only when it is asked for and a one-time
        // entry exists.
        var message = new StringBuilder(NextStart && HasOneTime ? Strings.Path_ExplainNext : Strings.Path_ExplainTitle).AppendLine();
        // Steps are numbered from 1; each step's branches are printed right after it, matched by
        // From against the step's index.
        foreach (var (step, index) in Steps.Select((x, i) => (x, i)))
        {
            // The edge line comes before its node and shows the source element in brackets when
            // one is known.
            if (step.Edge is { } edge) message.AppendLine("   ↓ " + edge.Decision + (edge.Source is null ? "" : "   [" + edge.Source + "]"));
            message.AppendLine($"{index + 1}. {step.Node.Title}" + (step.Node.Details.Count > 0 ? " – " + string.Join(" · ", step.Node.Details) : ""));
            // The first step of a branch is marked with ↘, and the steps after it are indented
            // further with ↓.
            foreach (var branch in Branches.Where(b => b.From == index))
                foreach (var (next, i) in branch.Steps.Select((x, i) => (x, i)))
                    message.AppendLine((i == 0 ? "   ↘ " : "       ↓ ") + next.Edge?.Decision + ": " + next.Node.Title +
                        (next.Edge?.Source is null ? "" : "   [" + next.Edge.Source + "]"));
        }
        // Trims the final line break that AppendLine leaves.
        return message.ToString().TrimEnd();
    }
}
