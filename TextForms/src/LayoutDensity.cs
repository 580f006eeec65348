namespace TextForms;

/// <summary>
/// Controls whether exact WinForms layouts may adapt to the terminal client area.
/// </summary>
public enum LayoutDensity
{
    /// <summary>
    /// Fill at least 80x25 when the terminal is larger; never compact an already larger design.
    /// </summary>
    Auto,

    /// <summary>
    /// Uniformly compress the external layout bounds to fit within the terminal.
    /// </summary>
    Compact,

    /// <summary>
    /// Always fill at least the standard 80x25 baseline, including on larger terminals.
    /// </summary>
    Roomy,
}
