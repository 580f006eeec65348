/*
 * Names a Windows installation from its version string.
 */
namespace RENDAREN.Boot;

public sealed record WindowsVolume(string Device, string? Letter, string Version, string Existing)
{
    /// <summary>
    /// Only the major, minor and build numbers decide the name: "10.0.22631" gives Windows 11,
    /// "10.0" gives Windows 10 (its build is -1), and unparsable versions fall back to "Windows".
    /// </summary>
    public string Name => System.Version.TryParse(Version, out var v)
        ? (v.Major, v.Minor) switch
        {
            (6, 1) => "Windows 7",
            (6, 2) => "Windows 8",
            (6, 3) => "Windows 8.1",
            (10, 0) => v.Build >= 22000 ? "Windows 11" : "Windows 10",
            _ => "Windows",
        }
        : "Windows";
}
