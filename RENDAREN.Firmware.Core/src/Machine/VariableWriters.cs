/*
 * Applies staged setting changes to their storage and keeps each target's previous value so that a
 * failing batch can be undone. UefiVariableWriter carries one plan through Plan, Read, Compose,
 * Journal, Write and Readback, recording each step, and succeeds only on a matching readback.
 * FirmwareWriteBatchExecutor runs plans in order and, at the first failure, writes back the saved
 * bytes of every variable already written, newest first. BackendBatch runs the same sequence for
 * HII backends through delegates, and four executors bind it to numeric name/value keys, buffer
 * fields, text and ordered lists. A journal entry is always recorded before the matching write.
 */
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Core.Machine;

/// <summary>A step of a write: Plan, Read, Compose, Journal, Write or Readback.</summary>
public sealed record WriteStep(string Name, bool Success, string Detail);

public sealed record WriteResult(bool Success, IReadOnlyList<WriteStep> Steps);

public sealed record WriteExecution(IWritePlan Plan, bool Success, IReadOnlyList<WriteStep> Steps);

/// <summary>
/// RollbackSteps holds one restore step per target already written, newest first; it is empty when
/// every plan succeeded.
/// </summary>
public sealed record WriteBatchExecutionResult(bool Success, IReadOnlyList<WriteExecution> Executions, IReadOnlyList<WriteStep> RollbackSteps);

/// <summary>A little-endian field of a variable, optionally a bit field (bit offset counted from the start of the variable).</summary>
internal static class VariableField
{
    /// <summary>
    /// Width is limited to 1..8 bytes because Read assembles the field into one 64-bit value; in a
    /// 4-byte variable, offset 2 width 2 fits, while offset 3 width 2 does not.
    /// </summary>
    public static bool Fits(byte[] data, int offset, int width) => offset >= 0 && width is > 0 and <= 8 && offset + width <= data.Length;

    public static ulong Read(byte[] data, int offset, int width, int? bitOffset, int? bitWidth)
    {
        ulong value = 0;
        // Builds the value from the highest byte down, so the bytes 0x34 0x12 give 0x1234.
        for (var i = width - 1; i >= 0; i--) value = (value << 8) | data[offset + i];
        // A bit field is shifted by bitOffset modulo 8 within the bytes at offset, then masked:
        // for bitOffset 10, bitWidth 3 and byte 0b01110100, the shift is 2 and the result is
        // 0b101.
        return bitWidth is { } bits ? (value >> (bitOffset.GetValueOrDefault() % 8)) & Mask(bits) : value;
    }

    public static void Write(byte[] data, int offset, int width, int? bitOffset, int? bitWidth, ulong value)
    {
        // For a bit field, the whole field is read, the target bits are cleared and the masked
        // value is ORed in. With byte 0b01110100, shift 2, width 3 and value 2, the result is
        // 0b01101000. Without a bit width, value replaces the field whole.
        var field = bitWidth is { } bits
            ? (Read(data, offset, width, null, null) & ~(Mask(bits) << (bitOffset.GetValueOrDefault() % 8))) | ((value & Mask(bits)) << (bitOffset.GetValueOrDefault() % 8))
            : value;
        // Stores the low byte first; bytes of the value beyond width are dropped.
        for (var i = 0; i < width; i++, field >>= 8) data[offset + i] = (byte)field;
    }

    /// <summary>
    /// The 64-bit case is special because C# reduces a ulong shift count modulo 64, so 1UL &lt;&lt;
    /// 64 would give 1 and the mask would become 0.
    /// </summary>
    private static ulong Mask(int bits) => bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1;
}

