/*
 * Possible outcomes of a history activity, also offered as outcome filters.
 */
namespace RENDAREN.MSInfo;

public enum HistoryActivityState
{
    Succeeded,
    Failed,
    Partial,
    Interrupted,
    Observed,
    Restored,
    Applied,
    Prepared
}

