/*
 * Pairs an alternate-mode SVID with its state and turns both into display text. Known SVIDs get a
 * name, and any other SVID shows as four uppercase hex digits: 0x1234 becomes "SVID 1234".
 */
namespace RENDAREN.Usb;

/// <summary>Ein alternativer USB-C-Modus (zum Beispiel DisplayPort oder Thunderbolt) mit seinem Zustand.</summary>
public sealed record UsbAltMode(ushort Svid, AltModeState State)
{
    public const ushort DisplayPort = 0xFF01;
    public const ushort Thunderbolt = 0x8087;

    /// <summary>Lesbarer Name, sobald die Kennung bekannt ist.</summary>
    public string Name => Svid switch
    {
        DisplayPort => "DisplayPort",
        Thunderbolt => "Thunderbolt",
        _ => $"SVID {Svid:X4}",
    };

    /// <summary>
    /// Any state not listed here falls back to the error text.
    /// </summary>
    public string StateText => State switch
    {
        AltModeState.Active => Strings.AltMode_Active,
        AltModeState.Failed => Strings.AltMode_Failed,
        AltModeState.NotAttempted => Strings.AltMode_NotAttempted,
        _ => Strings.AltMode_Error,
    };
}
