using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WindowsUpdate;

// RendarenDateTimePicker (RENDAREN.UI.WinForms) lacks the ApplyPalette that UpdateScheduleDialog calls.
internal static class DateTimePickerPalette
{
    public static void ApplyPalette(this RendarenDateTimePicker picker, ThemePalette palette)
    {
        picker.BackColor = picker.CalendarMonthBackground = palette.Surface;
        picker.ForeColor = picker.CalendarForeColor = palette.Text;
    }
}
