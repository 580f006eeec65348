/*
 * Collects the property page handles passed to AddPage, in order, so the caller can read them from
 * Pages.
 */
using RENDAREN.MMC.Interop;

namespace RENDAREN.MMC.Hosting;

[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
[System.Runtime.InteropServices.ComDefaultInterface(typeof(IPropertySheetCallback))]
internal sealed class PropertySheetCallback : IPropertySheetCallback
{
    public List<IntPtr> Pages { get; } = [];
    public void AddPage(IntPtr hPage) => Pages.Add(hPage);
    /// <summary>
    /// Only the first matching handle is removed, and an unknown handle is ignored.
    /// </summary>
    public void RemovePage(IntPtr hPage) => Pages.Remove(hPage);
}
