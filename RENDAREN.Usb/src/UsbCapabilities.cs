/*
 * Decodes a USB BOS descriptor into a capability summary. Parse walks the device capability
 * descriptors that follow the BOS header and sets flags for the types it recognises. It also
 * collects alternate modes with their two-bit states, and hands the bandwidth descriptor to
 * SublinkGbps, which returns the fastest sublink. Unknown descriptors are skipped, and a bad
 * length ends the walk while keeping what was already found.
 */
using System.Buffers.Binary;

namespace RENDAREN.Usb;

/// <summary>Capacità dichiarate da un dispositivo nei Device Capability del BOS USB 3.x.</summary>
/// <param name="SuperSpeed">SuperSpeed Device Capability presente.</param>
/// <param name="SuperSpeedPlusGbps">Banda massima dichiarata dai sublink SuperSpeed+, se presenti.</param>
/// <param name="PowerDelivery">USB Power Delivery Capability presente.</param>
/// <param name="AltModes">Alternate Mode supportate e loro stato.</param>
public sealed record UsbCapabilities(
    bool SuperSpeed,
    int? SuperSpeedPlusGbps,
    bool PowerDelivery,
    IReadOnlyList<UsbAltMode> AltModes)
{
    /// <summary>USB Billboard: espone Alternate Mode.</summary>
    public bool IsBillboard => AltModes.Count > 0;

    /// <summary>Analizza i Device Capability di un BOS. Ignora capability sconosciute o troncate.</summary>
    public static UsbCapabilities? Parse(ReadOnlySpan<byte> bos)
    {
        // Needs at least the five-byte header and the BOS descriptor type in byte 1; anything else
        // yields null rather than an empty result.
        if (bos.Length < 5 || bos[1] != 0x0F)
        {
            return null;
        }

        var superSpeed = false;
        var powerDelivery = false;
        int? gbps = null;
        var altModes = new List<UsbAltMode>();

        // Starts right after the header, whose length is byte 0, and steps by each descriptor's
        // own length: header 5, a 7-byte descriptor at 5, the next at 12.
        for (int offset = bos[0]; offset + 3 <= bos.Length; offset += Math.Max(bos[offset], (byte)3))
        {
            var length = bos[offset];
            // A length under 3 or one running past the buffer stops the walk, since no later
            // offset can be trusted.
            if (length < 3 || offset + length > bos.Length)
            {
                break;
            }

            var capability = bos.Slice(offset, length);
            if (capability[1] != 0x10)
            {
                continue;
            }

            switch (capability[2])
            {
                case 0x03 :
                    superSpeed = true;
                    break;
                case 0x06 :
                    powerDelivery = true;
                    break;
                case 0x0A when length >= 12 :
                    superSpeed = true;
                    gbps = SublinkGbps(capability);
                    break;
                case 0x0D when length >= 44 :
                    var alternateModes = capability[4];
                    // Each mode's 16-bit little-endian identifier sits at 44 + 4 × mode; the
                    // condition stops before one would overrun the descriptor.
                    for (var mode = 0; mode < alternateModes && 44 + mode * 4 + 2 <= length; mode++)
                    {
                        // Two state bits per mode, four modes per byte from byte 8: mode 5 reads
                        // byte 9, shifted right by 2.
                        var state = capability[8 + mode / 4] >> (mode % 4 * 2) & 3;
                        altModes.Add(new UsbAltMode(BinaryPrimitives.ReadUInt16LittleEndian(capability.Slice(44 + mode * 4)), (AltModeState)state));
                    }
                    break;
            }
        }

        return new UsbCapabilities(superSpeed, gbps, powerDelivery, altModes);
    }

    private static int? SublinkGbps(ReadOnlySpan<byte> capability)
    {
        // The low five bits plus one give 1–32 sublink attributes, read from offset 12 until the
        // count or the descriptor's end.
        var sublinks = ((int)BinaryPrimitives.ReadUInt32LittleEndian(capability.Slice(4)) & 0x1F) + 1;
        var fastest = 0;
        for (var index = 0; index < sublinks && 12 + index * 4 + 4 <= capability.Length; index++)
        {
            var attribute = BinaryPrimitives.ReadUInt32LittleEndian(capability.Slice(12 + index * 4));
            var exponent = (int)(attribute >> 4) & 3;
            var mantissa = (int)(attribute >> 16);
            // Mantissa 5000 with exponent 2 gives 5; exponent 3 keeps the mantissa as is; other
            // exponents count as 0, and an all-zero result becomes null.
            var mbps = exponent switch
            {
                2 => mantissa / 1000,
                3 => mantissa,
                _ => 0,
            };
            fastest = Math.Max(fastest, mbps);
        }

        return fastest > 0 ? fastest : null;
    }
}
