/*
 * A DataGridView that enables double buffering and attaches GridCopy and GridHeaderLayout at
 * construction.
 */
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public class RendarenDataGridView : DataGridView
{
    public RendarenDataGridView()
    {
        DoubleBuffered = true;
        GridCopy.Attach(this);
        GridHeaderLayout.Attach(this);
    }
}
