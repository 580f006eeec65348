/*
 * Quarantines a registry key by copying its whole tree to a backup path under
 * SOFTWARE\RENDAREN\Quarantine, then deleting the original; the undo copies it back. Capture
 * snapshots both the key and the backup as sorted Node trees in JSON. The transaction code
 * compares these strings to verify Apply, detect drift before Restore and confirm IsRestored. The
 * Request record (hive, key, backup) is what the journal stores and From reads back, so a reloaded
 * instance points at the same backup. DeleteBackup removes the backup tree when undo data is
 * purged.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace RENDAREN.Admin.Repairs;

/// <summary>Moves a registry key with its values and subkeys to a backup key of the same hive; the undo moves it back.</summary>
public sealed class RegistryKeyQuarantineRepair : IRepairOperation
{
    private readonly Request request;

    /// <summary>
    /// The backup path is fixed here with a fresh GUID, so separate quarantines never share a
    /// backup key.
    /// </summary>
    public RegistryKeyQuarantineRepair(RegistryHive hive, string key)
        : this(new Request(hive, key, @"SOFTWARE\RENDAREN\Quarantine\" + Guid.NewGuid().ToString("N"))) { }

    private RegistryKeyQuarantineRepair(Request request) => this.request = request;

    /// <summary>
    /// A null deserialization throws with the raw request text as the message.
    /// </summary>
    internal static RegistryKeyQuarantineRepair From(RepairStep step)
        => new(JsonSerializer.Deserialize<Request>(step.Request) ?? throw new InvalidOperationException(step.Request));

    public string Kind => "registry-key-quarantine";
    public string Target => $@"{RegistryValueRepair.Hive(request.Hive)}\{request.Key}";
    public string BackupTarget => $@"{RegistryValueRepair.Hive(request.Hive)}\{request.Backup}";
    string IRepairOperation.Request => JsonSerializer.Serialize(request);
    public bool Reversible => true;

    public string Capture()
    {
        using var root = Root();
        return JsonSerializer.Serialize(new State(Read(root, request.Key), Read(root, request.Backup)));
    }

    public void Apply() => Move(request.Key, request.Backup);

    public bool IsApplied(string before, string actualAfter)
    {
        var original = JsonSerializer.Deserialize<State>(before)!;
        var actual = JsonSerializer.Deserialize<State>(actualAfter)!;
        // Applied means the key existed before and is gone now, and the backup holds exactly the
        // tree the key held, compared through their JSON forms.
        return original.Key is not null && actual.Key is null && JsonSerializer.Serialize(actual.Backup) == JsonSerializer.Serialize(original.Key);
    }

    public void Restore(string before, string expectedAfter)
    {
        // Refuses to undo once the registry no longer matches what Apply left.
        if (Capture() != expectedAfter) throw new InvalidOperationException(Strings.Repair_Drift);
        Move(request.Backup, request.Key);
    }

    public bool IsRestored(string before) => Capture() == before;

    internal void DeleteBackup()
    {
        using var root = Root();
        root.DeleteSubKeyTree(request.Backup, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Uses the 64-bit view, so the same path is addressed whatever the process bitness.
    /// </summary>
    private RegistryKey Root() => RegistryKey.OpenBaseKey(request.Hive, RegistryView.Registry64);

    /// <summary>
    /// Throws a drift error before writing when the source is missing or the target already exists.
    /// The source is deleted only after the full copy.
    /// </summary>
    private void Move(string from, string to)
    {
        using var root = Root();
        using (var source = root.OpenSubKey(from) ?? throw new InvalidOperationException(Strings.Repair_Drift))
        {
            if (root.OpenSubKey(to) is { } existing) { existing.Dispose(); throw new InvalidOperationException(Strings.Repair_Drift); }
            using var target = root.CreateSubKey(to)!;
            Copy(source, target);
        }
        root.DeleteSubKeyTree(from);
    }

    private static void Copy(RegistryKey source, RegistryKey target)
    {
        foreach (var name in source.GetValueNames())
            target.SetValue(name, source.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)!, source.GetValueKind(name));
        foreach (var name in source.GetSubKeyNames())
        {
            using var from = source.OpenSubKey(name)!;
            using var to = target.CreateSubKey(name)!;
            Copy(from, to);
        }
    }

    private static Node? Read(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        return key is null ? null : Read(key);
    }

    /// <summary>
    /// Names are sorted case-insensitively and values rendered as kind plus the JSON of their
    /// unexpanded data, so two captures of an unchanged tree give identical JSON.
    /// </summary>
    private static Node Read(RegistryKey key)
        => new(key.GetValueNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(n => n, n => key.GetValueKind(n) + ":" + JsonSerializer.Serialize(key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames))),
            key.GetSubKeyNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(n => n, n => { using var child = key.OpenSubKey(n)!; return Read(child); }));

    private sealed record Request(RegistryHive Hive, string Key, string Backup);

    private sealed record Node(Dictionary<string, string> Values, Dictionary<string, Node> Keys);

    private sealed record State(Node? Key, Node? Backup);
}