/// <summary>Applies one plan to its EFI variable: read, compose the new bytes, journal, write, read back.</summary>
public sealed class UefiVariableWriter(IUefiVariableAccess access, FirmwareWriteJournal journal, DateTimeOffset currentBoot,
    IUefiBootManagerMutation? bootManager = null)
{
    /// <summary>
    /// Discards the record of the written variable that the batch executor needs for rollback.
    /// </summary>
    public WriteResult Apply(WritePlan plan) => Apply(plan, out _);

    /// <summary>
    /// written is set only after the device write succeeds, and it is set even if readback then
    /// fails, so the caller can restore the variable's original bytes.
    /// </summary>
    internal WriteResult Apply(WritePlan plan, out (string Name, Guid Guid, uint Attributes, byte[] Previous)? written)
    {
        written = null;
        var steps = new List<WriteStep>();
        // Ends the run with a last step; the result is successful only when that step is a passing
        // Readback.
        WriteResult Done(string step, bool ok, string detail) { steps.Add(new(step, ok, detail)); return new(ok && step == "Readback", steps); }
        // The variable name and GUID come from the first change only; every change of the plan is
        // composed into that one buffer.
        if (!plan.CanApply || plan.Method != SettingWriteMethod.Variable || plan.Changes[0].Setting.Storage is not { Name: { } name, Guid: { } guid })
            return Done("Plan", false, plan.Blockers.Count > 0 ? string.Join("; ", plan.Blockers) : "The plan does not write an EFI variable.");
        steps.Add(new("Plan", true, $"{plan.Changes.Count} change(s) to {name}."));
        var read = access.Read(name, guid);
        if (!read.Available || read.Data is null) return Done("Read", false, read.Describe());
        steps.Add(new("Read", true, read.Describe()));
        // Works on a copy so that read.Data keeps the previous bytes for the compose detail, the
        // journal and the rollback record.
        var data = (byte[])read.Data.Clone();
        foreach (var change in plan.Changes)
        {
            var s = change.Setting.Storage!;
            if (s.Offset is not { } offset || s.Width is not { } width || !VariableField.Fits(data, offset, width))
                return Done("Compose", false, $"{change.Setting.Prompt.Trim()}: the field lies outside {name}.");
            var now = VariableField.Read(data, offset, width, s.BitOffset, s.BitWidth);
            // The field must still hold the value the change was staged from; if the staged-from
            // value is null, the lifted comparison always differs and the change is refused.
            if (now != change.Setting.Current?.Raw)
                return Done("Compose", false, $"{change.Setting.Prompt.Trim()}: {name} holds {now}, not the staged-from value {change.Setting.Current?.Raw}.");
            // Later changes in the same plan see the bytes written by earlier ones, because they
            // compose into the same buffer.
            VariableField.Write(data, offset, width, s.BitOffset, s.BitWidth, change.NewValue);
        }
        steps.Add(new("Compose", true, $"{Convert.ToHexString(read.Data)} -> {Convert.ToHexString(data)}"));
        // Keeps the attributes the variable was read with, or 7 when the read reported none.
        var attributes = read.Attributes.GetValueOrDefault(7);
        // The entry is journalled before writing, so a write that lands but is never read back
        // still gets verified after the next restart.
        journal.Record(new FirmwareWriteJournalEntry(name, guid, attributes, Convert.ToHexString(read.Data), Convert.ToHexString(data), currentBoot, DateTimeOffset.UtcNow));
        steps.Add(new("Journal", true, journal.FilePath));
        // Variables owned by the boot manager go through bootManager when one is supplied;
        // rollback uses the same routing.
        var result = bootManager is not null && UefiBootManagerOwnership.Owns(name, guid) ? bootManager.Write(name, guid, data, attributes)
            : access.Write(name, guid, data, attributes);
        if (!result.Success) return Done("Write", false, $"error {result.NativeError}: {WindowsUefiRuntime.DescribeError(result.NativeError)}");
        written = (name, guid, attributes, read.Data);
        steps.Add(new("Write", true, $"{data.Length} bytes written to {name}."));
        var back = access.Read(name, guid);
        // Readback must match the composed bytes exactly; an unreadable variable fails with the
        // read's own description.
        return back.Available && back.Data!.AsSpan().SequenceEqual(data) ? Done("Readback", true, "The variable holds the written bytes.")
            : Done("Readback", false, back.Available ? $"The variable reads {Convert.ToHexString(back.Data!)}." : back.Describe());
    }
}

