/*
 * Turns staged changes to buffer-backed settings into UEFI ConfigResp strings, one plan per
 * varstore, and passes routable plans to a preboot agent. HiiConfigRoutePlanner matches each
 * change against captured config blocks, checks that the captured bytes still hold the value the
 * change was staged from, and builds the response only when nothing blocks the store.
 * HiiConfigPrebootPlan wraps routable plans in a versioned document and writes it through a
 * temporary file, either as indented JSON or as a length-prefixed binary file.
 * HiiConfigPrebootResultFile later reads the agent's result and renames it so it is read only
 * once.
 */
using System.Text;
using System.Text.Json;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

/// <summary>
/// One rewritten field: Offset and Length are bytes within the varstore, ExpectedHex is the field
/// as captured and ValueHex the field after the write, both in capture byte order.
/// </summary>
public sealed record HiiConfigRouteRange(int Offset, int Length, string ExpectedHex, string ValueHex);

/// <summary>Staged changes of one varstore as a UEFI ConfigResp for EFI_HII_CONFIG_ROUTING_PROTOCOL.RouteConfig before boot.</summary>
public sealed record HiiConfigRoutePlan(Guid Guid, string? Name, string? Path, IReadOnlyList<HiiConfigRouteRange> Ranges, IReadOnlyList<string> Blockers,
    string? ConfigResponse, IReadOnlyList<PendingChange> Changes)
{
    /// <summary>
    /// A plan with any blocker carries a null ConfigResponse, so this also tells whether the
    /// response exists.
    /// </summary>
    public bool CanRoute => Blockers.Count == 0;

    /// <summary>
    /// The first line names the store and its state, followed by one indented line for each range
    /// and each blocker.
    /// </summary>
    public IEnumerable<string> Describe() =>
        [$"{Name ?? "?"} {Guid}: {(CanRoute ? "routable" : "blocked")}", .. Ranges.Select(x => $"  offset 0x{x.Offset:X} width {x.Length}: {x.ExpectedHex} -> {x.ValueHex}"),
            .. Blockers.Select(x => "  blocked: " + x)];
}

public static class HiiConfigRoutePlanner
{
    /// <summary>
    /// Adds a check that each changed setting still exists in the model; a missing setting blocks
    /// its whole store.
    /// </summary>
    public static IReadOnlyList<HiiConfigRoutePlan> Plan(EffectiveMachineModel model, IReadOnlyList<HiiConfigSnapshotBlock> blocks, IReadOnlyList<PendingChange> changes) =>
        Plan(blocks, changes, change => model.Find(change.Setting.Id) is null ? $"{change.Setting.Prompt.Trim()}: the setting is not in the loaded model." : null);

    public static IReadOnlyList<HiiConfigRoutePlan> Plan(IReadOnlyList<HiiConfigSnapshotBlock> blocks, IReadOnlyList<PendingChange> changes) =>
        Plan(blocks, changes, _ => null);

    /// <summary>
    /// Changes with other storage kinds get no plan at all; the rest are grouped per varstore, and
    /// a missing GUID groups under Guid.Empty.
    /// </summary>
    private static IReadOnlyList<HiiConfigRoutePlan> Plan(IReadOnlyList<HiiConfigSnapshotBlock> blocks, IReadOnlyList<PendingChange> changes,
        Func<PendingChange, string?> check) =>
        changes.Where(x => x.Setting.Storage is { Kind: SettingStorageKind.BufferStorage or SettingStorageKind.Bits })
            .GroupBy(x => (x.Setting.Storage!.Guid.GetValueOrDefault(), x.Setting.Storage.Name)).Select(group =>
            {
                var (guid, name) = group.Key;
                var blockers = new List<string>();
                var ranges = new List<HiiConfigRouteRange>();
                // Only blocks with a device path count, because PATH is part of the response
                // header.
                var captured = blocks.Where(x => x.Guid == guid && x.Name == name && x.Path is not null).ToArray();
                // With nothing captured the store gets this single blocker, and the per-field "not
                // captured" message below is suppressed.
                if (captured.Length == 0) blockers.Add($"No ConfigResp with a device path was captured for {name}.");
                foreach (var change in group)
                {
                    var s = change.Setting.Storage!;
                    // A failed check skips the field, so no range is recorded for it.
                    if (check(change) is { } problem) { blockers.Add(problem); continue; }
                    // The last captured block that fully contains the field wins; e.g. a block at
                    // 0x10 with 0x20 bytes covers a 2-byte field at 0x18, while a null offset or
                    // width makes the comparison false.
                    var block = captured.LastOrDefault(x => x.Offset <= s.Offset && s.Offset + s.Width <= x.Offset + x.Value.Length);
                    if (block is null || s.Offset is not { } offset || s.Width is not { } width)
                    {
                        if (captured.Length > 0) blockers.Add($"{change.Setting.Prompt.Trim()}: the field was not captured.");
                        continue;
                    }
                    // The field is copied relative to the block start; in the example above these
                    // are bytes 8 and 9 of the block value.
                    var bytes = block.Value.AsSpan(offset - block.Offset, width).ToArray();
                    // VariableField compares only the question's bits, so a field changed since
                    // staging blocks the store.
                    if (VariableField.Read(bytes, 0, width, s.BitOffset, s.BitWidth) != change.Setting.Current?.Raw)
                        blockers.Add($"{change.Setting.Prompt.Trim()}: the captured value differs from the staged-from value.");
                    // The write goes into a copy so ExpectedHex keeps the captured bytes; the
                    // range is still recorded when the value differed.
                    var updated = (byte[])bytes.Clone();
                    VariableField.Write(updated, 0, width, s.BitOffset, s.BitWidth, change.NewValue);
                    ranges.Add(new HiiConfigRouteRange(offset, width, Convert.ToHexString(bytes), Convert.ToHexString(updated)));
                }
                // The PATH comes from the last captured block only.
                var path = captured.LastOrDefault()?.Path;
                string? response = null;
                if (blockers.Count == 0)
                {
                    // GUID is lowercase hex of Guid.ToByteArray, whose first three fields are
                    // little-endian; NAME writes each char as four hex digits, so "Ab" becomes
                    // "00410062", and a null name gives an empty NAME.
                    var header = $"GUID={Convert.ToHexString(guid.ToByteArray()).ToLowerInvariant()}&NAME={string.Concat((name ?? "").Select(c => ((int)c).ToString("x4")))}&PATH={path}";
                    // OFFSET and WIDTH are unpadded lowercase hex, and VALUE reverses the field
                    // bytes before encoding, so captured bytes 01 02 are sent as "0201".
                    response = header + string.Concat(ranges.Select(r =>
                        $"&OFFSET={r.Offset:x}&WIDTH={r.Length:x}&VALUE={Convert.ToHexString([.. Convert.FromHexString(r.ValueHex).Reverse()]).ToLowerInvariant()}"));
                }
                // Blocked plans are returned as well, so callers can show their reasons.
                return new HiiConfigRoutePlan(guid, name, path, ranges, blockers, response, [.. group]);
            }).ToArray();
}

