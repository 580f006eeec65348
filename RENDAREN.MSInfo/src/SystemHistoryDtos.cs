namespace RENDAREN.MSInfo;

/// <summary>
/// Kind of object-level difference between two snapshots.
/// </summary>
public enum HistoryChangeKind
{
	Added,
	Removed,
	Changed,
	Unchanged,
	Unavailable
}

/// <summary>
/// A single navigable difference row.
/// </summary>
/// <param name="Kind">Kind of change.</param>
/// <param name="Domain">Affected inventory domain.</param>
/// <param name="Identity">Stable identity inside the domain.</param>
/// <param name="Name">Readable object name.</param>
/// <param name="Property">Changed property or unavailable domain.</param>
/// <param name="Before">Before value.</param>
/// <param name="After">After value.</param>
/// <param name="Navigation">Current inspector target when navigable.</param>
public sealed record HistoryChange(
	HistoryChangeKind Kind,
	string Domain,
	string Identity,
	string Name,
	string? Property,
	string? Before,
	string? After,
	HistoryNavigation? Navigation);