/// <summary>All plans or none: when a plan fails, the variables already written get their previous bytes back.</summary>
public sealed class FirmwareWriteBatchExecutor(IUefiVariableAccess access, FirmwareWriteJournal journal, DateTimeOffset currentBoot,
    IUefiBootManagerMutation? bootManager = null)
{
    public WriteBatchExecutionResult Apply(IReadOnlyList<WritePlan> plans)
    {
        // One writer serves every plan, so all plans share the same access, journal and boot
        // stamp.
        var writer = new UefiVariableWriter(access, journal, currentBoot, bootManager);
        var executions = new List<WriteExecution>();
        var done = new List<(string Name, Guid Guid, uint Attributes, byte[] Previous)>();
        foreach (var plan in plans)
        {
            var result = writer.Apply(plan, out var written);
            executions.Add(new(plan, result.Success, result.Steps));
            // Records the variable whenever the device write happened, including when only its
            // readback failed.
            if (written is { } w) done.Add(w);
            // Stops at the first failing plan, so later plans are neither run nor listed in
            // Executions. Rollback writes are not journalled.
            if (!result.Success)
                return new(false, executions, [.. done.AsEnumerable().Reverse().Select(x =>
                {
                    var r = bootManager is not null && UefiBootManagerOwnership.Owns(x.Name, x.Guid)
                        ? bootManager.Write(x.Name, x.Guid, x.Previous, x.Attributes) : access.Write(x.Name, x.Guid, x.Previous, x.Attributes);
                    return new WriteStep("Write", r.Success, $"{x.Name}: previous bytes restored" + (r.Success ? "." : $" failed (error {r.NativeError})."));
                })]);
        }
        // All plans passed, so nothing is rolled back.
        return new(true, executions, []);
    }
}

/// <summary>Runs each change of a backend-written plan through Plan, Read, Journal, Write and Readback; undoes earlier changes when one fails.</summary>
internal static class BackendBatch
{
    /// <summary>
    /// Expected is the value the change was staged from and must be read before writing; New is the
    /// value to write.
    /// </summary>
    public sealed record Item<TValue>(IWritePlan Plan, EffectiveSetting Setting, TValue Expected, TValue New)
    {
        public string Prompt => Setting.Prompt.Trim();
    }

    /// <summary>
    /// read reports availability, value and detail. record journals an item. write takes the item,
    /// the value it replaces and the value to write. equal compares a read value with an expected
    /// one.
    /// </summary>
    public static WriteBatchExecutionResult Run<TValue>(IReadOnlyList<(IWritePlan Plan, IReadOnlyList<Item<TValue>> Items)> plans,
        Func<Item<TValue>, (bool Available, TValue? Value, string Detail)> read, Action<Item<TValue>> record,
        Func<Item<TValue>, TValue, TValue, (bool Success, string Detail)> write, Func<TValue?, TValue, bool> equal)
    {
        var executions = new List<WriteExecution>();
        var done = new List<Item<TValue>>();
        foreach (var (plan, items) in plans)
        {
            // A blocked plan records its Describe lines minus the header, that is, its changes,
            // blockers and warnings.
            var steps = new List<WriteStep> { new("Plan", plan.CanApply, plan.CanApply ? $"{items.Count} change(s) to {plan.Target}." : string.Join("; ", plan.Describe().Skip(1))) };
            var ok = plan.CanApply;
            // TakeWhile and the breaks both end the plan at its first failing item.
            foreach (var item in items.TakeWhile(_ => ok))
            {
                var now = read(item);
                ok = now.Available && equal(now.Value, item.Expected);
                steps.Add(new("Read", ok, ok ? now.Detail : $"{item.Prompt}: reads {(now.Available ? now.Value : "nothing")}, not the staged-from value. {now.Detail}".Trim()));
                if (!ok) break;
                // The journal entry precedes the write, as in UefiVariableWriter.
                record(item);
                steps.Add(new("Journal", true, item.Prompt));
                var result = write(item, item.Expected, item.New);
                steps.Add(new("Write", result.Success, result.Detail));
                if (!(ok = result.Success)) break;
                // An item counts as done once its write succeeds, before readback, so a readback
                // mismatch still causes it to be restored.
                done.Add(item);
                var back = read(item);
                // A failed readback sets ok to false, which ends the plan and triggers rollback.
                steps.Add(new("Readback", ok = back.Available && equal(back.Value, item.New), back.Detail));
            }
            executions.Add(new(plan, ok, steps));
            // Rollback calls write with Expected and New swapped, restoring every done item across
            // all plans in reverse order.
            if (!ok)
                return new(false, executions, [.. done.AsEnumerable().Reverse().Select(x => write(x, x.New, x.Expected) is var r
                    ? new WriteStep("Write", r.Success, $"{x.Prompt}: previous value restored. {r.Detail}".Trim()) : null!)]);
        }
        return new(true, executions, []);
    }

