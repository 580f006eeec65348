/*
 * Turns staged changes into write plans: numeric changes grouped per write target, and one plan
 * per text or ordered-list change. Each plan carries blockers that prevent applying it and
 * warnings that do not. Settings are looked up again in the loaded model to catch removed
 * settings, changed values, disabled writes and unreadable or too-short EFI variables. Describe
 * yields a header line followed by indented change, blocker and warning lines, which BackendBatch
 * reuses without the header.
 */
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Core.Machine;

public interface IWritePlan
{
    string Target { get; }
    bool CanApply { get; }
    SettingActivation Activation { get; }
    IEnumerable<string> Describe();
}

/// <summary>Staged changes of one write target (an EFI variable or a backend key), with what blocks them.</summary>
public sealed record WritePlan(IReadOnlyList<PendingChange> Changes, SettingWriteMethod Method, SettingActivation Activation, string Target,
    IReadOnlyList<string> Blockers, IReadOnlyList<ChangeIssue> Warnings) : IWritePlan
{
    /// <summary>
    /// Warnings never block; only blockers do.
    /// </summary>
    public bool CanApply => Blockers.Count == 0;

    public IEnumerable<string> Describe() => WritePlanner.Lines(Target, Method, Activation, CanApply,
        Changes.Select(x => $"{x.Setting.Prompt.Trim()}: {x.OldDisplay} -> {x.NewDisplay}"), Blockers, Warnings);
}

public sealed record TextWritePlan(TextPendingChange Change, SettingActivation Activation, string Target, IReadOnlyList<string> Blockers,
    IReadOnlyList<ChangeIssue> Warnings) : IWritePlan
{
    public bool CanApply => Blockers.Count == 0;

    public IEnumerable<string> Describe() => WritePlanner.Lines(Target, SettingWriteMethod.HiiNameValue, Activation, CanApply,
        [$"{Change.Setting.Prompt.Trim()}: {Change.OldDisplay} -> {Change.NewDisplay}"], Blockers, Warnings);
}

public sealed record OrderedListWritePlan(OrderedListPendingChange Change, SettingActivation Activation, string Target, IReadOnlyList<string> Blockers,
    IReadOnlyList<ChangeIssue> Warnings) : IWritePlan
{
    public bool CanApply => Blockers.Count == 0;

    public IEnumerable<string> Describe() => WritePlanner.Lines(Target, SettingWriteMethod.HiiNameValue, Activation, CanApply,
        [$"{Change.Setting.Prompt.Trim()}: {Change.OldDisplay} -> {Change.NewDisplay}"], Blockers, Warnings);
}

public static class WritePlanner
{
    /// <summary>One plan per write target; an EFI variable's plan checks that every field lies inside the variable as it reads now.</summary>
    public static IReadOnlyList<WritePlan> Plan(EffectiveMachineModel model, IReadOnlyList<PendingChange> changes) =>
        changes.GroupBy(x => (x.Setting.Capabilities.WriteMethod, x.Setting.Capabilities.WriteTarget ?? x.Setting.Id)).Select(group =>
        {
            var blockers = new List<string>();
            var warnings = new List<ChangeIssue>();
            foreach (var change in group)
            {
                var setting = model.Find(change.Setting.Id);
                var name = change.Setting.Prompt.Trim();
                if (setting is null) { blockers.Add($"{name}: the setting is not in the loaded model."); continue; }
                blockers.AddRange(Common(model, setting));
                // Only warning-level issues from the validator are kept.
                warnings.AddRange(ChangeValidator.Validate(setting, change.NewValue).Where(x => x.Severity == ChangeIssueSeverity.Warning));
                // When the model no longer knows the current value, no blocker is added here;
                // Common reports it instead.
                if (setting.Current is { } current && current.Raw != change.Setting.Current?.Raw)
                    blockers.Add($"{name}: the value changed since it was staged.");
                if (group.Key.WriteMethod == SettingWriteMethod.Variable && setting.Capabilities.CanWrite && setting.Storage is { Name: { } variable, Guid: { } guid } storage)
                {
                    var read = model.Access.Probe.Get(variable, guid);
                    // If offset or width is null, the lifted sum makes the comparison false and
                    // nothing is added here. An offset of 10 with width 4 in a 12-byte variable is
                    // blocked because 14 > 12.
                    if (!read.Available) blockers.Add($"{name}: {variable} cannot be read now ({read.Describe()}).");
                    else if (storage.Offset + storage.Width > read.Data!.Length)
                        blockers.Add($"{name}: the field lies outside {variable} ({read.Data.Length} bytes).");
                }
            }
            var first = group.First().Setting;
            // The plan takes the highest activation of its changes and its group's target;
            // duplicate blockers and warnings are removed.
            return new WritePlan([.. group], group.Key.WriteMethod, group.Max(x => x.Setting.Capabilities.Activation), group.Key.Item2,
                [.. blockers.Distinct()], [.. warnings.Distinct()]);
        }).ToArray();

