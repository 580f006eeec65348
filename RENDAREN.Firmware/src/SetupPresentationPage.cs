/*
 * Gives each setup page a fixed integer value, from Main at zero to SaveExit at six.
 */
using RENDAREN.Firmware;

namespace RENDAREN.Firmware
{
    internal enum SetupPresentationPage
    {
        Main = 0,
        Advanced = 1,
        Chipset = 2,
        Security = 3,
        Boot = 4,
        Power = 5,
        SaveExit = 6
    }
}