    /// <summary>
    /// Builds a name/value target from the setting, with an empty GUID and zero ids where storage
    /// data is missing. The key is the write target or the trimmed prompt, and only options that
    /// carry a value are passed on. Ordered-list flags are set only for ordered-list settings.
    /// </summary>
    internal static HiiNameValueTarget NameValueTarget(EffectiveSetting setting) =>
        new(setting.Provenance.FormSetGuid.GetValueOrDefault(), setting.Storage?.Guid ?? Guid.Empty, setting.Storage?.VarStoreId ?? 0,
            setting.Storage?.NameValueStringId ?? 0, setting.Capabilities.WriteTarget ?? setting.Prompt.Trim(), setting.Provenance.QuestionId.GetValueOrDefault(),
            setting.Prompt, setting.ValueType ?? "", setting.Storage?.Width, [.. setting.Options.Where(x => x.Value is not null).Select(x => new HiiNameValueOption(x.Value!.Value, x.Text))])
        {
            MaxContainers = setting.MaxContainers, OrderedListFlags = setting.Kind == SettingKind.OrderedList ? setting.ValueFlags : null,
        };

    /// <summary>
    /// Offset and width default to 0 when the setting has no storage.
    /// </summary>
    internal static HiiBufferTarget BufferTarget(EffectiveSetting setting) =>
        new(setting.Provenance.FormSetGuid.GetValueOrDefault(), setting.Storage?.Guid ?? Guid.Empty, setting.Storage?.VarStoreId ?? 0, setting.Storage?.Offset ?? 0,
            setting.Storage?.Width ?? 0, setting.Storage?.BitOffset, setting.Storage?.BitWidth, setting.Provenance.QuestionId, setting.Prompt, setting.ValueType ?? "",
            setting.Storage?.Name);
}

public sealed class HiiNameValueBatchExecutor(IHiiNameValueBackend backend, HiiNameValueWriteJournal journal, DateTimeOffset currentBoot)
{
    /// <summary>
    /// Each change becomes one item whose expected value is the current raw value, or 0 if unknown.
    /// A read with no value is also turned into 0.
    /// </summary>
    public WriteBatchExecutionResult Apply(IReadOnlyList<WritePlan> plans) => BackendBatch.Run<ulong>(
        [.. plans.Select(p => ((IWritePlan)p, (IReadOnlyList<BackendBatch.Item<ulong>>)[.. p.Changes.Select(c =>
            new BackendBatch.Item<ulong>(p, c.Setting, c.Setting.Current?.Raw ?? 0, c.NewValue))]))],
        item => backend.Read(Target(item)) is var r ? (r.Available, r.Value.GetValueOrDefault(), r.Detail) : default,
        item => journal.Record(new(Target(item), item.Expected, item.New, currentBoot, DateTimeOffset.UtcNow)),
        (item, expected, value) => backend.Write(Target(item), expected, value) is var r ? (r.Success, r.Detail) : default,
        (a, b) => a == b);

    /// <summary>
    /// Rebuilt on every read, journal and write call from the item's setting.
    /// </summary>
    private static HiiNameValueTarget Target(BackendBatch.Item<ulong> item) =>
        BackendBatch.NameValueTarget(item.Setting);
}

