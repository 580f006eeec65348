using System.Runtime.InteropServices;

namespace RENDAREN.App;

internal static class UserNames
{
    private const int NameDisplay = 3;

    [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetUserNameEx(int nameFormat, System.Text.StringBuilder buffer, ref uint size);

    /// <summary>First name of the signed-in user; falls back to the account name when the
    /// directory has none (offline or non-domain accounts).</summary>
    public static string GivenName()
    {
        var buffer = new System.Text.StringBuilder(256);
        var size = (uint)buffer.Capacity;
        return GivenNameFrom(OperatingSystem.IsWindows() && GetUserNameEx(NameDisplay, buffer, ref size) ? buffer.ToString() : null)
               ?? Environment.UserName;
    }

    public static string Greeting(string name, int hour) => string.Format(hour switch
    {
        < 5 or >= 23 => Strings.Home_GreetingNight,
        < 11 => Strings.Home_GreetingMorning,
        < 18 => Strings.Home_Greeting,
        _ => Strings.Home_GreetingEvening
    }, name);

    /// <summary>
    /// Derives the given name from a display name: on "Family, First [Middle…]" the given
    /// name lies behind the comma, everything else is taken as "First [Middle…] Family".
    /// </summary>
    internal static string? GivenNameFrom(string? display)
    {
        if (string.IsNullOrWhiteSpace(display)) return null;
        var comma = display.IndexOf(',');
        var given = (comma >= 0 ? display[(comma + 1)..] : display).Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return given.Length > 0 ? given : null;
    }
}