public sealed record HiiConfigPrebootRoute(Guid Guid, string? Name, string ConfigResponse, IReadOnlyList<string> SettingIds);

public sealed record HiiConfigPrebootPlanDocument(int Version, DateTimeOffset CreatedUtc, IReadOnlyList<HiiConfigPrebootRoute> Routes);

/// <summary>
/// The hand-off for the preboot route agent: JSON for people, and "RDNHIIP1", uint32 count, then per route a uint32 byte length and the
/// ConfigResp in UCS-2 (little-endian) for the agent.
/// </summary>
public static class HiiConfigPrebootPlan
{
    public static HiiConfigPrebootPlanDocument Create(IReadOnlyList<HiiConfigRoutePlan> routes)
    {
        // Rejects an empty list or any blocked plan, which guarantees that every ConfigResponse
        // used below is non-null.
        if (routes.Count == 0 || routes.Any(x => !x.CanRoute)) throw new InvalidOperationException("Only routable plans can be prepared for the preboot agent.");
        return new(1, DateTimeOffset.UtcNow, [.. routes.Select(x => new HiiConfigPrebootRoute(x.Guid, x.Name, x.ConfigResponse!, [.. x.Changes.Select(c => c.Setting.Id)]))]);
    }

    public static void WriteAtomic(string path, HiiConfigPrebootPlanDocument document) =>
        Replace(path, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true })));

    public static void WriteBinaryAtomic(string path, HiiConfigPrebootPlanDocument document)
    {
        using var stream = new MemoryStream();
        // An eight-byte ASCII tag, then the route count; BitConverter writes in host byte order.
        stream.Write(Encoding.ASCII.GetBytes("RDNHIIP1"), 0, 8);
        stream.Write(BitConverter.GetBytes((uint)document.Routes.Count), 0, 4);
        foreach (var text in document.Routes.Select(x => Encoding.Unicode.GetBytes(x.ConfigResponse)))
        {
            // The prefix counts bytes, not characters: UTF-16 uses two bytes per character and no
            // terminator is added, so a 100-character response is prefixed with 200.
            stream.Write(BitConverter.GetBytes((uint)text.Length), 0, 4);
            stream.Write(text, 0, text.Length);
        }
        Replace(path, stream.ToArray());
    }

    /// <summary>
    /// The bytes first go to a sibling ".tmp" file, overwriting any leftover; the target is deleted
    /// first because File.Move without overwrite throws when the destination exists.
    /// </summary>
    private static void Replace(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        File.WriteAllBytes(full + ".tmp", bytes);
        if (File.Exists(full)) File.Delete(full);
        File.Move(full + ".tmp", full);
    }
}

public sealed record HiiConfigPrebootResult(bool Success, string Detail);

/// <summary>rendaren-hii-preboot-result.txt, left by the route agent: "SUCCESS" or "FAILED" on the first line, then the detail. Read once.</summary>
public static class HiiConfigPrebootResultFile
{
    public const string FileName = "rendaren-hii-preboot-result.txt";

    /// <summary>
    /// Returns null when the agent left no file; otherwise the file is renamed to ".consumed"
    /// before the status is checked, replacing an older one, so even a malformed file is read only
    /// once.
    /// </summary>
    public static HiiConfigPrebootResult? ConsumeFromDirectory(string directory)
    {
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) return null;
        // A BOM, spaces and line breaks at either end are trimmed before splitting on LF; the
        // detail lines are then joined with spaces.
        var lines = File.ReadAllText(path).Trim('\uFEFF', ' ', '\r', '\n').Split('\n');
        var consumed = path + ".consumed";
        if (File.Exists(consumed)) File.Delete(consumed);
        File.Move(path, consumed);
        // An empty file leaves an empty first line, which throws like any other unknown status.
        return lines[0].Trim() switch
        {
            "SUCCESS" => new(true, string.Join(" ", lines.Skip(1)).Trim()),
            "FAILED" => new(false, string.Join(" ", lines.Skip(1)).Trim()),
            _ => throw new InvalidDataException($"{FileName} does not start with SUCCESS or FAILED."),
        };
    }
}
