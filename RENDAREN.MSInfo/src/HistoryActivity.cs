namespace RENDAREN.MSInfo;

/// <summary>Serializable user-outcome record independent of diagnostic implementation types.</summary>
public sealed record HistoryActivity(string Id, DateTimeOffset At, string Title, string Target, HistoryActivityState State, string Details, bool ByRendaren, bool CanRestore = false, HistoryNavigation? Navigation = null);
