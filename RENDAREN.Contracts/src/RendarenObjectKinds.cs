namespace RENDAREN.Contracts;

/// <summary>
/// String values for a reference's Type; RendarenDeviceReferences writes and checks Device.
/// </summary>
public static class RendarenObjectKinds
{
    public const string Device = "device";
    public const string NetworkAdapter = "network-adapter";
    public const string NetworkPeer = "network-peer";
    public const string WifiProfile = "wifi-profile";
    public const string Service = "service";
    public const string Software = "software";
    public const string CrashFile = "crash-file";
}
