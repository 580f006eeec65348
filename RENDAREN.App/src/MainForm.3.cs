using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

public partial class MainForm : RendarenChromeForm
{
}
