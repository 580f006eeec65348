using RENDAREN.UI.WinForms;

namespace RENDAREN.WinGet;

partial class PackageView
{
    /// <summary>
    /// Adapts the package manager to the host shell without nesting another
    /// document title inside the active document tab.
    /// </summary>
    public void UseEmbeddedLayout()
    {
        layout.SuspendLayout();
        heading.Visible = false;
        layout.RowStyles[0].SizeType = SizeType.Absolute;
        layout.RowStyles[0].Height = 0F;
        status.AutoSize = true;
        layout.RowStyles[1].SizeType = SizeType.AutoSize;
        layout.ResumeLayout(true);
    }
}
