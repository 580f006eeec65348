// .NET Core WinForms members that Mono's System.Windows.Forms lacks and that the code calls.
// Add a member only when a line of the project's own code calls it.
using System.Windows.Forms;

internal static class RendarenWinFormsCompat
{
    extension(Control control)
    {
        public int DeviceDpi
        {
            get
            {
                using var graphics = control.CreateGraphics();
                return (int)Math.Round(graphics.DpiX);
            }
        }

        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * control.DeviceDpi / 96.0);
    }
}
