/*
 * Evaluates setup conditions and visibility. FirmwareSetupExpressionEvaluator runs a condition's
 * postfix tokens on a stack of nullable values read from an IFirmwareSetupQuestionValueSource,
 * where null means unknown and is carried through most operators.
 * FirmwareSetupQuestionStateEvaluator turns a list of suppress-if, gray-out-if and disable-if
 * results into flags. FirmwareSetupVisibilityExplainer turns the same kinds of results into one
 * category with a reason. FirmwareSetupNavigation spreads reachability outward from a form set's
 * first form along reference entries, and Combine folds that reachability into a setting's
 * visibility.
 */
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Core.Hii.Setup;

/// <summary>Evaluates an IFR condition (postfix tokens) against question values; a missing value makes the result unknown.</summary>
public static class FirmwareSetupExpressionEvaluator
{
    public static FirmwareSetupConditionState Evaluate(FirmwareSetupCondition condition, IFirmwareSetupQuestionValueSource values) =>
        Explain(condition, values).State;

    /// <summary>
    /// Every question read is logged in order into reads, and that list goes into the result even
    /// when evaluation stops early.
    /// </summary>
    internal static ConditionExplanation Explain(FirmwareSetupCondition condition, IFirmwareSetupQuestionValueSource values)
    {
        var reads = new List<ConditionRead>();
        var stack = new Stack<ulong?>();
        // Keeps only the first missing question, which becomes the detail when the final value is
        // unknown.
        string? missing = null;
        ConditionExplanation Result(FirmwareSetupConditionState state, ConditionUnknownCause cause, string? detail) =>
            new(condition.Type, state, cause, detail, reads);
        ulong? Read(ushort id)
        {
            ulong? value = values.TryGetQuestionValue(id, out var v) ? v : null;
            reads.Add(new ConditionRead(id, value));
            if (value is null) missing ??= $"question 0x{id:X4} has no value";
            return value;
        }
        static ulong? Bool(bool? value) => value is null ? null : value.Value ? 1UL : 0UL;

        foreach (var token in condition.Expression)
        {
            // A question token without a QuestionId is not handled here and later fails as
            // UnsupportedOpcode.
            if (token.Type is "EqIdVal" or "EqIdId" or "EqIdValList" or "QuestionRef1" && token.QuestionId is { } id)
            {
                var value = Read(id);
                // EqIdVal compares the question with token.Value. EqIdId reads a second question
                // whose id is in token.Value, and both reads are logged. EqIdValList tests
                // membership in Detail's comma-separated decimal list, so "1,3,5" with a value of
                // 3 pushes 1. QuestionRef1 pushes the raw value.
                stack.Push(token.Type switch
                {
                    "EqIdVal" => Bool(value is null ? null : value == token.Value),
                    "EqIdId" => Bool(Read((ushort)token.Value.GetValueOrDefault()) is { } other && value is not null ? value == other : null),
                    "EqIdValList" => Bool(value is null ? null : token.Detail!.Split(',').Select(ulong.Parse).Contains(value.Value)),
                    _ => value,
                });
                continue;
            }
            // Immediate and literal tokens push a fixed number; every other token gives null here
            // and moves on to the operator checks.
            ulong? constant = token.Type switch
            {
                "Uint8" or "Uint16" or "Uint32" or "Uint64" => token.Value, "True" or "One" => 1, "False" or "Zero" => 0, "Ones" => ulong.MaxValue, _ => null,
            };
            if (constant is not null) { stack.Push(constant); continue; }
            // Not pushes 1 only when its operand is 0, while BitwiseNot flips all 64 bits. An
            // unknown operand stays unknown.
            if (token.Type is "Not" or "BitwiseNot")
            {
                if (stack.Count < 1) return Result(FirmwareSetupConditionState.Unknown, ConditionUnknownCause.MalformedExpression, token.Type);
                var a = stack.Pop();
                stack.Push(a is null ? null : token.Type == "Not" ? Bool(a == 0) : ~a);
                continue;
            }
            Func<ulong, ulong, ulong>? binary = token.Type switch
            {
                "Equal" => (x, y) => x == y ? 1UL : 0, "NotEqual" => (x, y) => x != y ? 1UL : 0,
                "GreaterThan" => (x, y) => x > y ? 1UL : 0, "GreaterEqual" => (x, y) => x >= y ? 1UL : 0,
                "LessThan" => (x, y) => x < y ? 1UL : 0, "LessEqual" => (x, y) => x <= y ? 1UL : 0,
                "BitwiseAnd" => (x, y) => x & y, "BitwiseOr" => (x, y) => x | y, "Add" => (x, y) => x + y, "Subtract" => (x, y) => x - y,
                "Multiply" => (x, y) => x * y, "ShiftLeft" => (x, y) => x << (int)y, "ShiftRight" => (x, y) => x >> (int)y,
                _ => null,
            };
            // Any other operator, such as Map, Match, Divide or Get, stops evaluation with
            // UnsupportedOpcode.
            if (binary is null && token.Type is not ("And" or "Or"))
                return Result(FirmwareSetupConditionState.Unknown, ConditionUnknownCause.UnsupportedOpcode, token.Type);
            if (stack.Count < 2) return Result(FirmwareSetupConditionState.Unknown, ConditionUnknownCause.MalformedExpression, token.Type);
            // Right is popped first because postfix pushes the left operand first. For example,
            // Uint8 5, Uint8 3, Subtract gives 2.
            var right = stack.Pop();
            var left = stack.Pop();
            // And and Or use three-valued logic: And is 0 when either side is 0 even if the other
            // is unknown, and Or is 1 when either side is nonzero. So unknown And 0 gives 0, but
            // unknown Or 0 stays unknown.
            stack.Push(token.Type switch
            {
                "And" => left == 0 || right == 0 ? 0 : left is null || right is null ? null : 1,
                "Or" => left is > 0 || right is > 0 ? 1 : left is null || right is null ? null : 0,
                _ => left is null || right is null ? null : binary!(left.Value, right.Value),
            });
        }
        // A complete expression leaves exactly one value. An empty expression leaves 0 values and
        // two bare constants leave 2, and both are reported as malformed.
        if (stack.Count != 1) return Result(FirmwareSetupConditionState.Unknown, ConditionUnknownCause.MalformedExpression, $"{stack.Count} values left");
        // Any nonzero result counts as true, not just 1.
        return stack.Pop() switch
        {
            null => Result(FirmwareSetupConditionState.Unknown, ConditionUnknownCause.MissingValue, missing),
            0 => Result(FirmwareSetupConditionState.Falsy, ConditionUnknownCause.None, null),
            _ => Result(FirmwareSetupConditionState.Truthy, ConditionUnknownCause.None, null),
        };
    }
}

