using System;
using System.Drawing;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public class RendarenCheckBox : CheckBox
{
    /// <summary>Grows the height to fit the font or a box of at least sixteen logical pixels,
    /// plus the padding and four logical pixels more.</summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var size = base.GetPreferredSize(proposedSize);
        size.Height = Math.Max(size.Height, Math.Max(Font.Height, this.LogicalToDeviceUnits(16)) +
                              Padding.Vertical + this.LogicalToDeviceUnits(4));
        return size;
    }
}
