/*
 * Compares two snapshots of the same computer and returns the differences as rows. Index keys each
 * snapshot's objects by domain plus identity. Compare first emits one Unavailable row per domain
 * that either side could not capture, then walks the sorted union of object keys. An object on
 * only one side becomes Added or Removed. An object on both sides gives one Changed row per
 * differing fact, or an Unchanged row when requested.
 */
namespace RENDAREN.MSInfo;

/// <summary>
/// Deterministic object-level diff between two snapshots.
/// </summary>
public static class SystemHistoryDiff
{
	/// <summary>Creates change records ordered by domain and identity. Unchanged rows are optional by default.</summary>
	public static IReadOnlyList<HistoryChange> Compare(SystemSnapshot before, SystemSnapshot after, bool includeUnchanged = false)
	{
		if (!StringComparer.OrdinalIgnoreCase.Equals(before.Computer, after.Computer))
			throw new ArgumentException(Strings.History_DifferentComputer);
		var changes = new List<HistoryChange>();
		Dictionary<string, HistoryObject> oldObjects = Index(before), newObjects = Index(after);
		// Domains unavailable on either side are merged, so a domain missing once does not appear
		// as a mass of Added or Removed objects.
		var unavailable = before.UnavailableDomains.Concat(after.UnavailableDomains).ToHashSet(StringComparer.OrdinalIgnoreCase);
		foreach (string domain in unavailable.Order())
			changes.Add(new HistoryChange(HistoryChangeKind.Unavailable, domain, domain, domain, null, null, null, null));
		foreach (string key in oldObjects.Keys.Union(newObjects.Keys, StringComparer.OrdinalIgnoreCase).Order()) {
			oldObjects.TryGetValue(key, out HistoryObject? old);
			newObjects.TryGetValue(key, out HistoryObject? current);
			// The key came from the union, so at least one side is non-null; current wins, so the
			// name and navigation come from the newer snapshot.
			HistoryObject value = current ?? old!;
			if (unavailable.Contains(value.Domain)) continue;
			if (old is null || current is null)
				changes.Add(new HistoryChange(old is null ? HistoryChangeKind.Added : HistoryChangeKind.Removed,
					value.Domain, value.Identity, value.Name, null, old?.Name, current?.Name, value.Navigation));
			else {
				bool changed = false;
				// A fact missing on one side reads as null there. For example, old {Version:1} and
				// new {Version:2, Path:x} give two rows: Path null→x, then Version 1→2.
				foreach (string fact in old.Facts.Keys.Union(current.Facts.Keys).Order()) {
					old.Facts.TryGetValue(fact, out string? oldValue);
					current.Facts.TryGetValue(fact, out string? newValue);
					if (oldValue == newValue) continue;
					changed = true;
					changes.Add(new HistoryChange(HistoryChangeKind.Changed, value.Domain, value.Identity,
						value.Name, fact, oldValue, newValue, value.Navigation));
				}
				if (!changed && includeUnchanged)
					changes.Add(new HistoryChange(HistoryChangeKind.Unchanged, value.Domain, value.Identity,
						value.Name, null, null, null, value.Navigation));
			}
		}
		return changes;
	}

	private static Dictionary<string, HistoryObject> Index(SystemSnapshot snapshot)
	{
		var result = new Dictionary<string, HistoryObject>(StringComparer.OrdinalIgnoreCase);
		foreach (HistoryObject value in snapshot.Objects) {
			// The NUL separator keeps the pairs ("ab","c") and ("a","bc") from sharing a key.
			string key = value.Domain + '\0' + value.Identity;
			if (!result.TryAdd(key, value)) throw new InvalidDataException(Strings.History_DuplicateIdentity);
		}
		return result;
	}
}
