/*
 * Pulls a node's model from its labelled facts, falling back to parsing the System fact when no
 * Model or Modell fact has a value.
 */
namespace RENDAREN.Network;

internal static class NetworkNodeIdentity
{
    /// <summary>
    /// Returns the first non-blank value whose label matches any listed label, ignoring case, or
    /// null when none does.
    /// </summary>
    internal static string? Fact(TopologyNodeDto node, params string[] labels)
        => node.Facts.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Value) &&
            labels.Contains(f.Label, System.StringComparer.OrdinalIgnoreCase))?.Value;

    internal static string? Model(TopologyNodeDto node) =>
        Fact(node, "Model", "Modell") ?? NetworkHardwareIdentity.ModelFromDescription(Fact(node, "System"));
}