public sealed class HiiBufferBatchExecutor(IHiiBufferBackend backend, HiiBufferWriteJournal journal, DateTimeOffset currentBoot)
{
    /// <summary>
    /// Same flow as the name/value executor, but each field is addressed by var store, offset,
    /// width and optional bits.
    /// </summary>
    public WriteBatchExecutionResult Apply(IReadOnlyList<WritePlan> plans) => BackendBatch.Run<ulong>(
        [.. plans.Select(p => ((IWritePlan)p, (IReadOnlyList<BackendBatch.Item<ulong>>)[.. p.Changes.Select(c =>
            new BackendBatch.Item<ulong>(p, c.Setting, c.Setting.Current?.Raw ?? 0, c.NewValue))]))],
        item => backend.Read(Target(item)) is var r ? (r.Available, r.Value.GetValueOrDefault(), r.Detail) : default,
        item => journal.Record(new(Target(item), item.Expected, item.New, currentBoot, DateTimeOffset.UtcNow)),
        (item, expected, value) => backend.Write(Target(item), expected, value) is var r ? (r.Success, r.Detail) : default,
        (a, b) => a == b);

    private static HiiBufferTarget Target(BackendBatch.Item<ulong> item) =>
        BackendBatch.BufferTarget(item.Setting);
}

public sealed class HiiNameValueTextBatchExecutor(IHiiNameValueTextBackend backend, HiiNameValueTextWriteJournal journal, DateTimeOffset currentBoot)
{
    /// <summary>
    /// Each text plan holds one change; an unknown current text is expected as "".
    /// </summary>
    public WriteBatchExecutionResult Apply(IReadOnlyList<TextWritePlan> plans) => BackendBatch.Run<string>(
        [.. plans.Select(p => ((IWritePlan)p, (IReadOnlyList<BackendBatch.Item<string>>)[new BackendBatch.Item<string>(p, p.Change.Setting,
            p.Change.Setting.Current?.Text ?? "", p.Change.NewValue)]))],
        item => backend.Read(Target(item)) is var r ? (r.Available, r.TextValue, r.Detail) : default,
        item => journal.Record(new(Target(item), item.Expected, item.New, currentBoot, DateTimeOffset.UtcNow)),
        (item, expected, value) => backend.WriteText(Target(item), expected, value) is var r ? (r.Success, r.Detail) : default,
        (a, b) => a == b);

    private static HiiNameValueTarget Target(BackendBatch.Item<string> item) => BackendBatch.NameValueTarget(item.Setting);
}

public sealed class HiiNameValueOrderedListBatchExecutor(IHiiNameValueOrderedListBackend backend, HiiNameValueOrderedListWriteJournal journal,
    DateTimeOffset currentBoot)
{
    /// <summary>
    /// Lists are compared element by element, and a null read never matches. The journal stores
    /// copies as arrays.
    /// </summary>
    public WriteBatchExecutionResult Apply(IReadOnlyList<OrderedListWritePlan> plans) => BackendBatch.Run<IReadOnlyList<byte>>(
        [.. plans.Select(p => ((IWritePlan)p, (IReadOnlyList<BackendBatch.Item<IReadOnlyList<byte>>>)[new BackendBatch.Item<IReadOnlyList<byte>>(p,
            p.Change.Setting, p.Change.Setting.Current?.OrderedValues ?? [], p.Change.NewValue)]))],
        item => backend.Read(Target(item)) is var r ? (r.Available, r.OrderedValues, r.Detail) : default,
        item => journal.Record(new(Target(item), [.. item.Expected], [.. item.New], currentBoot, DateTimeOffset.UtcNow)),
        (item, expected, value) => backend.WriteOrderedList(Target(item), expected, value) is var r ? (r.Success, r.Detail) : default,
        (a, b) => a is not null && a.SequenceEqual(b));

    private static HiiNameValueTarget Target(BackendBatch.Item<IReadOnlyList<byte>> item) =>
        BackendBatch.NameValueTarget(item.Setting);
}
