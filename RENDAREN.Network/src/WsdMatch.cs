namespace RENDAREN.Network;

/// <summary>One device answering a WS-Discovery (WSD) probe.</summary>
public sealed record WsdMatch(
    string Endpoint,
    IReadOnlyList<string> Types,
    IReadOnlyList<string> Scopes,
    IReadOnlyList<string> XAddrs);
