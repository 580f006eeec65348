using System.Windows.Forms;

namespace RENDAREN.UI.WinForms;

/// <summary>A standalone RENDAREN application form: the custom, theme-aware title bar, always visible.</summary>
public class RendarenStandaloneForm : RendarenChromeForm
{
    public RendarenStandaloneForm() => InitializeRendarenChrome();
}
