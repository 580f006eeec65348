namespace RENDAREN.Contracts;

public enum RendarenNavigationStatus
{
    Opened,
    TargetNotFound,
    ToolUnavailable,
    UnsupportedTarget
}
