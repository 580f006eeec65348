namespace RENDAREN.MSInfo;

public enum HistoryActivityState
{
    Succeeded,
    Failed,
    Partial,
    Interrupted,
    Observed,
    Restored
}

public enum HistoryChangeKind
{
    Added,
    Removed,
    Changed,
    Unchanged,
    Unavailable
}
