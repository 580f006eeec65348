using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Drawing;
using System.Runtime.InteropServices;

namespace RENDAREN.Usb;

/// <summary>
/// Location data for one physical USB port, decoded from the device's descriptors: which face of the
/// chassis it is on, its vertical and horizontal position there, its group, and an optional color.
/// </summary>
/// <param name="Panel">Which face of the chassis the port is on.</param>
/// <param name="Vertical">Top, Middle, or Bottom on that face.</param>
/// <param name="Horizontal">Left, Center, or Right on that face.</param>
/// <param name="UserVisible">The device marked this port as one the user can plug into.</param>
/// <param name="GroupToken">Identifier of the set of ports that share a face; ports with the same non-zero
/// token belong to the same group. Token 0 means no group.</param>
/// <param name="GroupPosition">Index of this port within its group.</param>
/// <param name="Color">The port's color, when the descriptor declares one.</param>
public sealed record UsbPhysicalLocation(
    UsbPanel Panel,
    int Vertical,
    int Horizontal,
    bool UserVisible,
    int GroupToken,
    int GroupPosition,
    System.Drawing.Color? Color)
{
    /// <summary>Human-readable panel name for one value of this enum.</summary>
    public static string PanelText(UsbPanel panel)
        => panel switch
        {
            UsbPanel.Top => Strings.Panel_Top,
            UsbPanel.Bottom => Strings.Panel_Bottom,
            UsbPanel.Left => Strings.Panel_Left,
            UsbPanel.Right => Strings.Panel_Right,
            UsbPanel.Front => Strings.Panel_Front,
            UsbPanel.Back => Strings.Panel_Back,
            _ => Strings.Panel_Unknown,
        };

    /// <summary>
    /// Nothing useful: the device declares no known panel, or no panel and no position at all.
    /// </summary>
    public bool IsUnset => Panel == UsbPanel.Unknown || (Panel == 0 && Vertical == 0 && Horizontal == 0 && GroupToken == 0);

    /// <summary>
    /// The panel, vertical, and horizontal wording filled into the position format, e.g. "Top panel,
    /// middle, center". The panel on its own is "<see cref="PanelText"/>".
    /// </summary>
    public string PositionText
        => string.Format(
            Strings.Position,
            PanelText(Panel),
            Vertical switch { 0 => Strings.Position_Top, 1 => Strings.Position_Middle, _ => Strings.Position_Bottom },
            Horizontal switch { 0 => Strings.Position_Left, 1 => Strings.Position_Center, _ => Strings.Position_Right });

    /// <summary>Parses a 16-byte location payload; null when the payload is shorter.</summary>
    public static UsbPhysicalLocation? Parse(ReadOnlySpan<byte> pld)
    {
        if (pld.Length < 16) return null;
        uint dword0 = BinaryPrimitives.ReadUInt32LittleEndian(pld);
        uint dword2 = BinaryPrimitives.ReadUInt32LittleEndian(pld[8..]);
        // Bit 7 of the first dword set means no color; otherwise bytes 1-3 are red, green, and blue.
        Color? color = (dword0 & 128) == 0 ? System.Drawing.Color.FromArgb((int)(dword0 >> 8 & 255), (int)(dword0 >> 16 & 255), (int)(dword0 >> 24 & 255)) : null;
        return new UsbPhysicalLocation(
            Panel: (UsbPanel)Math.Min(6, (int)(dword2 >> 3 & 7)),
            Vertical: Math.Min(2, (int)(dword2 >> 6 & 3)),
            Horizontal: Math.Min(2, (int)(dword2 >> 8 & 3)),
            UserVisible: (dword2 & 1) != 0,
            GroupToken: (int)(dword2 >> 15 & 255),
            GroupPosition: (int)(dword2 >> 23 & 255),
            Color: color);
    }
}

/// <summary>
/// A hub port the user chose to power-cycle: the hub's instance id and the 1-based port number into it.
/// Identified from a node that carries an overcurrent status, so control never addresses a port nothing
/// ever reported a fault on.
/// </summary>
internal sealed record UsbPortTarget(string HubInstanceId, int Port);

/// <summary>
/// Port-level recovery: identifies a port that reports overcurrent and asks its hub to cycle it.
/// </summary>
internal static class UsbPortRecovery
{
    /// <summary>Whether the current process runs as administrator.</summary>
    internal static bool IsAdministrator
    {
        get
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(identity)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>The cycle target a node's status names, or null when the node names none.</summary>
    /// <remarks>
    /// Overcurrent is a claim about this port's own power and only this port's, so the hub must be the
    /// node's parent and the port a real number within the hub's port count, matching the cycle's own
    /// preconditions.
    /// </remarks>
    internal static UsbPortTarget? Identify(UsbNode? node)
    {
        if (node is not
            {
                Status: UsbConnectionStatus.Overcurrent,
                Port: > 0,
                Kind: UsbNodeKind.Hub or UsbNodeKind.Device or UsbNodeKind.FreePort,
            })
        {
            return null;
        }
        if (node.Parent is not { Kind: UsbNodeKind.RootHub or UsbNodeKind.Hub } hub
            || string.IsNullOrEmpty(hub.InstanceId) || hub.PortCount is not > 0
            || node.Port is not { } port || port < 1 || port > hub.PortCount)
        {
            return null;
        }
        return new UsbPortTarget(hub.InstanceId, port);
    }

    /// <summary>
    /// Asks the hub to cycle one port.
    /// </summary>
    /// <remarks>
    /// Re-checks the port's live status rather than trusting the snapshot it was chosen from.
    /// </remarks>
    internal static void Reset(UsbPortTarget target, IUsbPortRecoveryBackend backend)
    {
        if (string.IsNullOrWhiteSpace(target.HubInstanceId) || target.Port <= 0)
            throw new ArgumentException(Strings.PortReset_Unavailable);
        if (!backend.IsAdministrator)
            throw new UnauthorizedAccessException(Strings.PortReset_NeedsAdmin);

        using var session = backend.OpenHub(target.HubInstanceId);
        if (session.PortCount is not > 0 || target.Port > session.PortCount ||
            session.ReadStatus(target.Port) != UsbConnectionStatus.Overcurrent)
        {
            throw new InvalidOperationException(Strings.PortReset_Changed);
        }

        var error = session.Cycle(target.Port);
        if (error != 0) throw new InvalidOperationException(string.Format(Strings.PortReset_UsbError, error));
    }
}
