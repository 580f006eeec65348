/*
 * Turns a captured setup snapshot into the page-and-tab model a setup-utility screen shows. Build
 * first wraps every form of each distinct form set as a presentation form, with each entry's
 * setting, visibility and question state worked out from that set's captured values. It then links
 * reference entries to their target forms, picks root forms by reachability and builds a
 * breadth-first parent tree. That tree orders candidate forms by path depth. Last, it fills one
 * synthetic form per page from host facts, UEFI boot data, a chosen native firmware form and links
 * to the other root forms, and picks the visible tabs.
 */
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware;

internal static class SetupPresentationModelBuilder
{
    /// <summary>
    /// The passes must run in this order: references are resolved before roots are found, roots
    /// before the parent/owner tree, and that tree before the per-page candidate ordering that
    /// reads it.
    /// </summary>
    public static SetupPresentationModel Build(SetupSnapshot snapshot, bool diagnosticsMode = true)
    {
        var access = snapshot.Access;
        // Form sets are deduplicated by content fingerprint plus definition source. The same
        // definition captured twice from one source keeps only the first, while identical content
        // from two different sources keeps both.
        var formSets = snapshot.FormSets
            .DistinctBy(static set => (Fingerprint(set.FormSet), set.DefinitionSource))
            .ToArray();
        // Keyed by object identity rather than any Equals override, so two distinct views are
        // never merged here even if they compare equal.
        var navigation = new Dictionary<SetupFormSetView, IReadOnlyDictionary<ushort, FormNavigation>>(
            ReferenceEqualityComparer.Instance);
        foreach (var set in formSets)
            navigation[set] = FirmwareSetupNavigation.Analyze(
                set.FormSet,
                set.Values);
        // Each HII form becomes one presentation form whose entries keep the firmware order. Each
        // setting is built from the HII entry, stamped with its definition source and short
        // form-set identity, and then has its Visibility replaced.
        var forms = formSets.SelectMany(set => set.FormSet.Forms.Select(form =>
            new SetupPresentationForm(form.Title, set, form,
                [.. form.Entries
                    .Select(entry =>
                    {
                        // The question state (such as grayed or suppressed) comes from the entry's
                        // conditions evaluated against the values captured for this form set.
                        var state = FirmwareSetupQuestionStateEvaluator.Evaluate(
                            entry.Conditions,
                            set.Values);
                        // HasUnknownVisibility is true when any SuppressIf condition evaluates to
                        // Unknown against the captured values. GetValueOrDefault below supplies
                        // the default FormNavigation when navigation analysis produced nothing for
                        // this form id.
                        return new SetupPresentationEntry
                        {
                            Setting = HiiDefinitionFusion.Stamp(
                                EffectiveSettingFactory.FromHii(
                                    set.FormSet,
                                    form,
                                    entry,
                                    state,
                                    set.Values,
                                    set.Snapshot,
                                    HiiDefinitionFusion.AccessFor(set.DefinitionSource, access)),
                                set.DefinitionSource,
                                HiiDefinitionFusion.ShortIdentity(set.FormSet))
                                with
                            {
                                Visibility = FirmwareSetupNavigation.Combine(
                                    FirmwareSetupVisibilityExplainer.Explain(
                                        entry.Conditions,
                                        set.Values),
                                    navigation[set].GetValueOrDefault(form.FormId))
                            },
                            Entry = entry,
                            SourceFormSet = set,
                            SourceForm = form,
                            HasUnknownVisibility = entry.Conditions.Any(c =>
                                c.Type == "SuppressIf" &&
                                FirmwareSetupExpressionEvaluator.Evaluate(c, set.Values)
                                    == FirmwareSetupConditionState.Unknown)
                        };
                    })])))
            .ToArray();
        // Resolution runs only after every form exists, because a reference may point into any
        // form set in the snapshot.
        foreach (var form in forms)
            foreach (var entry in form.Entries)
            {
                // Entries without a question reference keep a null Target and no navigation issue.
                if (entry.Entry.Question?.Reference is not { } reference) continue;
                entry.Target = Resolve(forms, form, reference, out var error);
                entry.NavigationIssue = error;
                // A question id of null or 0 means the reference names no particular question.
                entry.TargetQuestionId = reference.QuestionId is > 0 ? reference.QuestionId : null;
            }
        // Records every form that some other form links to. Self-links are ignored, so a form that
        // only references itself can still become a root.
        var incoming = new HashSet<SetupPresentationForm>(ReferenceEqualityComparer.Instance);
        foreach (var form in forms)
            foreach (var entry in form.Entries)
                if (entry.Target is { } target && !ReferenceEquals(form, target))
                    incoming.Add(target);
        var roots = new List<SetupPresentationForm>();
        var visited = new HashSet<SetupPresentationForm>(ReferenceEqualityComparer.Instance);
        // Adds a root, then walks Target links depth-first and marks every form reachable from it
        // in the shared visited set.
        void AddRoot(SetupPresentationForm root)
        {
            roots.Add(root);
            var stack = new Stack<SetupPresentationForm>();
            stack.Push(root);
            while (stack.TryPop(out var current))
                if (visited.Add(current))
                    foreach (var entry in current.Entries)
                        if (entry.Target is { } target)
                            stack.Push(target);
        }
        // First pass: every form with no incoming link is a root.
        foreach (var root in forms.Where(x => !incoming.Contains(x)))
            AddRoot(root);
        // Second pass: forms still unvisited sit only in cycles with no outside entry. The first
        // such form in list order becomes a root and its walk marks the rest of its cycle.
        // Example: A→B and B→A are both skipped above; A becomes a root and visiting it marks B.
        foreach (var form in forms)
            if (!visited.Contains(form)) AddRoot(form);
        // parent maps each reached form to the form and entry through which the breadth-first
        // search first reached it. owner maps each form to the first root, in roots order, that
        // reaches it.
        var parent = new Dictionary<SetupPresentationForm,
            (SetupPresentationForm Parent, SetupPresentationEntry Entry)>(ReferenceEqualityComparer.Instance);
        var owner = new Dictionary<SetupPresentationForm, SetupPresentationForm>(ReferenceEqualityComparer.Instance);
        foreach (var root in roots)
        {
            var queue = new Queue<SetupPresentationForm>();
            // A root already owned by an earlier root's search is not searched again.
            if (owner.TryAdd(root, root)) queue.Enqueue(root);
            while (queue.TryDequeue(out var form))
                foreach (var entry in form.Entries)
                    if (entry.Target is { } target && owner.TryAdd(target, root))
                    {
                        parent[target] = (form, entry);
                        queue.Enqueue(target);
                    }
        }
        // nativeRoots maps a page to the form named by the firmware's own menu tab.
        // nativePrimaryPages keeps the tab order.
        var nativeRoots = new Dictionary<SetupPresentationPage, SetupPresentationForm>();
        var nativePrimaryPages = new List<SetupPresentationPage>();
        foreach (var tab in snapshot.MenuTabs)
        {
            // A tab matches by form-set GUID and form id. Tabs with no matching form are skipped.
            var form = forms.FirstOrDefault(x => x.FormSet?.FormSet.Guid == tab.FormSetGuid
                && x.Form?.FormId == tab.FormId);
            if (form is null) continue;
            // The tab title is used, or the form title when the tab has none. A title that maps to
            // no known page drops the tab, and only the first tab for each page is kept.
            if (TitlePage(tab.Title ?? form.Title) is not { } page) continue;
            if (nativeRoots.TryAdd(page, form))
                nativePrimaryPages.Add(page);
        }
        var pages = new Dictionary<SetupPresentationPage, SetupPresentationForm>();
        // Read once so the date and time rows show the same instant.
        var now = DateTime.Now;
        // Builds one synthetic form for every enum value, including pages that end up with no
        // rows.
        foreach (var page in Enum.GetValues<SetupPresentationPage>())
        {
            var rows = new List<SetupPresentationEntry>();
            if (page is SetupPresentationPage.Main)
            {
                // Flags that sources were discovered but no firmware form set was captured.
                if (snapshot.DiscoveredSources is not null && snapshot.FormSets.Count == 0)
                    rows.Add(Info("source:no-firmware-menu", Strings.SetupPresentationModel_FirmwareMenu, Strings.SetupPresentationModel_NotCaptured,
                        Strings.SetupPresentationModel_FirmwareMenuNotCapturedHelp, SettingReadMethod.Unavailable));
                rows.Add(Info("host:date", Strings.SetupPresentationModel_SystemDateWindows, now.ToString("yyyy-MM-dd"),
                    Strings.SetupPresentationModel_CurrentWindowsHostLocalDateAtSnapshotLoadNotACapturedFirmwareCloc,
                    SettingReadMethod.Synthesized));
                rows.Add(Info("host:time", Strings.SetupPresentationModel_SystemTimeWindows, now.ToString("HH:mm:ss"),
                    Strings.SetupPresentationModel_CurrentWindowsHostLocalTimeAtSnapshotLoadNotACapturedFirmwareCloc,
                    SettingReadMethod.Synthesized));
                // Each system-information pair becomes its own host row, with an id prefixed
                // "host:".
                foreach (var field in snapshot.SystemInformation)
                    rows.Add(Info("host:" + field.Key, field.Key + Strings.SetupPresentationModel_Windows, field.Value,
                        Strings.SetupPresentationModel_CurrentWindowsHostHardwareBiosRegistryNotTextFromTheHiiExport,
                        SettingReadMethod.CurrentHost));
                // Shows the firmware image as matched or unverified, with "?" for any missing
                // version.
                if (snapshot.ImageOrigin is { } image)
                    rows.Add(Info("source:image", Strings.SetupPresentationModel_FirmwareFile,
                        string.Format(snapshot.ImageVersionMatched ? Strings.SetupPresentationModel_FirmwareFileMatched : Strings.SetupPresentationModel_FirmwareFileUnverified,
                            image.FirmwareVersion ?? "?"),
                        string.Format(Strings.SetupPresentationModel_FirmwareFileHelp, image.SourceFile, image.FirmwareVersion ?? "?",
                            snapshot.InstalledBiosVersion ?? "?",
                            snapshot.ImageVersionMatched ? Strings.SetupPresentationModel_FirmwareFileBound : Strings.SetupPresentationModel_FirmwareFileNotBound),
                        SettingReadMethod.CapturedUefi));
                // With no system information at all, a placeholder BIOS version row is added.
                if (snapshot.SystemInformation.Count == 0)
                    rows.Add(Info("host:bios", Strings.SetupPresentationModel_BiosVersion, Strings.SetupPresentationModel_Unavailable,
                        Strings.SetupPresentationModel_NoSystemIdentityProviderDataAvailable, SettingReadMethod.Unavailable));
            }
            // The Boot page gets the boot order entries plus the timeout when boot data was
            // captured, and a not-captured placeholder otherwise.
            if (page == SetupPresentationPage.Boot)
                if (snapshot.Boot is { } boot)
                {
                    rows.AddRange(UefiGlobalSettings.BootOrderEntries(boot).Select(Row));
                    rows.Add(Row(UefiGlobalSettings.Timeout(boot, access)));
                }
                else rows.Add(Info("uefi:BootOrder", Strings.SetupPresentationModel_BootOrder, Strings.SetupPresentationModel_NotCaptured,
                    Strings.SetupPresentationModel_NoUefiBootorderBootVariablesWereReadForThisSnapshotOfflineExportO, SettingReadMethod.Unavailable));
            // BootNext is offered only when the boot order has at least one entry. Save and
            // discard actions appear only when firmware or boot-manager writes are enabled.
            if (page is SetupPresentationPage.SaveExit)
            {
                if (snapshot.Boot?.Order is { Count: > 0 })
                    rows.Add(Row(UefiGlobalSettings.BootNext(snapshot.Boot, access)));
                rows.Add(Row(EffectiveSettingFactory.Synthetic("rendaren:session", SettingKind.Label,
                    Strings.SetupPresentationModel_RendarenSession, Strings.SetupPresentationModel_RendarenSessionHelp)));
                if (access.WritesEnabled || access.BootManagerWritesEnabled)
                    rows.Add(Row(EffectiveSettingFactory.Synthetic("rendaren:save-pending", SettingKind.Action,
                        Strings.SetupPresentationModel_ReviewApplyPendingChanges, Strings.SetupPresentationModel_ReviewApplyPendingChangesHelp)));
                if (access.WritesEnabled || access.BootManagerWritesEnabled)
                    rows.Add(Row(EffectiveSettingFactory.Synthetic("rendaren:discard-pending", SettingKind.Action,
                        Strings.SetupPresentationModel_DiscardPendingChanges, Strings.SetupPresentationModel_DiscardPendingChangesHelp)));
                rows.Add(Row(EffectiveSettingFactory.Synthetic("rendaren:exit", SettingKind.Action,
                    Strings.SetupPresentationModel_ExitSetupUtility, Strings.SetupPresentationModel_ExitSetupUtilityHelp)));
            }
            // Root forms assigned to this page by MapRoot; titles that match no page land on
            // Advanced.
            var fallbackRoots = roots.Where(x => MapRoot(x) == page).ToArray();
            // Candidates whose title maps to this page are ordered: captured-variable definitions
            // first, then forms that have a parent before forms that have none, then fewer " > "
            // steps, then path text ignoring case. Example: "Setup > Advanced" (one '>') wins over
            // "Setup > Main > Advanced" (two).
            var candidates = forms.Where(form => TitlePage(form.Title) == page)
                .OrderBy(form => form.FormSet?.DefinitionSource == HiiDefinitionSource.CapturedVariable ? 0 : 1)
                .ThenByDescending(form => parent.ContainsKey(form))
                .ThenBy(form => FormPath(form, parent).Count(static c => c == '>'))
                .ThenBy(form => FormPath(form, parent), StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A matched firmware menu tab takes precedence over the best candidate.
            var native = nativeRoots.TryGetValue(page, out var primary)
                ? primary
                : candidates.FirstOrDefault();
            // The native form's entries are placed on the page directly. On Main they are preceded
            // by a label naming that form.
            if (native is not null)
            {
                if (page is SetupPresentationPage.Main)
                    rows.Add(Row(EffectiveSettingFactory.Synthetic("rendaren:main-firmware", SettingKind.Label,
                        Strings.SetupPresentationModel_Firmware + native.Title, Strings.SetupPresentationModel_EntriesFromTheCapturedFirmwareFormInOriginalOrder)));
                rows.AddRange(native.Entries);
            }
            // The remaining roots are listed as screens. The native form itself is left out, and
            // so is a root that owns the native form and is only a navigation wrapper, since its
            // links would just repeat the page.
            var pageRoots = fallbackRoots.Where(root => !ReferenceEquals(root, native)
                && (native is null
                    || !owner.TryGetValue(native, out var nativeOwner)
                    || !ReferenceEquals(nativeOwner, root)
                    || !IsNavigationWrapper(root))).ToArray();
            // Titles shared by several roots on this page get the first 8 characters of the
            // form-set GUID added so the rows can be told apart.
            var conflictingTitles = pageRoots.GroupBy(static x => x.Title.Trim()).Where(x => x.Count() > 1).Select(x => x.Key).ToHashSet();
            // Each root becomes a Screen row linking to it, with an id from the GUID and the form
            // id as four hex digits (form id 26 gives "001A").
            foreach (var root in pageRoots)
                rows.Add(Row(EffectiveSettingFactory.Synthetic($"rendaren:root:{root.FormSet.FormSet.Guid}:{root.Form.FormId:X4}", SettingKind.Screen,
                    root.Title + Strings.SetupPresentationModel_Firmware_330 + (conflictingTitles.Contains(root.Title.Trim()) ? ", " + root.FormSet.FormSet.Guid.ToString()[..8] : "") + ")",
                    string.Format(Strings.SetupPresentationModel_CapturedFirmwareFormValuesDependOnTheExportAndCapturedVariableDat, root.FormSet.FormSet.Title, root.Title)), root));
            // Diagnostics go on Advanced when diagnostics mode is on or no form set was captured,
            // as long as sources were discovered. They sit in a nested form reached through one
            // Screen row.
            if ((diagnosticsMode || snapshot.FormSets.Count == 0)
                && page is SetupPresentationPage.Advanced && snapshot.DiscoveredSources is { } sources)
            {
                var diagnosticsRows = snapshot.ProviderSettings.Select(Row).ToList();
                foreach (var observation in sources.Tools)
                    diagnosticsRows.Add(Info("source:tool:" + observation.Tool.Path,
                        observation.Tool.Kind.ToString(), observation.Detail, observation.Output,
                        SettingReadMethod.External));
                foreach (var observation in sources.Platform)
                    diagnosticsRows.Add(Info("source:platform:" + observation.Source,
                        observation.Source, observation.Detail, observation.Output,
                        SettingReadMethod.External));
                // Management documents are serialized to JSON and used as that row's help text.
                foreach (var management in sources.Management)
                    diagnosticsRows.Add(Info("source:management:" + management.Protocol + ":" + management.Endpoint,
                        management.Protocol + " " + management.Endpoint, management.Detail,
                        System.Text.Json.JsonSerializer.Serialize(management.Documents),
                        SettingReadMethod.External));
                foreach (var oem in sources.Wmi)
                    diagnosticsRows.Add(Info("source:wmi:" + oem.Namespace + ":" + oem.ClassName,
                        oem.Vendor + " " + oem.ClassName, oem.Detail, oem.Namespace, SettingReadMethod.External));
                // The nested form has no form set and no HII form behind it.
                var form = new SetupPresentationForm(Strings.SetupPresentationModel_AdditionalSources, null, null, diagnosticsRows);
                rows.Add(Row(EffectiveSettingFactory.Synthetic("rendaren:additional-sources", SettingKind.Screen,
                    Strings.SetupPresentationModel_AdditionalSources, Strings.SetupPresentationModel_AdditionalSourcesHelp), form));
            }
            pages[page] = new SetupPresentationForm(PageTitle(page), null, null, rows);
        }
        // Gathers firmware settings, then page rows, then provider settings, keeping the first of
        // each Id. Native entries appear both in forms and on pages, so they are kept once.
        var machineSettings = forms.SelectMany(x => x.Entries).Select(x => x.Setting)
            .Concat(pages.Values.SelectMany(x => x.Entries).Select(x => x.Setting)).Concat(snapshot.ProviderSettings)
            .DistinctBy(x => x.Id).ToArray();
        var tabs = new List<SetupPresentationPage>();
        // With native tabs, their order is used and SaveExit is appended if no tab mapped to it.
        if (nativeRoots.Count > 0)
        {
            tabs.AddRange(nativePrimaryPages);
            if (!tabs.Contains(SetupPresentationPage.SaveExit))
                tabs.Add(SetupPresentationPage.SaveExit);
        }
        else
            tabs.AddRange([SetupPresentationPage.Main, SetupPresentationPage.Advanced]);
        // Without native tabs, the fixed order is Main, Advanced, then Chipset only if it has
        // rows, then Security, Boot, Power and SaveExit.
        if (nativeRoots.Count == 0)
        {
            if (pages[SetupPresentationPage.Chipset].Entries.Count > 0)
                tabs.Add(SetupPresentationPage.Chipset);
            tabs.AddRange([SetupPresentationPage.Security, SetupPresentationPage.Boot,
                SetupPresentationPage.Power, SetupPresentationPage.SaveExit]);
        }
        // In diagnostics mode with discovered sources, Advanced is inserted just before SaveExit
        // when no tab supplied it.
        if (diagnosticsMode && snapshot is { DiscoveredSources: not null } && !tabs.Contains(SetupPresentationPage.Advanced))
            tabs.Insert(Math.Max(0, tabs.IndexOf(SetupPresentationPage.SaveExit)),
                SetupPresentationPage.Advanced);
        return new SetupPresentationModel(forms, pages)
        {
            DiagnosticsMode = diagnosticsMode,
            ImageSource = snapshot.ImageOrigin is not null,
            Machine = new EffectiveMachineModel(machineSettings, access, snapshot.Boot),
            ConfigBlocks = snapshot.ConfigBlocks,
            Tabs = tabs,
        };
    }
    /// <summary>
    /// Converts kinds by enum name, so Enum.Parse throws ArgumentException for a SettingKind whose
    /// name has no FirmwareSetupEntryKind member.
    /// </summary>
    private static FirmwareSetupEntry EntryOf(EffectiveSetting setting) => new(
        Enum.Parse<FirmwareSetupEntryKind>(setting.Kind.ToString()), setting.Prompt, setting.Help, setting.Conditions);
    private static SetupPresentationEntry Row(EffectiveSetting setting) => Row(setting, null);
    /// <summary>
    /// Target non-null makes the row navigate to that form.
    /// </summary>
    private static SetupPresentationEntry Row(EffectiveSetting setting, SetupPresentationForm? target) =>
        new() { Setting = setting, Entry = EntryOf(setting), Target = target };
    /// <summary>
    /// Ignores labels and static text that has neither a prompt nor static text. The form is a
    /// wrapper only if at least one entry remains and every remaining entry is a resolved
    /// reference. Example: a label plus two resolved references gives true, while an empty form
    /// gives false.
    /// </summary>
    private static bool IsNavigationWrapper(SetupPresentationForm form)
    {
        var entries = form.Entries.Where(static entry =>
            entry.Entry.Kind != FirmwareSetupEntryKind.Label &&
            (entry.Entry.Kind != FirmwareSetupEntryKind.StaticText ||
             !string.IsNullOrWhiteSpace(entry.Entry.Prompt) ||
             !string.IsNullOrWhiteSpace(entry.Setting.StaticText))).ToArray();
        return entries.Length != 0 && entries.All(static entry =>
            entry.Entry.Kind == FirmwareSetupEntryKind.Reference && entry.Target is not null);
    }
    private static SetupPresentationEntry Shortcut(string id, string prompt, string help,
        SetupPresentationForm target, string path)
    {
        var setting = EffectiveSettingFactory.Synthetic(id, SettingKind.Screen, prompt, help);
        return new SetupPresentationEntry { Setting = setting, Entry = EntryOf(setting), Target = target, ShortcutPath = path };
    }
    /// <summary>
    /// Builds a content key from the GUID, title, help, variable stores and each form's id, title
    /// and entries. Conditions and Question are blanked in the copied entry and question, then
    /// appended separately, so condition types, expression parts and question options enter the
    /// text explicitly.
    /// </summary>
    private static string Fingerprint(FirmwareSetupFormSet set)
    {
        var text = new System.Text.StringBuilder();
        text.Append(set.Guid).Append('|').Append(set.Title).Append('|').Append(set.Help);
        foreach (var store in set.VarStores) text.Append("|S").Append(store);
        foreach (var form in set.Forms)
        {
            text.Append("|F").Append(form.FormId).Append(':').Append(form.Title);
            foreach (var entry in form.Entries)
            {
                text.Append("|E").Append(entry with { Conditions = [], Question = null });
                text.Append(string.Join(";", entry.Conditions.Select(c => c.Type + ":" + string.Join(",", c.Expression))));
                if (entry.Question is { } q)
                    text.Append("|Q").Append(q with { Options = [], Conditions = [] }).Append(string.Join(";", q.Options));
            }
        }
        return text.ToString();
    }
    /// <summary>
    /// Walks the parent tree up to the owning root and joins the trimmed titles root-first, as in
    /// "Main &gt; Advanced &gt; CPU". A form with no parent yields only its own title. The tree has
    /// no cycles, so the loop ends.
    /// </summary>
    private static string FormPath(SetupPresentationForm form,
        IReadOnlyDictionary<SetupPresentationForm,
        (SetupPresentationForm Parent, SetupPresentationEntry Entry)> parent)
    {
        var path = new List<string> { form.Title.Trim() };
        var current = form;
        while (parent.TryGetValue(current, out var step))
        {
            path.Add(step.Parent.Title.Trim());
            current = step.Parent;
        }
        path.Reverse();
        return string.Join(" > ", path);
    }
    /// <summary>
    /// Wraps a host-information setting as a row with no target.
    /// </summary>
    private static SetupPresentationEntry Info(string id, string prompt, string value, string help,
        SettingReadMethod method) => Row(EffectiveSettingFactory.HostInformation(id, prompt, value, help, method));
    private static readonly FirmwareSetupQuestionState Active = new(false, false, false, false);
    /// <summary>
    /// Checks run in order: no form id (a dynamic target), a device-path reference, and both ids
    /// zero each give an error. Otherwise exactly one matching form is required, and when a
    /// question id above 0 is given, exactly one entry in that form must carry it.
    /// </summary>
    private static SetupPresentationForm? Resolve(IReadOnlyList<SetupPresentationForm> forms,
        SetupPresentationForm source, FirmwareSetupReference reference,
        out string? error)
    {
        if (reference.FormId is not { } referencedFormId)
        {
            error = Strings.SetupPresentationModel_DynamicReferenceNestedValueTargetIsUnresolved;
            return null;
        }
        if (reference.DevicePathStringId is > 0)
        {
            error = Strings.SetupPresentationModel_DevicePathReferenceExternalHiiPackageResolutionIsUnavailable;
            return null;
        }
        // Both FormId 0 and a null or zero QuestionId means there is no destination.
        if (reference.FormId == 0 && reference.QuestionId is null or 0)
        {
            error = Strings.SetupPresentationModel_ReferenceHasNoDestinationFormidAndQuestionidAreZero;
            return null;
        }
        // A null, empty or identical form-set GUID means the reference stays within the source
        // form set.
        var local = reference.FormSetGuid is null
            || reference.FormSetGuid == Guid.Empty
            || reference.FormSetGuid == source.FormSet.FormSet.Guid;
        // FormId 0 with a question id refers back to the source form itself.
        var formId = reference.FormId == 0 ? source.Form.FormId : reference.FormId.Value;
        // Local matches compare the form-set view by identity. Remote matches compare the GUID,
        // which can be ambiguous when several views share it, for example one set kept from two
        // definition sources.
        var matches = forms.Where(x => (local ? ReferenceEquals(x.FormSet, source.FormSet)
            : x.FormSet.FormSet.Guid == reference.FormSetGuid) && x.Form.FormId == formId).ToArray();
        if (matches.Length != 1)
        {
            error = matches.Length == 0 ? Strings.SetupPresentationModel_TargetFormIsMissingFromThisSnapshot : Strings.SetupPresentationModel_TargetFormIsAmbiguousInThisSnapshot;
            return null;
        }
        if (reference.QuestionId is > 0
            && matches[0].Entries.Count(x => x.Entry.Question?.QuestionId == reference.QuestionId) != 1)
        {
            error = Strings.SetupPresentationModel_TargetQuestionIsMissingOrAmbiguousInTheTargetForm;
            return null;
        }
        error = null;
        return matches[0];
    }
    /// <summary>
    /// Falls back from the form title to the form-set title, and then to Advanced.
    /// </summary>
    private static SetupPresentationPage MapRoot(SetupPresentationForm form) =>
        TitlePage(form.Title) ?? TitlePage(form.FormSet.FormSet.Title) ?? SetupPresentationPage.Advanced;
    /// <summary>
    /// Requires an exact match after trimming and invariant lowercasing: " Boot Manager " gives
    /// Boot, while "Boot Options" gives null.
    /// </summary>
    private static SetupPresentationPage? TitlePage(string title)
    {
        var value = title.Trim().ToLowerInvariant();
        return value switch
        {
            "main" or "main menu" or "date/time" or "system information" or "platform information menu" =>
                SetupPresentationPage.Main,
            "advanced" => SetupPresentationPage.Advanced,
            "chipset" or "chipset configuration" or "chipset settings" => SetupPresentationPage.Chipset,
            "secure boot configuration" or "security" => SetupPresentationPage.Security,
            "boot" or "startup" or "boot manager" or "boot maintenance manager" => SetupPresentationPage.Boot,
            "power management" or "power" => SetupPresentationPage.Power,
            "exit" or "restart" or "save & exit" or "save and exit" => SetupPresentationPage.SaveExit,
            _ => null
        };
    }
    /// <summary>
    /// Gives the localized page title, or the enum name for any value not listed.
    /// </summary>
    public static string PageTitle(SetupPresentationPage page) => page switch
    {
        SetupPresentationPage.Main => Strings.Page_Main,
        SetupPresentationPage.Advanced => Strings.Page_Advanced,
        SetupPresentationPage.Chipset => Strings.Page_Chipset,
        SetupPresentationPage.Security => Strings.Page_Security,
        SetupPresentationPage.Boot => Strings.Page_Boot,
        SetupPresentationPage.Power => Strings.Page_Power,
        SetupPresentationPage.SaveExit => Strings.SetupPresentationModel_SaveExit,
        _ => page.ToString()
    };
}
