namespace RENDAREN.Network;

/// <summary>One labelled fact shown on a topology node.</summary>
public sealed record TopologyFact(string Label, string Value);
