using System.Text.Json;

namespace RENDAREN.Windows.Startup;

/// <summary>
/// Compares the last observed snapshot with the current one.
/// </summary>
public sealed class StartupHistory
{
	private readonly string? path;

	// Set when an existing history could not be read, so it is not replaced by an empty one.
	private readonly bool readBlocked;

	public sealed record Document(int Version, bool HasBaseline, DateTime? LastObservedAtUtc,
		List<StartupSnapshot> Snapshot, List<StartupObservation> Observations);

	private Document document = new(1, false, null, [], []);

	public IReadOnlyList<StartupObservation> Observations => document.Observations;

	/// <summary>Previous observation; <see langword="null" /> only on the first one.</summary>
	public DateTime? PreviousObservationUtc { get; private set; }

	/// <summary>Why the history could not be read or written; <see langword="null" /> when it could.</summary>
	public string? Error { get; private set; }

	public StartupHistory(string? path = null)
	{
		this.path = path;
		try
		{
			if (path != null && File.Exists(path))
			{
				var loaded = JsonSerializer.Deserialize<Document>(File.ReadAllText(path));
				if (loaded is { Version: 1, Snapshot: not null, Observations: not null })
				{
					document = loaded;
				}
				else
				{
					Error = Strings.Startup_HistoryReadFailed;
				}
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			Error = Strings.Startup_HistoryReadFailed;
			readBlocked = ex is not JsonException;
		}
	}

	/// <summary>
	/// Compares the read state with the previous baseline, adds the observations and saves them.
	/// </summary>
	/// <remarks>
	/// The statement about a removal holds only when the current inventory is complete.
	/// When the packaged items were not read completely, previously observed packaged items that are missing
	/// are kept in the baseline and not reported as removed.
	/// </remarks>
	/// <param name="changedByRendaren">Key of the item changed by the RENDAREN action; its observation carries
	/// <see cref="StartupObservation.ByRendaren" />.</param>
	/// <param name="changedKeysByRendaren">Keys of all items changed by the RENDAREN action.</param>
	public IReadOnlyList<StartupObservation> Observe(IReadOnlyList<StartupEntry> entries, bool packagesComplete = true, string? changedByRendaren = null, DateTime? nowUtc = null, ISet<string>? changedKeysByRendaren = null)
	{
		var now = nowUtc ?? DateTime.UtcNow;
		PreviousObservationUtc = document.LastObservedAtUtc;

		var current = entries.Select(StartupSnapshot.Of).ToDictionary(e => e.Key, StringComparer.OrdinalIgnoreCase);
		var before = document.Snapshot.ToDictionary(e => e.Key, StringComparer.OrdinalIgnoreCase);

		var changes = new List<StartupObservation>();
		if (document.HasBaseline)
		{
			bool ByRendaren(string key) => string.Equals(key, changedByRendaren, StringComparison.OrdinalIgnoreCase)
				|| (changedKeysByRendaren?.Contains(key) ?? false);

			foreach (var (key, snapshot) in current)
			{
				before.TryGetValue(key, out var old);
				var byRendaren = ByRendaren(key);
				if (old == null)
				{
					changes.Add(new StartupObservation(now, key, StartupObservationKind.Added, null, snapshot, byRendaren));
					continue;
				}
				if (old.State != snapshot.State)
				{
					changes.Add(new StartupObservation(now, key, StartupObservationKind.State, old, snapshot, byRendaren));
				}
				if (old.Command != snapshot.Command || old.TargetPath != snapshot.TargetPath)
				{
					changes.Add(new StartupObservation(now, key, StartupObservationKind.Command, old, snapshot, byRendaren));
				}
			}

			foreach (var (key, snapshot) in before.Where(p => !current.ContainsKey(p.Key)))
			{
				if (snapshot.Source == StartupSourceKind.PackagedTask && !packagesComplete)
				{
					// An incomplete read is not a claim that it vanished: keep it in the baseline until it is actually read again.
					current[key] = snapshot;
					continue;
				}
				changes.Add(new StartupObservation(now, key, StartupObservationKind.Removed, snapshot, null, ByRendaren(key)));
			}
		}

		document = new Document(1, true, now, [.. current.Values], Capped([.. document.Observations, .. changes]));
		Save();
		return changes;
	}

	// Only the most recent observations are kept.
	private const int Capacity = 250;

	private static List<StartupObservation> Capped(List<StartupObservation> all) => all.TakeLast(Capacity).ToList();

	private void Save()
	{
		if (path == null || readBlocked)
		{
			return;
		}
		var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
			File.WriteAllText(staging, JsonSerializer.Serialize(document));
			// One commit of a ready file instead of an in-place rewrite that can tear down the only copy.
			File.Move(staging, path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Error = Strings.Startup_HistoryWriteFailed;
		}
		finally
		{
			try { if (File.Exists(staging)) File.Delete(staging); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
	}
}
