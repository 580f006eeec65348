using RENDAREN.UI.WinForms;

namespace RENDAREN.Firmware;

public sealed partial class RetroSetupView : UserControl, IPaletteAware
{
}
