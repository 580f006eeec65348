/*
 * Declares internal contracts for an add wizard and a properties dialog, each shown over an owner
 * window, and for a target that takes a native-sized parameter.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
namespace RENDAREN.MMC.Hosting
{
    internal interface IHostAddWizard { string DisplayName { get; } bool RunAddWizard(System.Windows.Forms.IWin32Window owner); }
    internal interface IHostProperties { void ShowProperties(System.Windows.Forms.IWin32Window owner); }
    internal interface IPropertyChangeTarget
    {
        object Owner { get; }
        bool IsAlive { get; }
        string Description { get; }
        void Dispatch(nint param);
    }
}
