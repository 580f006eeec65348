/*
 * Keeps a cursor over setup forms: the current form, a selected row among its visible entries, and
 * a stack of frames for submenus that were entered. Visible entries are built by running each
 * entry through an optional projection, dropping suppressed entries, and merging unresolved pairs
 * into alternatives. Outside diagnostics mode, a product filter is then applied. Moving to another
 * tab clears the stack and selects the first selectable row. Enter pushes the current form and
 * selection onto the stack, and Back restores them. Row moves skip entries that are not
 * selectable.
 */
namespace RENDAREN.Firmware;

internal sealed partial class SetupNavigation
{
    /// <summary>
    /// Each frame holds a form and the row to restore on Back; Depth is its count.
    /// </summary>
    private readonly Stack<SetupNavigationFrame> _back = new();
    private readonly SetupPresentationModel _model;
    private readonly Func<SetupPresentationEntry, SetupPresentationEntry> _project;

    public SetupNavigation(
        SetupPresentationModel model,
        Func<SetupPresentationEntry, SetupPresentationEntry>? project = null)
    {
        _model = model;
        // Without a projection, entries pass through unchanged.
        _project = project ?? (entry => entry);
        Current = model.Pages[SetupPresentationPage.Main];
        SelectedIndex = FirstSelectable(0, 1);
    }

    public SetupPresentationPage Page { get; private set; }
    public SetupPresentationForm Current { get; private set; }
    public int SelectedIndex { get; private set; }
    public int Depth => _back.Count;
    /// <summary>
    /// Outside diagnostics mode, a tab is kept only if its form shows at least one entry, except
    /// SaveExit, which stays even when empty.
    /// </summary>
    public IReadOnlyList<SetupPresentationPage> Tabs => _model.DiagnosticsMode
        ? _model.Tabs
        : _model.Tabs.Where(page => page == SetupPresentationPage.SaveExit ||
                                    VisibleFor(_model.Pages[page]).Count > 0).ToArray();

    public IReadOnlyList<SetupPresentationEntry> VisibleEntries
        => VisibleFor(Current);

    public SetupPresentationEntry? Selected
    {
        get
        {
            var visible = VisibleEntries;
            // ElementAtOrDefault yields null past the end, so a stale index gives null instead of
            // throwing.
            var selected = visible.ElementAtOrDefault(SelectedIndex);
            return selected is null || !IsSelectable(selected) ? null : selected;
        }
    }

    /// <summary>
    /// A stack enumerates newest first, so Reverse gives root-to-current order, ending with
    /// Current's title.
    /// </summary>
    public IReadOnlyList<string> Path
        => _back.Reverse().Select(x => x.Form.Title).Append(Current.Title).ToArray();

    /// <summary>
    /// After the projection's output changes, the index is clamped, then a selectable row is sought
    /// forward, then backward; if none exists, the index falls to 0.
    /// </summary>
    public void RefreshProjection()
    {
        var visible = VisibleEntries;
        if (visible.Count == 0)
        {
            SelectedIndex = 0;
            return;
        }

        SelectedIndex = Math.Clamp(SelectedIndex, 0, visible.Count - 1);
        if (!IsSelectable(visible[SelectedIndex]))
        {
            var next = Find(visible, SelectedIndex, 1);
            if (next < 0)
                next = Find(visible, SelectedIndex, -1);
            SelectedIndex = Math.Max(0, next);
        }
    }

    public void MoveTab(int delta)
    {
        var pages = Tabs;
        if (pages.Count == 0 || delta == 0) return;

        var index = pages.ToList().IndexOf(Page);
        if (index < 0) index = 0;
        // Adding the count before the final modulo wraps negatives, e.g. index 0, delta -1, 4 tabs
        // gives (0 - 1 + 4) % 4 = 3.
        var next = ((index + delta % pages.Count) + pages.Count) % pages.Count;
        Page = pages[next];
        Current = _model.Pages[Page];
        // Switching tabs discards submenu history, so Back cannot cross tabs.
        _back.Clear();
        SelectedIndex = FirstSelectable(0, 1);
    }

    public void MoveRow(int delta)
    {
        var entries = VisibleEntries;
        var count = entries.Count;
        var remaining = Math.Abs(delta);
        var step = Math.Sign(delta);
        // The Any check guarantees the inner do-while finds a selectable entry; without it, that
        // loop would spin forever.
        if (count == 0 || step == 0 || !entries.Any(IsSelectable)) return;
        var value = SelectedIndex;
        while (remaining-- > 0)
        {
            // Each step wraps around the list, so a delta of 3 advances over three selectable
            // rows.
            do value = (value + step + count) % count;
            while (!IsSelectable(entries[value]));
            SelectedIndex = value;
        }
    }

    public void MovePage(int delta)
    {
        var entries = VisibleEntries;
        if (entries.Count == 0) return;
        // Widening to long avoids overflow for int.MinValue and int.MaxValue from MoveFirst and
        // MoveLast. The clamped target then snaps to the nearest selectable row in the move
        // direction, falling back to the opposite direction.
        var start = (int)Math.Clamp((long)SelectedIndex + delta, 0, entries.Count - 1);
        var direction = delta < 0 ? -1 : 1;
        var index = Find(entries, start, direction);
        if (index < 0) index = Find(entries, start, -direction);
        if (index >= 0) SelectedIndex = index;
    }

