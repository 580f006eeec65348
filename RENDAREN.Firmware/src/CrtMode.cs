/*
 * Color modes for CrtFilter; saved settings store the mode as its number, so the values are fixed.
 */
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.Firmware
{
    public enum CrtMode
    {
        ColorApertureGrille = 0,
        GreenPhosphor = 1,
        AmberPhosphor = 2,
        CompositeNtsc = 3,
        C64Color = 4,
        GameBoy = 5,
        ArcadeDotMatrix = 6,
        VgaTextMode = 7
    }
}