public static class FirmwareSetupQuestionStateEvaluator
{
    public static FirmwareSetupQuestionState Evaluate(FirmwareSetupQuestion question, IFirmwareSetupQuestionValueSource values) =>
        Evaluate(question.Conditions, values);

    /// <summary>
    /// Only SuppressIf, GrayOutIf and DisableIf affect the flags, and validation conditions are
    /// skipped after they are evaluated. The unknown flag is set even when another condition is
    /// true.
    /// </summary>
    public static FirmwareSetupQuestionState Evaluate(IReadOnlyList<FirmwareSetupCondition> conditions, IFirmwareSetupQuestionValueSource values)
    {
        bool suppressed = false, grayed = false, disabled = false, unknown = false;
        foreach (var condition in conditions)
        {
            var state = FirmwareSetupExpressionEvaluator.Evaluate(condition, values);
            if (condition.Type is not ("SuppressIf" or "GrayOutIf" or "DisableIf")) continue;
            unknown |= state == FirmwareSetupConditionState.Unknown;
            // A false or unknown condition sets no flag.
            if (state != FirmwareSetupConditionState.Truthy) continue;
            suppressed |= condition.Type == "SuppressIf";
            grayed |= condition.Type == "GrayOutIf";
            disabled |= condition.Type == "DisableIf";
        }
        return new FirmwareSetupQuestionState(suppressed, grayed, disabled, unknown);
    }
}

