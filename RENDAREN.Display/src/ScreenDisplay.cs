namespace RENDAREN.Display;

/// <summary>The display backend of this machine: the Windows display configuration, else the screens the WinForms runtime reports.</summary>
internal static class LocalDisplay
{
    public static IDisplayBackend Create() => OperatingSystem.IsWindows() ? new NativeDisplay() : new ScreenDisplay();
}

/// <summary>
/// Stand-in for the display device where there is no Windows display configuration (Linux, Mono):
/// reads the screens that System.Windows.Forms.Screen reports (their bounds, depth and which is
/// primary; refresh rate and scale are unknown) and changes nothing, so the state is read-only.
/// </summary>
internal sealed class ScreenDisplay : IDisplayBackend
{
    public DisplayState Read() => new(Screen.AllScreens.Select((screen, index) => new DisplayMonitor(
        screen.DeviceName, screen.DeviceName, screen.DeviceName, index + 1, screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height,
        0, screen.BitsPerPixel, 0, screen.Primary, 0, [new DisplayMode(screen.Bounds.Width, screen.Bounds.Height, 0, screen.BitsPerPixel)])).ToArray(),
        false, "Unavailable");

    public object CaptureRestorePoint() => throw new PlatformNotSupportedException();

    public void Preview(DisplayChange change) => throw new PlatformNotSupportedException();

    public void Commit() => throw new PlatformNotSupportedException();

    public void Restore(object restorePoint) => throw new PlatformNotSupportedException();
}
