namespace RENDAREN.Boot;

using RENDAREN.UI.WinForms;

public sealed partial class BootView
{
    /// <summary>What the left side shows.</summary>
    private enum Mode
    {
        /// <summary>The menu entries: members of <c>displayorder</c> or <c>toolsdisplayorder</c>.</summary>
        Menu,

        /// <summary>UEFI only: the firmware's boot order.</summary>
        Firmware,

        /// <summary>The path from the firmware to the started system, step by step.</summary>
        Path,

        /// <summary>Every entry in the store, whether or not it is in a menu.</summary>
        Entries,

    }
}