    public void MoveFirst() => MovePage(int.MinValue);
    public void MoveLast() => MovePage(int.MaxValue);

    /// <summary>
    /// End entries never qualify, and Text entries qualify only with a prompt, static text or
    /// alternatives. Every other kind qualifies.
    /// </summary>
    public static bool IsSelectable(SetupPresentationEntry entry)
        => entry.Entry.Kind != Firmware.Core.Hii.Setup.FirmwareSetupEntryKind.End &&
           (entry.Entry.Kind != Firmware.Core.Hii.Setup.FirmwareSetupEntryKind.Text ||
            !string.IsNullOrWhiteSpace(entry.Entry.Prompt) ||
            !string.IsNullOrWhiteSpace(entry.Setting.StaticText) ||
            entry.Alternatives.Count != 0);
    /// <summary>
    /// Gives 0 when nothing is selectable.
    /// </summary>
    private int FirstSelectable(int start, int step)
        => Math.Max(0, Find(VisibleEntries, start, step));

    private static int Find(IReadOnlyList<SetupPresentationEntry> entries, int start, int step)
    {
        // Walks from start by step until leaving the list; -1 means nothing was found.
        for (var index = start; index >= 0 && index < entries.Count; index += step)
            if (IsSelectable(entries[index])) return index;
        return -1;
    }

    public bool Enter(out string? issue)
    {
        issue = null;
        var selected = Selected;
        if (selected is null) return false;
        if (selected.Entry.Kind != Firmware.Core.Hii.Setup.FirmwareSetupEntryKind.Submenu) return false;
        // In diagnostics mode, a submenu blocked only by unknown conditions may still be entered
        // if it has a target and is not suppressed, grayed out or disabled.
        var diagnosticOverride = _model.DiagnosticsMode && selected.Target is not null &&
                                 selected.State.HasUnknownConditions &&
                                 !selected.State.Suppressed &&
                                 !selected.State.GrayedOut &&
                                 !selected.State.Disabled;
        if (!selected.CanEnter && !diagnosticOverride)
        {
            // Issue precedence: unresolved conditions, then disabled or grayed out, then the
            // entry's own navigation issue.
            issue = selected.State.HasUnknownConditions ? Strings.SetupNavigation_ConditionsAreUnresolved :
                selected.State.Disabled || selected.State.GrayedOut ? Strings.SetupNavigation_ThisEntryIsInactive :
                selected.NavigationIssue;
            return false;
        }

        var target = selected.Target!;
        var targetIndex = -1;
        // A submenu aimed at a question selects that question's row in the target's visible list.
        // If filtering hides the row, Enter fails before anything is pushed.
        if (selected.TargetQuestionId is { } questionId)
        {
            targetIndex = VisibleFor(target)
                .ToList()
                .FindIndex(x => x.Entry.Question?.QuestionId == questionId);
            if (targetIndex < 0)
            {
                issue = Strings.SetupNavigation_TargetQuestionIsSuppressedInThisSnapshot;
                return false;
            }
        }

        // Pushing happens only after every check passes, so a failed Enter leaves state unchanged.
        _back.Push(new SetupNavigationFrame(Current, SelectedIndex));
        Current = target;
        SelectedIndex = targetIndex >= 0 ? targetIndex : FirstSelectable(0, 1);
        return true;
    }

    public bool Back()
    {
        // At the root, Back returns false and changes nothing.
        if (!_back.TryPop(out var frame)) return false;
        Current = frame.Form;
        SelectedIndex = frame.SelectedIndex;
        return true;
    }

    private IReadOnlyList<SetupPresentationEntry> VisibleFor(SetupPresentationForm form)
    {
        var projected = ProjectVisible(form.Entries.Select(_project).ToArray());
        return _model.DiagnosticsMode
            ? projected
            : ProductSetupFilter.Filter(projected);
    }

    internal static IReadOnlyList<SetupPresentationEntry> ProjectVisible(IReadOnlyList<SetupPresentationEntry> entries)
    {
        var visible = new List<SetupPresentationEntry>();
        for (var index = 0; index < entries.Count; index++)
        {
            var item = entries[index];
            if (item.State.Suppressed) continue;
            // Adjacent unresolved alternatives merge into one synthetic entry and the partner is
            // consumed, e.g. A, B, C with A and B paired yields [AB, C].
            if (index + 1 < entries.Count &&
                AreUnresolvedAlternatives(item, entries[index + 1]))
            {
                var next = entries[++index];
                visible.Add(new SetupPresentationEntry
                {
                    Setting = item.Setting,
                    Entry = item.Entry,
                    HasUnknownVisibility = true,
                    SourceForm = item.SourceForm,
                    SourceFormSet = item.SourceFormSet,
                    Alternatives = [item, next]
                });
            }
            else
                visible.Add(item);
        }
        return visible;
    }
}
