/*
 * Adds DirectX rows for the system report. These are the versions of three runtime DLLs in the
 * system directory, then the highest Direct3D 11 and Direct3D 12 feature levels the default
 * hardware adapter accepts. Each probe creates a device only to test the call and releases it at
 * once. A load or COM failure in one probe becomes an entry in errors and does not stop the other
 * probe.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RENDAREN.MSInfo;

/// <summary>Diagnostic DXGI/Direct3D 11/12 feature probes without creating a window or rendering surface.</summary>
internal static class DirectXDiagnostics
{
    private const uint D3D11SdkVersion = 7;
    private const int D3DDriverTypeHardware = 1;

    /// <summary>
    /// Ordered from highest to lowest, because both probes report the first level that succeeds.
    /// </summary>
    private static readonly (uint Level, string Text)[] FeatureLevels =
    [
        (0xC200, "12_2"),
        (0xC100, "12_1"),
        (0xC000, "12_0"),
        (0xB100, "11_1"),
        (0xB000, "11_0"),
        (0xA100, "10_1"),
        (0xA000, "10_0"),
        (0x9300, "9_3"),
        (0x9200, "9_2"),
        (0x9100, "9_1"),
    ];

    private static readonly Guid Id3D12Device = new("189819f1-1db6-4b57-be54-1821339b85f7");

    [DllImport("d3d11.dll", PreserveSig = true)]
    private static extern int D3D11CreateDevice(
        nint adapter, int driverType, nint software, uint flags,
        [In] uint[] featureLevels, uint featureLevelsCount, uint sdkVersion,
        out nint device, out uint selectedFeatureLevel, out nint immediateContext);

    [DllImport("d3d12.dll", PreserveSig = true)]
    private static extern int D3D12CreateDevice(
        nint adapter, uint minimumFeatureLevel, in Guid riid, out nint device);

    /// <summary>
    /// Cancellation is checked before each probe and is not caught here, and neither are exception
    /// types outside the three listed. Both reach the caller, and rows already added stay in the
    /// list.
    /// </summary>
    public static void Collect(List<InformationRow> rows, List<string> errors, CancellationToken token)
    {
        AddRuntime(rows, "d3d11.dll");
        AddRuntime(rows, "d3d12.dll");
        AddRuntime(rows, "dxgi.dll");

        try
        {
            token.ThrowIfCancellationRequested();
            rows.Add(new(Strings.Direct3D, Strings.DirectX_D3D11FeatureLevel, ProbeD3D11FeatureLevel()));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            errors.Add(Strings.Direct3D11 + ": " + ex.Message);
        }

        try
        {
            token.ThrowIfCancellationRequested();
            rows.Add(new(Strings.Direct3D, Strings.DirectX_D3D12FeatureLevel, ProbeD3D12FeatureLevel()));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            errors.Add(Strings.Direct3D12 + ": " + ex.Message);
        }
    }

    private static void AddRuntime(List<InformationRow> rows, string fileName)
    {
        string path = Path.Combine(Environment.SystemDirectory, fileName);
        if (!File.Exists(path))
        {
            rows.Add(new(Strings.DirectXRuntime, fileName, Strings.NotPresent));
            return;
        }

        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        // Prefers FileVersion, then ProductVersion, then a plain present marker.
        rows.Add(new(Strings.DirectXRuntime, fileName, info.FileVersion ?? info.ProductVersion ?? Strings.Present));
    }

    private static string ProbeD3D11FeatureLevel()
    {
        const int E_FAIL = unchecked((int)0x80004005);
        int lastHresult = E_FAIL;

        foreach ((uint level, string text) in FeatureLevels)
        {
            nint device = 0;
            nint context = 0;
            try
            {
                uint[] requested = [level];
                // Asks for exactly one level per call, so success means the device accepts that
                // level. A failure moves on to the next lower level.
                lastHresult = D3D11CreateDevice(0, D3DDriverTypeHardware, 0, 0, requested, 1, D3D11SdkVersion,
                    out device, out _, out context);
                if (lastHresult >= 0)
                    return text;
            }
            finally
            {
                // Runs even when the method returns from inside the try, so no device or context
                // is left unreleased.
                if (context != 0) Marshal.Release(context);
                if (device != 0) Marshal.Release(device);
            }
        }

        // Shows the last failing HRESULT cast to uint, so the code is not printed as a negative
        // number.
        return string.Format(Strings.DirectX_NotAvailableHresult, (uint)lastHresult);
    }

    /// <summary>
    /// Only levels from 11_0 upward are passed as the minimum. A missing d3d12.dll is caught here,
    /// so Collect sees only entry-point and COM errors from this probe.
    /// </summary>
    private static string ProbeD3D12FeatureLevel()
    {
        foreach ((uint level, string text) in FeatureLevels.Where(x => x.Level >= 0xB000))
        {
            nint device = 0;
            try
            {
                int hr = D3D12CreateDevice(0, level, Id3D12Device, out device);
                if (hr >= 0 && device != 0)
                    return text;
            }
            catch (DllNotFoundException)
            {
                return Strings.NotAvailable;
            }
            finally
            {
                if (device != 0) Marshal.Release(device);
            }
        }

        return Strings.NotSupported;
    }
}
