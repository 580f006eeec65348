/*
 * Holds one saved enrollment; Server returns the confirmed target, else the decoded endpoint.
 */
namespace RENDAREN.Core;

using RENDAREN.Server.Protocol;

public sealed record SavedServerConnection(string Id, string Code, string? TargetServer = null, string? AgentId = null)
{
    public string Server => TargetServer ?? JoinCode.Decode(Code)?.Endpoint ?? "";
}
