using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RENDAREN.WindowsUpdate;

/*
 * The Windows Update Agent (wuapi.dll) reached through COM late binding.
 * Each call creates its own agent object; COM errors are decoded by
 * ErrorText.
 */
public static partial class UpdateAgent
{
    public static string Source()
    {
        string source = "Windows Update";
        var services = Create("Microsoft.Update.ServiceManager").Services;
        for (int i = 0; i < (int)services.Count; i++)
        {
            if ((bool)services[i].IsDefaultAUService)
                source = services[i].Name;
        }

        using var wu = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate");
        using var au = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");
        if (au?.GetValue("UseWUServer") is int use && use == 1)
        {
            if (wu?.GetValue("WUServer") is string server && server.Length > 0)
                source += " (" + server + ")";
        }
        return source;
    }

    public static bool RebootRequired()
    {
        var info = Create("Microsoft.Update.SystemInfo");
        return (bool)info.RebootRequired;
    }

    // One enumeration of the registered services tells whether Microsoft
    // update is registered with the agent; the policy keys tell what, if
    // anything, owns the setting.
    public static MicrosoftUpdateState GetMicrosoftUpdateState()
    {
        bool registered = false;
        var services = Create("Microsoft.Update.ServiceManager").Services;
        for (int i = 0; i < (int)services.Count; i++)
        {
            if (string.Equals((string)services[i].ServiceID,
                    MicrosoftUpdateServiceId, StringComparison.OrdinalIgnoreCase))
            {
                if ((bool)services[i].IsRegisteredWithAU)
                    registered = true;
            }
        }

        string? managed = null;
        using var au = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU");
        using var mdm = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\PolicyManager\current\device\Update");
        if (au?.GetValue("AllowMUUpdateService") != null)
            managed = Strings.Managed_GroupPolicy;
        else if (mdm?.GetValue("AllowMUUpdateService") != null)
            managed = Strings.Managed_Mdm;
        else if (au?.GetValue("UseWUServer") is int use && use == 1)
            managed = Strings.Managed_Wsus;

        return new MicrosoftUpdateState(registered, managed);
    }

    // Enable or disable receipt of other Microsoft product updates. Throws
    // UnauthorizedAccessException without elevation and InvalidOperationException
    // when policy owns the setting or the agent call fails.
    public static Task SetMicrosoftUpdateAsync(bool enabled) => Task.Run(() =>
    {
        if (!IsElevated)
            throw new UnauthorizedAccessException(Strings.Mu_SettingNeedsAdmin);
        string? managed = GetMicrosoftUpdateState().ManagedBy;
        if (managed != null)
            throw new InvalidOperationException(string.Format(Strings.Mu_SettingManaged, managed));

        var services = Create("Microsoft.Update.ServiceManager");
        services.ClientApplicationID = "RENDAREN.WindowsUpdate";
        try
        {
            if (enabled)
                services.AddService2(MicrosoftUpdateServiceId, 7, "");
            else
                services.RemoveService(MicrosoftUpdateServiceId);
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException(ErrorText(ex.HResult, ex.Message) + " (" + Hex(ex.HResult) + ")", ex);
        }
    });
}
