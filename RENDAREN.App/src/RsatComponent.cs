namespace RENDAREN.App;

/// <summary>
/// One RSAT capability to install — per component, because a component that is not there
/// degrades on its own (DESIGN.md §22.3) and there is no reason to install what is not needed.
///
/// <para>The two identifiers are different kinds deliberately. A Windows client carries RSAT as
/// <b>capabilities</b> (<c>Rsat.Dns.Tools~~~~0.0.1.0</c>: client-only, not versioned); a Windows
/// Server carries the same tools as <b>features</b> (<c>RSAT-DNS-Server</c>). Which one exists
/// is a fact about the device the helper establishes, not one to pass in.</para>
/// </summary>
/// <example><code>new RsatComponent("Rsat.Dns.Tools~~~~0.0.1.0", "RSAT-DNS-Server")</code></example>
internal sealed record RsatComponent(
    string Capability,
    string ServerFeature,
    string ClientFeature = "")
{
    internal string Identifier(bool server) =>
        server ? ServerFeature : Capability.Length > 0 ? Capability : ClientFeature;
}
