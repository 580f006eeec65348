/*
 * A double-buffered ListView that attaches ListCopy to itself when it is constructed.
 */
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public class RendarenListView : ListView
{
    public RendarenListView()
    {
        DoubleBuffered = true;
        ListCopy.Attach(this);
    }
}
