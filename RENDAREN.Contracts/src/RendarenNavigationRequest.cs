/*
 * Asks the host to open a tool, optionally with a route and target.
 */
namespace RENDAREN.Contracts;

public sealed record RendarenNavigationRequest(string ToolId, string? Route = null, RendarenObjectReference? Target = null);
