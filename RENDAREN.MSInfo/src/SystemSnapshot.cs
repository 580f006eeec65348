using RENDAREN.ExternalTools;

namespace RENDAREN.MSInfo;

/// <summary>
/// A comparable inventory captured from one computer at one moment.
/// </summary>
/// <param name="Id">Stable snapshot identity.</param>
/// <param name="Computer">Source computer name. Comparisons are rejected across different computers.</param>
/// <param name="CapturedAt">UTC timestamp captured after all inventory providers completed.</param>
/// <param name="Objects">Recognized objects keyed by their ecosystem-specific identity.</param>
/// <param name="UnavailableDomains">Domains whose coverage must not be reported as an empty inventory.</param>
public sealed record SystemSnapshot(
	Guid Id,
	string Computer,
	DateTimeOffset CapturedAt,
	IReadOnlyList<HistoryObject> Objects,
	IReadOnlyList<string> UnavailableDomains)
{
	/// <summary>Persisted document schema version.</summary>
	public int SchemaVersion { get; init; } = 1;
}

/// <summary>
/// Comparable object state. Facts are explicit so documents and diffs do not reparse localized display text.
/// </summary>
/// <param name="Domain">Inventory neighborhood such as software, services, processes, or security.</param>
/// <param name="Identity">Stable object identity within the domain.</param>
/// <param name="Name">Latest readable object name.</param>
/// <param name="Facts">Machine-readable comparable values.</param>
/// <param name="Navigation">Current inspector tab and anchor when the object still exists.</param>
public sealed record HistoryObject(
	string Domain,
	string Identity,
	string Name,
	IReadOnlyDictionary<string, string> Facts,
	HistoryNavigation? Navigation = null);
