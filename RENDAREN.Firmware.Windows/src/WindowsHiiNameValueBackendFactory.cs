using Microsoft.Win32;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Windows;

public static class WindowsHiiNameValueBackendFactory
{
    public static IHiiNameValueBackend CreateDefault() =>
        CreateForManufacturer(ReadManufacturer());

    public static IHiiNameValueBackend CreateForManufacturer(string? manufacturer)
    {
        return manufacturer switch
        {
            { } value when value.Contains("LENOVO", StringComparison.OrdinalIgnoreCase) =>
                new HiiNameValueBackendChain(new LenovoHiiNameValueBackend(), new DellHiiNameValueBackend(), new HpHiiNameValueBackend()),
            { } value when value.Contains("DELL", StringComparison.OrdinalIgnoreCase) =>
                new HiiNameValueBackendChain(new DellHiiNameValueBackend(), new LenovoHiiNameValueBackend(), new HpHiiNameValueBackend()),
            { } value when value.Contains("HP", StringComparison.OrdinalIgnoreCase) || value.Contains("Hewlett", StringComparison.OrdinalIgnoreCase) =>
                new HiiNameValueBackendChain(new HpHiiNameValueBackend(), new LenovoHiiNameValueBackend(), new DellHiiNameValueBackend()),
            _ => new HiiNameValueBackendChain(new LenovoHiiNameValueBackend(), new DellHiiNameValueBackend(), new HpHiiNameValueBackend())
        };
    }

    private static string ReadManufacturer()
    {
        if (!OperatingSystem.IsWindows()) return string.Empty;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            return Convert.ToString(key?.GetValue("SystemManufacturer")) ?? string.Empty;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            return string.Empty;
        }
    }
}