public static class FirmwareSetupVisibilityExplainer
{
    /// <summary>
    /// The category follows a fixed precedence: a true suppress-if, then a true disable-if, then
    /// any unknown condition, then a true gray-out-if, and otherwise visible. An unknown condition
    /// therefore outranks a true gray-out but not a true suppress or disable.
    /// </summary>
    public static SettingVisibility Explain(IReadOnlyList<FirmwareSetupCondition> conditions, IFirmwareSetupQuestionValueSource values)
    {
        var explained = conditions.Where(x => x.Type is "SuppressIf" or "GrayOutIf" or "DisableIf")
            .Select(x => FirmwareSetupExpressionEvaluator.Explain(x, values)).ToArray();
        bool Is(string type) => explained.Any(x => x.Type == type && x.State == FirmwareSetupConditionState.Truthy);
        // Only the first unknown condition is named in the reason.
        var unknown = explained.FirstOrDefault(x => x.State == FirmwareSetupConditionState.Unknown);
        var (category, reason) = Is("SuppressIf") ? (VisibilityCategory.Suppressed, "A suppress-if condition is true.")
            : Is("DisableIf") ? (VisibilityCategory.Disabled, "A disable-if condition is true.")
            : unknown is not null ? (VisibilityCategory.Unknown, $"{unknown.Type} cannot be evaluated: {unknown.Cause} ({unknown.UnknownDetail}).")
            : Is("GrayOutIf") ? (VisibilityCategory.GrayedOut, "A gray-out-if condition is true.")
            : (VisibilityCategory.Visible, explained.Length == 0 ? "No visibility conditions." : "Every visibility condition is false.");
        // IsHidden is true only for Suppressed and Disabled, and a grayed-out setting is not
        // hidden.
        return new SettingVisibility(category, reason, category is VisibilityCategory.Suppressed or VisibilityCategory.Disabled, explained);
    }
}

/// <summary>How a form is reached from the form set's first form: Truthy = through visible references, Unknown = only through
/// references whose conditions cannot be evaluated, Falsy = by no visible reference.</summary>
public sealed record FormNavigation(FirmwareSetupConditionState Reachability, string Reason);

public static class FirmwareSetupNavigation
{
    /// <summary>
    /// Runs repeated passes over every reference entry until no form's state rises. Because states
    /// only go up and are capped at 2, the loop ends.
    /// </summary>
    public static IReadOnlyDictionary<ushort, FormNavigation> Analyze(FirmwareSetupFormSet formSet, IFirmwareSetupQuestionValueSource values)
    {
        // 0 = unreachable, 1 = unknown, 2 = reachable; a path is as good as its weakest reference.
        var state = formSet.Forms.GroupBy(x => x.FormId).ToDictionary(x => x.Key, _ => 0);
        // The first form in the list is the root, and every other form starts out unreachable.
        if (formSet.Forms.Count > 0) state[formSet.Forms[0].FormId] = 2;
        for (var changed = true; changed;)
        {
            changed = false;
            foreach (var form in formSet.Forms)
            foreach (var entry in form.Entries)
            {
                // An entry is skipped when its form is still unreachable, when its question has no
                // reference with a FormId, or when the reference names a different, non-empty form
                // set GUID.
                if (state[form.FormId] == 0 || entry.Question?.Reference is not { FormId: { } target } reference
                    || reference.FormSetGuid is { } guid && guid != Guid.Empty && guid != formSet.Guid) continue;
                // Target 0 is treated as the current form.
                if (target == 0) target = form.FormId;
                // Uses the entry's conditions, not the question's own list.
                var s = FirmwareSetupQuestionStateEvaluator.Evaluate(entry.Conditions, values);
                // The edge is capped by the source form's state. For example, a source at 2 with
                // an entry whose gray-out-if is unknown gives 1, and a source at 1 with a fully
                // visible entry also gives 1.
                var edge = Math.Min(state[form.FormId], s.Suppressed || s.Disabled ? 0 : s.HasUnknownConditions ? 1 : 2);
                // A target that is not one of the set's forms is ignored.
                if (state.TryGetValue(target, out var old) && edge > old) { state[target] = edge; changed = true; }
            }
        }
        return state.ToDictionary(x => x.Key, x => x.Value switch
        {
            2 => new FormNavigation(FirmwareSetupConditionState.Truthy, "Reachable from the form set's first form."),
            1 => new FormNavigation(FirmwareSetupConditionState.Unknown, "Reachable only through references whose conditions are unresolved."),
            _ => new FormNavigation(FirmwareSetupConditionState.Falsy, "No visible reference from the form set's first form reaches this form."),
        });
    }

    /// <summary>
    /// Falsy reachability always makes the setting Unreachable and hidden. Unknown reachability
    /// downgrades only Visible or GrayedOut settings. Truthy or null navigation leaves the
    /// visibility unchanged.
    /// </summary>
    public static SettingVisibility Combine(SettingVisibility visibility, FormNavigation? navigation) => navigation?.Reachability switch
    {
        FirmwareSetupConditionState.Falsy => visibility with { Category = VisibilityCategory.Unreachable, Reason = navigation.Reason, IsHidden = true },
        FirmwareSetupConditionState.Unknown when visibility.Category is VisibilityCategory.Visible or VisibilityCategory.GrayedOut =>
            visibility with { Category = VisibilityCategory.Unknown, Reason = navigation.Reason },
        _ => visibility,
    };
}
