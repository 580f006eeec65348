/*
 * Persists every write in a JSON file per backend kind so it can be checked after a restart. Each
 * entry turns its previous and written values into string keys. Verify classifies each entry by
 * comparing those keys with a fresh reading. A boot is identified by its start time, derived from
 * uptime, and times less than 120 seconds apart count as the same boot. Each Record rereads and
 * rewrites the whole file through a temporary file.
 */
using System.Text.Json;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

public enum WriteVerifyOutcome { Verified, PendingReboot, Reverted, Changed, Unreadable }

/// <summary>One journalled write: what was there before, what was written, and in which boot.</summary>
public abstract record WriteJournalEntry(DateTimeOffset BootUtc, DateTimeOffset WrittenAt)
{
    /// <summary>
    /// Verify compares these keys with the string readNow returns, so readers must format values
    /// the same way: decimal for numbers, uppercase hex for bytes.
    /// </summary>
    internal abstract string PreviousKey { get; }
    internal abstract string WrittenKey { get; }
}

public sealed record FirmwareWriteJournalEntry(string VariableName, Guid VendorGuid, uint Attributes, string PreviousHex, string WrittenHex,
    DateTimeOffset BootUtc, DateTimeOffset WrittenAt) : WriteJournalEntry(BootUtc, WrittenAt)
{
    internal override string PreviousKey => PreviousHex;
    internal override string WrittenKey => WrittenHex;
}

public sealed record HiiNameValueWriteJournalEntry(HiiNameValueTarget Target, ulong Previous, ulong Written, DateTimeOffset BootUtc, DateTimeOffset WrittenAt)
    : WriteJournalEntry(BootUtc, WrittenAt)
{
    internal override string PreviousKey => Previous.ToString();
    internal override string WrittenKey => Written.ToString();
}

public sealed record HiiNameValueTextWriteJournalEntry(HiiNameValueTarget Target, string Previous, string Written, DateTimeOffset BootUtc, DateTimeOffset WrittenAt)
    : WriteJournalEntry(BootUtc, WrittenAt)
{
    internal override string PreviousKey => Previous;
    internal override string WrittenKey => Written;
}

public sealed record HiiNameValueOrderedListWriteJournalEntry(HiiNameValueTarget Target, byte[] Previous, byte[] Written, DateTimeOffset BootUtc,
    DateTimeOffset WrittenAt) : WriteJournalEntry(BootUtc, WrittenAt)
{
    internal override string PreviousKey => Convert.ToHexString(Previous);
    internal override string WrittenKey => Convert.ToHexString(Written);
}

public sealed record HiiBufferWriteJournalEntry(HiiBufferTarget Target, ulong Previous, ulong Written, DateTimeOffset BootUtc, DateTimeOffset WrittenAt)
    : WriteJournalEntry(BootUtc, WrittenAt)
{
    internal override string PreviousKey => Previous.ToString();
    internal override string WrittenKey => Written.ToString();
}

public sealed record WriteVerification(WriteVerifyOutcome Outcome, FirmwareWriteJournalEntry Entry, string Detail)
{
    public bool Success => Outcome == WriteVerifyOutcome.Verified;
}

public sealed record HiiNameValueVerification(WriteVerifyOutcome Outcome, HiiNameValueWriteJournalEntry Entry, string Detail);

public sealed record HiiNameValueTextVerification(WriteVerifyOutcome Outcome, HiiNameValueTextWriteJournalEntry Entry, string Detail);

public sealed record HiiNameValueOrderedListVerification(WriteVerifyOutcome Outcome, HiiNameValueOrderedListWriteJournalEntry Entry, string Detail);

public sealed record HiiBufferVerification(WriteVerifyOutcome Outcome, HiiBufferWriteJournalEntry Entry, string Detail);

/// <summary>A JSON file of the writes not yet verified after a restart.</summary>
public abstract class WriteJournal<TEntry>(string path) where TEntry : WriteJournalEntry
{
    /// <summary>
    /// Resolved once at construction, so a relative path depends on the working directory at that
    /// moment.
    /// </summary>
    public string FilePath { get; } = Path.GetFullPath(path);

    protected static string InData(string fileName) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Firmware", fileName);

    /// <summary>
    /// A missing file or a JSON null both give an empty list.
    /// </summary>
    public IReadOnlyList<TEntry> Entries() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<List<TEntry>>(File.ReadAllText(FilePath)) ?? [] : [];

