/*
 * Outcomes a navigation request can report; Opened is the zero default.
 */
namespace RENDAREN.Contracts;

public enum RendarenNavigationStatus
{
    Opened,
    TargetNotFound,
    ToolUnavailable,
    UnsupportedTarget,
    ToolNotFound,
    UnsupportedLocation,
    InvalidTarget,
    Unavailable,
    Unsupported,
    NotFound,
    Refused,
    UnsupportedRoute
}
