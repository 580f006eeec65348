using System.Text.RegularExpressions;

namespace RENDAREN.Usb
{
    public sealed partial record UsbHistoryEntry
    {
        private static readonly Regex IdRegex = new("VID_([0-9A-F]{4})&PID_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static partial Regex IdPattern() => IdRegex;
    }
}

// Imported by UsbFindings.cs; the strings themselves are RENDAREN.Usb.Strings.
namespace RENDAREN.Usb.Resources { }
