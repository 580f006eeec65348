/*
 * Maps a USB tree node to a device kind and draws that kind's icon. Controllers and hubs are
 * decided by node kind alone. For every other node, the lower-cased classes and services of the
 * node and all its descendants go into one set, and a fixed chain of checks runs over it; the
 * first match wins. Draw turns the kind into a shared string id with SharedId and hands drawing to
 * the WinForms icon renderer.
 */
using System.Drawing;

namespace RENDAREN.Usb;

/// <summary>Schlüsselt ein Gerät anhand von Klasse/Dienst/Bezeichnung seiner selbst und seiner Kinder-Knoten
/// auf eine Geräteart auf.</summary>
internal static class DeviceIcons
{
    /// <summary>Ermittelt die Geräteart aus den Geräteklassen/-diensten (in Kleinbuchstaben) des Knotens und seiner Nachfahren.</summary>
    public static DeviceKind KindOf(UsbNode node)
    {
        if (node.Kind is UsbNodeKind.HostController or UsbNodeKind.RootHub)
        {
            return DeviceKind.Controller;
        }

        if (node.Kind == UsbNodeKind.Hub)
        {
            return DeviceKind.Hub;
        }

        // Collecting from the whole subtree lets a composite device be classified by its child
        // functions. Null classes and services are dropped, and lower-casing makes every later
        // lookup case-insensitive. If nothing is left, the set is empty and only the description
        // check can still pick a kind before Generic.
        var tokens = new HashSet<string>(node.DescendantsAndSelf()
            .SelectMany(n => new[] { n.DeviceClass, n.Service })
            .Where(t => t is not null)
            .Select(t => t!.ToLowerInvariant()));

        // Check order sets priority. A device with both kbdhid and mouhid children becomes
        // Keyboard, and a camera with a usbaudio child becomes Camera, because those checks run
        // first.
        if (tokens.Contains("bluetooth") || tokens.Contains("bthusb"))
        {
            return DeviceKind.Bluetooth;
        }

        if (tokens.Contains("keyboard") || tokens.Contains("kbdhid"))
        {
            return DeviceKind.Keyboard;
        }

        if (tokens.Contains("mouse") || tokens.Contains("mouhid"))
        {
            return DeviceKind.Mouse;
        }

        if (tokens.Contains("camera") || tokens.Contains("image") || tokens.Contains("usbvideo"))
        {
            return DeviceKind.Camera;
        }

        if (tokens.Contains("wpd"))
        {
            return DeviceKind.Phone;
        }

        // Overlaps is true as soon as the set shares any one of these entries with the list.
        if (tokens.Overlaps(["diskdrive", "usbstor", "uaspstor", "volume", "cdrom", "scsiadapter"]))
        {
            return DeviceKind.Storage;
        }

        if (tokens.Overlaps(["media", "audioendpoint", "usbaudio", "usbaudio2"]))
        {
            return DeviceKind.Audio;
        }

        if (tokens.Contains("net"))
        {
            return DeviceKind.Network;
        }

        if (tokens.Contains("printer") || tokens.Contains("usbprint"))
        {
            return DeviceKind.Printer;
        }

        if (tokens.Contains("smartcardreader"))
        {
            return DeviceKind.SmartCard;
        }

        if (tokens.Contains("biometric"))
        {
            return DeviceKind.Fingerprint;
        }

        if (tokens.Contains("ports") || tokens.Contains("usbser"))
        {
            return DeviceKind.Serial;
        }

        // Descriptions are free text and not part of the token set, so they are searched
        // separately for a substring, ignoring case. A null description gives null, which does not
        // equal true, so that node is skipped.
        if (node.DescendantsAndSelf().Any(n => n.Description?.Contains("touch screen", StringComparison.OrdinalIgnoreCase) == true ||
                                               n.Description?.Contains("touchscreen", StringComparison.OrdinalIgnoreCase) == true))
        {
            return DeviceKind.Touch;
        }

        // hidclass is checked last, so only HID devices that matched no more specific kind become
        // Input.
        return tokens.Contains("hidclass") ? DeviceKind.Input : DeviceKind.Generic;
    }

    /// <summary>Zeichnet das Symbol einer Geräteart in den angegebenen (quadratischen) Bereich.</summary>
    public static void Draw(Graphics g, DeviceKind kind, Rectangle r, Color color, Color background)
    {
        // USBEVA-Gerätearten → die Kernzeichen-IDs des gemeinsamen Glyphenvokabulars abbilden.
        RENDAREN.UI.WinForms.DeviceIcons.Draw(g, SharedId(kind), r, color, background);
    }

    /// <summary>USBEVA-Gerätearte → dieselbe Geräteart in der Kernzeichen-Skala.</summary>
    public static string SharedId(DeviceKind kind) => kind switch
    {
        DeviceKind.Controller => "chip",
        DeviceKind.Hub => "hub",
        DeviceKind.Keyboard => "keyboard",
        DeviceKind.Mouse => "mouse",
        DeviceKind.Input => "gamepad",
        DeviceKind.Storage => "storage",
        DeviceKind.Phone => "phone",
        DeviceKind.Camera => "camera",
        DeviceKind.Audio => "headphones",
        DeviceKind.Network => "network-adapter",
        DeviceKind.Bluetooth => "bluetooth",
        DeviceKind.Serial => "serial",
        DeviceKind.Printer => "printer",
        DeviceKind.SmartCard => "smartcard",
        DeviceKind.Fingerprint => "fingerprint",
        DeviceKind.Touch => "touch",
        _ => "usb",
    };
}
