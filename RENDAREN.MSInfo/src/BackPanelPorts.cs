using System.Collections.Generic;

namespace RENDAREN.MSInfo;

/// <summary>
/// One port on the back panel, as reported through SMBIOS Type 8 and
/// <c>Win32_PortConnector</c>.
/// </summary>
/// <param name="Id">A row key for the port.</param>
/// <param name="Label">The label shown for the port.</param>
/// <param name="Kind">The class of the port.</param>
/// <param name="PortType">The raw port type code, if any.</param>
/// <param name="ConnectorTypes">The connector type codes for the port.</param>
/// <param name="InternalReference">The connector tag on the motherboard.</param>
/// <param name="ExternalReference">The connector tag on the enclosure, if any.</param>
/// <param name="Name">The port name.</param>
/// <param name="Description">The port description.</param>
/// <param name="Placement">Where the port sits.</param>
/// <param name="TypeFromLabel">
/// True when the type is inferred from a label rather than read from the port.
/// </param>
public sealed record BackPanelPort(
    string Id,
    string Label,
    BackPanelPortKind Kind,
    ushort? PortType,
    IReadOnlyList<ushort> ConnectorTypes,
    string InternalReference,
    string ExternalReference,
    string Name,
    string Description,
    BackPanelPlacement Placement,
    bool TypeFromLabel)
{
    /// <summary>
    /// The source the port record is read from.
    /// </summary>
    public string Evidence => "SMBIOS Type 8 / Win32_PortConnector";
}

/// <summary>
/// One connector on the back panel.
/// </summary>
/// <param name="Tag">Reference Designation.</param>
/// <param name="ExternalReference">The connector tag on the enclosure, if any.</param>
/// <param name="InternalReference">The connector tag on the motherboard.</param>
/// <param name="PortType">The connector's type code, if any.</param>
/// <param name="ConnectorTypes">The type codes that describe this connector.</param>
/// <param name="Name">The connector name.</param>
/// <param name="Description">The connector description.</param>
public sealed record BackPanelConnector(
    string Tag = "",
    string ExternalReference = "",
    string InternalReference = "",
    ushort? PortType = null,
    IReadOnlyList<ushort>? ConnectorTypes = null,
    string Name = "",
    string Description = "");
