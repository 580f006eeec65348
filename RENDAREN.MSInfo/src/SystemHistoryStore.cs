/*
 * Keeps snapshots as JSON files named by the snapshot Id in "N" format. Save validates a snapshot,
 * writes it to a unique temporary file, moves that file over the target, and then prunes old
 * files. List loads and validates every JSON file and returns the good snapshots newest first.
 * Files that fail are recorded in UnreadableFiles instead of aborting the listing. Clear and the
 * pruning pass only touch file names that parse as a GUID.
 */
using System.Text.Json;
using RENDAREN.ExternalTools;

namespace RENDAREN.MSInfo;

/// <summary>
/// Local snapshot storage with schema validation and bounded retention.
/// </summary>
public sealed class SystemHistoryStore
{
	public const int MaximumSnapshots = 30;
	/// <summary>
	/// This 32 MiB cap is checked against the file length on load and against the serialized bytes
	/// on save.
	/// </summary>
	private const int MaxSnapshotBytes = 32 * 1024 * 1024;
	/// <summary>
	/// Indentation only affects writing; Load passes null options.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	/// <summary>Base directory backing this store.</summary>
	public string DirectoryPath { get; }

	/// <summary>Names of snapshot files skipped during the last <see cref="List"/>.</summary>
	public IReadOnlyList<string> UnreadableFiles { get; private set; } = [];

	/// <summary>Creates a store rooted at the user-local history directory unless a test directory is supplied.</summary>
	public SystemHistoryStore(string? directory = null)
	{
		DirectoryPath = Path.GetFullPath(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "MSInfo", "History"));
	}

	/// <summary>Lists snapshots newest first. Invalid or obsolete files do not hide other valid snapshots.</summary>
	public IReadOnlyList<SystemSnapshot> List()
	{
		// The list is reset first, so the early return for a missing directory leaves no stale
		// names.
		UnreadableFiles = [];
		if (!Directory.Exists(DirectoryPath)) return [];
		var snapshots = new List<SystemSnapshot>();
		var unreadable = new List<string>();
		foreach (string path in Directory.EnumerateFiles(DirectoryPath, "*.json")) {
			try {
				SystemSnapshot snapshot = Load(path);
				// A valid file saved under another name is rejected, so deleting by Id path in
				// Save hits exactly the loaded file.
				if (Path.GetFileNameWithoutExtension(path) != snapshot.Id.ToString("N")) throw new InvalidDataException(Strings.History_InvalidSnapshot);
				snapshots.Add(snapshot);
			} catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidDataException) {
				unreadable.Add(Path.GetFileName(path));
			}
		}
		UnreadableFiles = unreadable;
		return [.. snapshots.OrderByDescending(x => x.CapturedAt)];
	}

	private static SystemSnapshot Load(string path)
	{
		var file = new FileInfo(path);
		// The size is checked before ReadAllText pulls the whole file into memory.
		if (file.Length > MaxSnapshotBytes) throw new InvalidDataException(Strings.History_InvalidSnapshot);
		SystemSnapshot? snapshot = JsonSerializer.Deserialize<SystemSnapshot>(File.ReadAllText(path), (JsonSerializerOptions?)null);
		if (snapshot is null) throw new InvalidDataException(Strings.History_InvalidSnapshot);
		Validate(snapshot);
		return snapshot;
	}

	private static void Validate(SystemSnapshot snapshot)
	{
		if (snapshot.SchemaVersion != 1 || string.IsNullOrWhiteSpace(snapshot.Computer) || snapshot.Id == Guid.Empty ||
			snapshot.Objects is null || snapshot.UnavailableDomains is null || snapshot.UnavailableDomains.Any(string.IsNullOrWhiteSpace))
			throw new InvalidDataException(Strings.History_InvalidSnapshot);
		// This uses the same key form and comparer as SystemHistoryDiff.Index, so a validated
		// snapshot never trips its duplicate check.
		var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (HistoryObject value in snapshot.Objects) {
			if (value is null || string.IsNullOrWhiteSpace(value.Domain) || string.IsNullOrWhiteSpace(value.Identity) ||
				value.Name is null || value.Facts is null || value.Facts.Any(f => string.IsNullOrEmpty(f.Key) || f.Value is null) ||
				!identities.Add(value.Domain + '\0' + value.Identity)) throw new InvalidDataException(Strings.History_InvalidSnapshot);
		}
	}

	/// <summary>Persists a validated snapshot and prunes old snapshots.</summary>
	public void Save(SystemSnapshot snapshot)
	{
		Validate(snapshot);
		Directory.CreateDirectory(DirectoryPath);
		string path = Path.Combine(DirectoryPath, snapshot.Id.ToString("N") + ".json");
		byte[] data = JsonSerializer.SerializeToUtf8Bytes(snapshot, Json);
		if (data.Length > MaxSnapshotBytes) throw new InvalidDataException(Strings.History_InvalidSnapshot);
		// The random suffix and CreateNew keep concurrent saves from sharing a temporary file.
		string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) stream.Write(data);
			// The target is replaced only after all the data is written, so a failed write leaves
			// the previous file intact.
			File.Move(temp, path, overwrite: true);
		} finally {
			// After a successful move the temp file no longer exists; otherwise the partial file
			// is removed.
			if (File.Exists(temp)) File.Delete(temp);
		}
		// List re-reads the directory newest first. With 31 valid snapshots, the one with the
		// oldest CapturedAt is deleted.
		foreach (SystemSnapshot old in List().Skip(MaximumSnapshots))
			File.Delete(Path.Combine(DirectoryPath, old.Id.ToString("N") + ".json"));
		// This second pass also counts unreadable GUID-named files, ordered by write time, so
		// invalid files cannot pile up beyond the limit either.
		foreach (string orphan in Directory.EnumerateFiles(DirectoryPath, "*.json")
				.Where(p => Guid.TryParseExact(Path.GetFileNameWithoutExtension(p), "N", out _))
				.OrderByDescending(File.GetLastWriteTimeUtc).Skip(MaximumSnapshots))
			File.Delete(orphan);
	}

	/// <summary>Deletes a single snapshot file.</summary>
	public void Delete(Guid id) => File.Delete(Path.Combine(DirectoryPath, id.ToString("N") + ".json"));

	/// <summary>Deletes only files whose names are valid snapshot identifiers.</summary>
	public void Clear()
	{
		if (!Directory.Exists(DirectoryPath)) return;
		// Other JSON files in the directory are left in place.
		foreach (string path in Directory.EnumerateFiles(DirectoryPath, "*.json"))
			if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _)) File.Delete(path);
	}
}
