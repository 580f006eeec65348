/*
 * Enrols the agent: makes a new P-256 key, sends its public key with the token, host facts and
 * collector version, and only after the server answers saves the server, pin, agent id, policy and
 * key together.
 */
using System.Security.Cryptography;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>Enrols this agent with a server: a new key, the join code's token, the host's facts.</summary>
public static class Enrollment
{
    public static async Task<(string Server, string AgentId)> JoinAsync(AgentState state, string endpoint, string token,
        string? pin, HostFacts host, CancellationToken stop)
    {
        using var key = BouncyECDsa.Create(ECCurve.NamedCurves.nistP256);
        // An empty pin is used and stored as null.
        var pinned = string.IsNullOrEmpty(pin) ? null : pin;
        using var client = new ServerClient(endpoint, pinned);
        var answer = await client.EnrollAsync(
            new EnrollRequest(Ingest.Version, token, ServerClient.PublicKey(key), host, CollectorService.Version), stop);
        // Trailing slashes are dropped so the saved server has one form.
        var server = endpoint.TrimEnd('/');
        state.Save(new AgentSettings(server, pinned, answer.AgentId, answer.Policy), key);
        return (server, answer.AgentId);
    }
}
