// What .NET's WinForms SDK generates for ApplicationConfiguration.Initialize(), for net48.
using System.Windows.Forms;

internal static partial class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
