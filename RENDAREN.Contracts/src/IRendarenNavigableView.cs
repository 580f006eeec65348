/*
 * Views that take a navigation request and return a navigation result.
 */
namespace RENDAREN.Contracts;

public interface IRendarenNavigableView
{
    RendarenNavigationResult Navigate(RendarenNavigationRequest request);
}
