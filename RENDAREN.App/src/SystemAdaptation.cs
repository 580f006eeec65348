using Microsoft.Win32;
using RENDAREN.Core;

namespace RENDAREN.App;

/// <summary>
/// Adapts generic tool entries to the machine they run on.
/// </summary>
internal static class SystemAdaptation
{
    /// <summary>
    /// True on a domain controller. There the users tool points at the
    /// domain's Users and Computers instead of the local user management.
    /// </summary>
    public static bool IsDomainController { get; } = Registry.GetValue(
        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType", null) as string == "LanmanNt";

    public static ToolEntry Adapt(ToolEntry tool)
    {
        if (!IsDomainController || tool.Id != "users")
        {
            return tool;
        }

        return tool with
        {
            Name = Strings.DomainUsers_Name,
            Description = Strings.DomainUsers_Description,
            Target = "dsa.msc",
            Keywords = tool.Keywords + " lokale Benutzer Gruppen local users groups lusrmgr "
                + "Builtin Domänencontroller domain controller",
        };
    }

}
