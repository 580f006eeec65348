namespace RENDAREN.Network;

/// <summary>The Wi-Fi links of this computer's wireless adapters.</summary>
public interface IWifi
{
    IReadOnlyList<WifiLink> Links();
}

/// <summary>
/// Stand-in for the Wi-Fi links of the Windows WLAN service: its reader is not in this tree, so no links are reported.
/// </summary>
public sealed class WindowsWifiLinks : IWifi
{
    public IReadOnlyList<WifiLink> Links() => [];
}

/// <summary>
/// The local network stack as one snapshot. Adapters come from System.Net.NetworkInformation; the Windows route and
/// neighbour tables (GetIpForwardTable2, GetIpNetTable2) are not read here, so those lists stay empty.
/// </summary>
public static class WindowsCapture
{
    public static LocalSnapshot Local(IWifi wifi) =>
        new(NetworkAdapterInfo.Capture(), [], [], wifi.Links(), new Dictionary<string, bool>());
}
