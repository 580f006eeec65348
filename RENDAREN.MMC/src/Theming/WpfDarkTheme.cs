using System.Runtime.CompilerServices;

namespace RENDAREN.MMC.Theming;

/// <summary>
/// Dark colours for WPF content that snap-ins host in an ElementHost: the content's system brushes (window, control
/// and their text) take the theme's colours, and Restore gives the content back its own. WPF runs only on Windows.
/// </summary>
internal static class WpfDarkTheme
{
    /// <summary>The resource keys set per content, so that Restore removes only those.</summary>
    private static readonly ConditionalWeakTable<object, List<object>> Applied = new();

    public static void Apply(Control host)
    {
        if (OperatingSystem.IsWindows()) SetBrushes(host, true);
    }

    public static void Restore(Control host)
    {
        if (OperatingSystem.IsWindows()) SetBrushes(host, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetBrushes(Control host, bool dark)
    {
        if (host.GetType().GetProperty("Child")?.GetValue(host) is not System.Windows.FrameworkElement content) return;
        var applied = Applied.GetOrCreateValue(content);
        foreach (var key in applied) content.Resources.Remove(key);
        applied.Clear();
        if (!dark) return;
        (object Key, Color Color)[] brushes =
        [
            (System.Windows.SystemColors.WindowBrushKey, AppTheme.Window), (System.Windows.SystemColors.WindowTextBrushKey, AppTheme.WindowText),
            (System.Windows.SystemColors.ControlBrushKey, AppTheme.Control), (System.Windows.SystemColors.ControlTextBrushKey, AppTheme.ControlText),
            (System.Windows.SystemColors.GrayTextBrushKey, AppTheme.GrayText),
        ];
        foreach (var (key, color) in brushes)
        {
            if (content.Resources.Contains(key)) continue;   // the content's own brush stays
            content.Resources[key] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            applied.Add(key);
        }
    }
}
