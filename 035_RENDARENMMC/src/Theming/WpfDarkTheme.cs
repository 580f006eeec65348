namespace RENDAREN.MMC.Theming;

/// <summary>
/// Dark colours for WPF content that snap-ins host in an ElementHost. WPF runs only on Windows; this stand-in
/// leaves the content's own colours in place.
/// </summary>
internal static class WpfDarkTheme
{
    public static void Apply(Control host) => Hosting.SnapInDiagnostics.Trace($"WpfDarkTheme.Apply({host.Name}): not applied");

    public static void Restore(Control host) { }
}
