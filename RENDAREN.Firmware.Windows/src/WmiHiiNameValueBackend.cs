/*
 * Base for backends that read and write HII name/value settings over WMI: subclasses supply the
 * name, the namespace and the read and write operations, and use the helpers here to connect to
 * that namespace on the local machine, format exceptions and interpret returned values.
 */
using System.Globalization;
using System.Management;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Windows;

public abstract class WmiHiiNameValueBackend : IHiiNameValueTextBackend
{
    public abstract string Name { get; }
    protected abstract string NamespacePath { get; }

    public abstract HiiNameValueBackendReadResult Read(HiiNameValueTarget target);
    public abstract HiiNameValueBackendWriteResult Write(HiiNameValueTarget target, ulong expectedValue, ulong newValue);
    public abstract HiiNameValueBackendWriteResult WriteText(HiiNameValueTarget target, string expectedValue, string newValue);

    protected ManagementScope CreateScope()
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("WMI is not available on this platform.");
        var scope = new ManagementScope(@"\\.\" + NamespacePath);
        scope.Connect();
        return scope;
    }

    protected static string Detail(Exception ex) =>
        ex is ManagementException mx ? $"{mx.ErrorCode}: {mx.Message}" : ex.Message;

    /// <summary>
    /// WMI may return a property as a scalar or as an array; this takes the first element, and an
    /// empty array gives null.
    /// </summary>
    protected static string? FirstString(object? value) => value switch
    {
        string text => text,
        string[] values => values.FirstOrDefault(),
        Array array when array.Length > 0 => Convert.ToString(array.GetValue(0)),
        _ => null
    };

    /// <summary>
    /// Null, empty, "0" or "Success" in any case count as success, so a numeric 0 result passes and
    /// any other code fails.
    /// </summary>
    protected static bool IsSuccess(object? value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        return text.Length == 0 || text == "0" || text.Equals("Success", StringComparison.OrdinalIgnoreCase);
    }
}
