/*
 * Outcome of a navigation request, with an optional message.
 */
namespace RENDAREN.Contracts;

public sealed record RendarenNavigationResult(RendarenNavigationStatus Status, string? Message = null)
{
    public static RendarenNavigationResult Opened { get; } = new(RendarenNavigationStatus.Opened);

    /// <summary>
    /// Every status other than Opened counts as not succeeded.
    /// </summary>
    public bool Succeeded => Status == RendarenNavigationStatus.Opened;
}