    /// <summary>
    /// Every entry is appended by rereading and rewriting the whole file.
    /// </summary>
    public void Record(TEntry entry) => Save([.. Entries(), entry]);

    private void Save(IReadOnlyList<TEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
        // The old file is deleted first because File.Move without overwrite throws when the
        // destination exists.
        if (File.Exists(FilePath)) File.Delete(FilePath);
        File.Move(temporary, FilePath);
    }

    /// <summary>
    /// Compares each entry written in an earlier boot with what <paramref name="readNow"/> reads (null = unreadable). Verified, reverted and
    /// changed entries leave the journal; entries of the current boot and unreadable ones stay.
    /// </summary>
    internal IReadOnlyList<(TEntry Entry, WriteVerifyOutcome Outcome, string Detail)> Verify(DateTimeOffset currentBoot, Func<TEntry, (string? Now, string Detail)> readNow)
    {
        var entries = Entries();
        // With no entries, the file is left untouched.
        if (entries.Count == 0) return [];
        var results = entries.Select(entry =>
        {
            // Every journal kind uses the firmware journal's boot comparison.
            if (FirmwareWriteJournal.SameBoot(entry.BootUtc, currentBoot))
                return (entry, WriteVerifyOutcome.PendingReboot, "Written in this boot; verified after the next restart.");
            var (now, detail) = readNow(entry);
            // The checks run in order, so a write equal to the previous value reads as Verified,
            // never Reverted.
            return now is null ? (entry, WriteVerifyOutcome.Unreadable, detail)
                : now == entry.WrittenKey ? (entry, WriteVerifyOutcome.Verified, "The written value persisted across the restart.")
                : now == entry.PreviousKey ? (entry, WriteVerifyOutcome.Reverted, "The firmware restored the previous value.")
                : (entry, WriteVerifyOutcome.Changed, $"Now {now}; neither the written nor the previous value.");
        }).ToArray();
        // Keeps only pending and unreadable entries; the file is rewritten even when nothing
        // remains.
        Save([.. results.Where(x => x.Item2 is WriteVerifyOutcome.PendingReboot or WriteVerifyOutcome.Unreadable).Select(x => x.entry)]);
        return results;
    }
}

public sealed class FirmwareWriteJournal(string path) : WriteJournal<FirmwareWriteJournalEntry>(path)
{
    public static string DefaultPath => InData("uefi-write-journal.json");

    /// <summary>When this boot started (now less the uptime), to the second.</summary>
    public static DateTimeOffset CurrentBootUtc { get; } =
        DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Environment.TickCount64 / 1000);

    /// <summary>
    /// The 120-second tolerance absorbs drift between boot starts computed at different times in
    /// the same boot.
    /// </summary>
    internal static bool SameBoot(DateTimeOffset a, DateTimeOffset b) => Math.Abs((a - b).TotalSeconds) < 120;
}

public sealed class HiiNameValueWriteJournal(string path) : WriteJournal<HiiNameValueWriteJournalEntry>(path)
{
    public static string DefaultPath => InData("hii-name-value-journal.json");
}

public sealed class HiiNameValueTextWriteJournal(string path) : WriteJournal<HiiNameValueTextWriteJournalEntry>(path)
{
    public static string DefaultPath => InData("hii-name-value-text-journal.json");
}

public sealed class HiiNameValueOrderedListWriteJournal(string path) : WriteJournal<HiiNameValueOrderedListWriteJournalEntry>(path)
{
    public static string DefaultPath => InData("hii-name-value-ordered-list-journal.json");
}

public sealed class HiiBufferWriteJournal(string path) : WriteJournal<HiiBufferWriteJournalEntry>(path)
{
    public static string DefaultPath => InData("hii-buffer-journal.json");

    /// <summary>
    /// Produces, for example, "? &lt;guid&gt; offset 0x1A width 1 bits 3+1 question 0x0042" for a
    /// target with no store name.
    /// </summary>
    public static string Describe(HiiBufferTarget target) =>
        $"{target.StoreName ?? "?"} {target.StoreGuid} offset 0x{target.Offset:X} width {target.Width}"
        + (target.BitOffset is { } bit ? $" bits {bit}+{target.BitWidth}" : "") + (target.QuestionId is { } q ? $" question 0x{q:X4}" : "");
}