    /// <summary>What blocks any write of a setting: no route, writes not enabled (a dry run), an unknown current value.</summary>
    internal static IEnumerable<string> Common(EffectiveMachineModel model, EffectiveSetting setting)
    {
        var name = setting.Prompt.Trim();
        if (!setting.Capabilities.CanWrite) yield return $"{name}: {setting.Capabilities.Reason}";
        else if (!model.Access.WritesEnabled && !(model.Access.BootManagerWritesEnabled && setting.Storage?.Name is { } variable
            && UefiBootManagerOwnership.Owns(variable, setting.Storage.Guid.GetValueOrDefault())))
            yield return $"{name}: writes are not enabled; this is a dry run and nothing is written.";
        else if (setting.Current is null) yield return $"{name}: the current value is unknown, so the write cannot be checked.";
    }

    /// <summary>
    /// Gives a header such as "&lt;target&gt; (&lt;method&gt;, &lt;activation&gt;): blocked", then
    /// each change, "blocked: " line and "warning: " line indented by two spaces.
    /// </summary>
    internal static IEnumerable<string> Lines(string target, SettingWriteMethod method, SettingActivation activation, bool canApply,
        IEnumerable<string> changes, IEnumerable<string> blockers, IEnumerable<ChangeIssue> warnings) =>
        [$"{target} ({SettingFormatter.Describe(method)}, {SettingFormatter.Describe(activation)}): {(canApply ? "ready" : "blocked")}",
            .. changes.Select(x => "  " + x), .. blockers.Select(x => "  blocked: " + x), .. warnings.Select(x => "  warning: " + x.Message)];
}

public static class TextWritePlanner
{
    public static IReadOnlyList<TextWritePlan> Plan(EffectiveMachineModel model, IReadOnlyList<TextPendingChange> textChanges,
        IReadOnlyList<PendingChange> numericChanges) => textChanges.Select(change =>
        {
            // Falls back to the staged setting so that a target can still be named when the
            // setting has left the model.
            var setting = model.Find(change.Setting.Id) ?? change.Setting;
            var target = setting.Capabilities.WriteTarget ?? setting.Id;
            List<string> blockers = [.. model.Find(change.Setting.Id) is null ? [$"{setting.Prompt.Trim()}: the setting is not in the loaded model."] : WritePlanner.Common(model, setting)];
            // Only checked for a writable setting: text needs a connected name/value backend that
            // also writes text.
            if (setting.Capabilities.CanWrite && model.Access.NameValueBackend is not IHiiNameValueTextBackend)
                blockers.Add($"{setting.Prompt.Trim()}: no connected provider writes text.");
            return new TextWritePlan(change, setting.Capabilities.Activation, target, blockers, [.. Overlaps(target, numericChanges)]);
        }).ToArray();

    /// <summary>
    /// Numeric changes with the same write target are flagged but still allowed; a numeric change
    /// without a write target never matches.
    /// </summary>
    internal static IEnumerable<ChangeIssue> Overlaps(string target, IEnumerable<PendingChange> numericChanges) =>
        numericChanges.Where(x => x.Setting.Capabilities.WriteTarget == target)
            .Select(x => ChangeIssue.Warning($"{x.Setting.Prompt.Trim()} is staged on the same target; apply them separately."));
}

public static class OrderedListWritePlanner
{
    public static IReadOnlyList<OrderedListWritePlan> Plan(EffectiveMachineModel model, IReadOnlyList<OrderedListPendingChange> orderedChanges,
        IReadOnlyList<PendingChange> numericChanges, IReadOnlyList<TextPendingChange> textChanges) => orderedChanges.Select(change =>
        {
            // Ordered-list plans follow the text planner's steps, but require an ordered-list
            // backend.
            var setting = model.Find(change.Setting.Id) ?? change.Setting;
            var target = setting.Capabilities.WriteTarget ?? setting.Id;
            List<string> blockers = [.. model.Find(change.Setting.Id) is null ? [$"{setting.Prompt.Trim()}: the setting is not in the loaded model."] : WritePlanner.Common(model, setting)];
            if (setting.Capabilities.CanWrite && model.Access.NameValueBackend is not IHiiNameValueOrderedListBackend)
                blockers.Add($"{setting.Prompt.Trim()}: no connected provider writes ordered lists.");
            // Warns about numeric and text changes staged on the same target.
            var warnings = TextWritePlanner.Overlaps(target, numericChanges).Concat(textChanges.Where(x => x.Setting.Capabilities.WriteTarget == target)
                .Select(x => ChangeIssue.Warning($"{x.Setting.Prompt.Trim()} is staged on the same target; apply them separately.")));
            return new OrderedListWritePlan(change, setting.Capabilities.Activation, target, blockers, [.. warnings]);
        }).ToArray();
}
