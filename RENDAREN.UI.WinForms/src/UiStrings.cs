using System.Globalization;
using System.Resources;

namespace RENDAREN.UI.WinForms;

/// <summary>The library's user-visible strings (UiStrings.resx).</summary>
internal static class UiStrings
{
    private static ResourceManager? manager;

    internal static ResourceManager ResourceManager => manager ??= new("RENDAREN.UI.WinForms.UiStrings", typeof(UiStrings).Assembly);

    internal static CultureInfo? Culture { get; set; }

    internal static string Copy_All => ResourceManager.GetString("Copy_All", Culture)!;
    internal static string Copy_Row => ResourceManager.GetString("Copy_Row", Culture)!;
    internal static string Copy_Selection => ResourceManager.GetString("Copy_Selection", Culture)!;
    internal static string Copy_SelectionKey => ResourceManager.GetString("Copy_SelectionKey", Culture)!;
    internal static string Copy_Value => ResourceManager.GetString("Copy_Value", Culture)!;
    internal static string Copy_ValueKey => ResourceManager.GetString("Copy_ValueKey", Culture)!;
    internal static string Cpu_Back => ResourceManager.GetString("Cpu_Back", Culture)!;
    internal static string Cpu_Front => ResourceManager.GetString("Cpu_Front", Culture)!;
    internal static string Cpu_ModelReference => ResourceManager.GetString("Cpu_ModelReference", Culture)!;
    internal static string Cpu_UnknownPackage => ResourceManager.GetString("Cpu_UnknownPackage", Culture)!;
    internal static string Diagnostics_InvalidReport => ResourceManager.GetString("Diagnostics_InvalidReport", Culture)!;
    internal static string Diagnostics_MissingSnapshot => ResourceManager.GetString("Diagnostics_MissingSnapshot", Culture)!;
    internal static string Font_Menu => ResourceManager.GetString("Font_Menu", Culture)!;
    internal static string Management_Bar_Lock => ResourceManager.GetString("Management_Bar_Lock", Culture)!;
    internal static string Management_Bar_Locked => ResourceManager.GetString("Management_Bar_Locked", Culture)!;
    internal static string Management_Bar_Unavailable => ResourceManager.GetString("Management_Bar_Unavailable", Culture)!;
    internal static string Management_Bar_Unlock => ResourceManager.GetString("Management_Bar_Unlock", Culture)!;
    internal static string Management_Bar_Unlocked => ResourceManager.GetString("Management_Bar_Unlocked", Culture)!;
    internal static string Management_TheAdministrator => ResourceManager.GetString("Management_TheAdministrator", Culture)!;
    internal static string Message_Abort => ResourceManager.GetString("Message_Abort", Culture)!;
    internal static string Message_Cancel => ResourceManager.GetString("Message_Cancel", Culture)!;
    internal static string Message_Continue => ResourceManager.GetString("Message_Continue", Culture)!;
    internal static string Message_Ignore => ResourceManager.GetString("Message_Ignore", Culture)!;
    internal static string Message_No => ResourceManager.GetString("Message_No", Culture)!;
    internal static string Message_OK => ResourceManager.GetString("Message_OK", Culture)!;
    internal static string Message_Retry => ResourceManager.GetString("Message_Retry", Culture)!;
    internal static string Message_TryAgain => ResourceManager.GetString("Message_TryAgain", Culture)!;
    internal static string Message_Yes => ResourceManager.GetString("Message_Yes", Culture)!;
    internal static string Progress_Stopping => ResourceManager.GetString("Progress_Stopping", Culture)!;
    internal static string Results_Count => ResourceManager.GetString("Results_Count", Culture)!;
    internal static string Results_Empty => ResourceManager.GetString("Results_Empty", Culture)!;
    internal static string Results_Filter => ResourceManager.GetString("Results_Filter", Culture)!;
    internal static string Results_OpenObject => ResourceManager.GetString("Results_OpenObject", Culture)!;
    internal static string Results_Records => ResourceManager.GetString("Results_Records", Culture)!;
    internal static string Results_Technical => ResourceManager.GetString("Results_Technical", Culture)!;
    internal static string Terminal_AccessibleName => ResourceManager.GetString("Terminal_AccessibleName", Culture)!;
    internal static string Terminal_Clear => ResourceManager.GetString("Terminal_Clear", Culture)!;
    internal static string Terminal_Copy => ResourceManager.GetString("Terminal_Copy", Culture)!;
    internal static string Terminal_DesktopRequired => ResourceManager.GetString("Terminal_DesktopRequired", Culture)!;
    internal static string Terminal_SelectAll => ResourceManager.GetString("Terminal_SelectAll", Culture)!;
    internal static string Terminal_SelectAllKey => ResourceManager.GetString("Terminal_SelectAllKey", Culture)!;
    internal static string Unlock_Accept => ResourceManager.GetString("Unlock_Accept", Culture)!;
    internal static string Unlock_Code => ResourceManager.GetString("Unlock_Code", Culture)!;
    internal static string Unlock_NoServiceHeading => ResourceManager.GetString("Unlock_NoServiceHeading", Culture)!;
    internal static string Unlock_Title => ResourceManager.GetString("Unlock_Title", Culture)!;
}
