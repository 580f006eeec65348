/*
 * Builds the HII test input byte by byte. Bytes packs typed fields, Op frames them as IFR opcodes
 * and Q as question headers, and Forms and Strings assemble the forms and string package bodies.
 * Package and PackageStream then frame those bodies into one package stream. The builder methods
 * return a new array on each call.
 */
using System.Text;

namespace RENDAREN.Firmware.Core.Tests;

/// <summary>Builds the test's HII package list: an en-US string package and a forms package (UEFI layouts).</summary>
internal static class HiiInput
{
    public static readonly Guid FormSetGuid = new("11111111-2222-3333-4444-555555555555");
    public static readonly Guid SetupGuid = new("EC87D643-EBA4-4BB5-A1E5-3F3E36B20DA9");
    public static readonly Guid ExtraGuid = new("0A0B0C0D-0E0F-1011-1213-141516171819");

    public static readonly string[] Texts = ["Main Set", "Set help", "Main", "Overview", "Boot Mode", "Boot help", "Off", "On", "Fast Boot",
        "Timeout", "Owner", "Order", "Date", "Advanced", "Advanced Form", "Info"];

    // Fields: int = UINT16, byte, uint, ulong, Guid, string = CHAR8 with terminator, byte[] as is.
    public static byte[] Bytes(params object[] fields) => fields.SelectMany(f => f switch
    {
        int v => BitConverter.GetBytes((ushort)v), byte v => [v], uint v => BitConverter.GetBytes(v), ulong v => BitConverter.GetBytes(v),
        Guid v => v.ToByteArray(), string v => Encoding.ASCII.GetBytes(v + "\0"), byte[] v => v, _ => throw new ArgumentException(f.ToString()),
    }).ToArray();

    /// <summary>
    /// Byte two is the total length including the 2-byte header, and bit 7 is the scope flag, so
    /// End is [0x29, 0x02]. Bodies must stay under 126 bytes to keep the length out of bit 7.
    /// </summary>
    public static byte[] Op(byte code, bool scope, params object[] fields)
    {
        var body = Bytes(fields);
        return [code, (byte)((body.Length + 2) | (scope ? 0x80 : 0)), .. body];
    }

    // EFI_IFR_QUESTION_HEADER: prompt, help, question id, varstore id, varstore info, flags.
    internal static byte[] Q(int prompt, int id, int store, int info, int help = 0) => Bytes(prompt, help, id, store, info, (byte)0);

    internal static readonly byte[] End = Op(0x29, false);

    /// <summary>
    /// Varstore 1, "Setup", holds questions 0x10 to 0x13 at offsets 0, 1, 2 (two bytes) and 4;
    /// questions 0x14 and 0x15 use varstore 2 at offsets 0 and 4. Each scoped opcode is closed by
    /// an End, and the tests index into this order.
    /// </summary>
    public static byte[] Forms() => [
        .. Op(0x0E, true, FormSetGuid, 1, 2, (byte)0),
        .. Op(0x5C, false, 0, 0),                                     // DEFAULTSTORE (not modelled)
        .. Op(0x24, false, SetupGuid, 1, 16, "Setup"),
        .. Op(0x26, false, ExtraGuid, 2, 7u, 8, "Extra"),
        .. Op(0x25, false, 3, SetupGuid),
        .. Op(0x01, true, 1, 3),
        .. Op(0x02, false, 4, 0, (byte)0),
        .. Op(0x05, true, Q(5, 0x10, 1, 0, 6), (byte)0x00, (byte)0, (byte)1, (byte)0),   // ONE_OF, 8-bit
        .. Op(0x09, false, 7, (byte)0, (byte)0, (byte)0),
        .. Op(0x09, false, 8, (byte)0, (byte)0, (byte)1),
        .. Op(0x5B, false, 0, (byte)0, (byte)1),                      // standard default = On
        .. End,
        .. Op(0x06, false, Q(9, 0x11, 1, 1), (byte)0),                // CHECKBOX
        .. Op(0x0A, true),                                            // SUPPRESS_IF q0x10 == 1
        .. Op(0x12, false, 0x10, 1),
        .. Op(0x07, false, Q(10, 0x12, 1, 2), (byte)0x01, 1, 100, 1), // NUMERIC, 16-bit
        .. End,
        .. Op(0x19, true),                                            // GRAY_OUT_IF NOT(q0x11 == 0)
        .. Op(0x12, false, 0x11, 0), .. Op(0x17, false),
        .. Op(0x1C, false, Q(11, 0x13, 1, 4), (byte)1, (byte)4, (byte)0),    // STRING
        .. End,
        .. Op(0x23, true, Q(12, 0x14, 2, 0), (byte)3, (byte)1),       // ORDERED_LIST, unique
        .. Op(0x09, false, 7, (byte)0, (byte)0, (byte)1),
        .. Op(0x09, false, 8, (byte)0, (byte)0, (byte)2),
        .. End,
        .. Op(0x1A, false, Q(13, 0x15, 2, 4), (byte)0),               // DATE
        .. Op(0x0A, true),                                            // SUPPRESS_IF q0x11 == 0 OR q0x16 == 1
        .. Op(0x12, false, 0x11, 0), .. Op(0x12, false, 0x16, 1), .. Op(0x16, false),
        .. Op(0x0F, false, Q(14, 0x17, 0, 0), 2),                     // REF to form 2
        .. End,
        .. End,
        .. Op(0x01, true, 2, 15),
        .. Op(0x03, false, 16, 0, 20),                                // TEXT, TextTwo = duplicated string 20
        .. End,
        .. End];

    public static byte[] Strings()
    {
        // Each text becomes a 0x14 block with its UTF-16 string and terminator, so ids run from 1
        // to 16 in Texts order.
        var blocks = Texts.SelectMany(t => (byte[])[0x14, .. Encoding.Unicode.GetBytes(t + "\0")])
            .Concat<byte>([0x22, 3, 0x20, 5, 0, 0x00]).ToArray();      // SKIP1 3 (ids 17-19), DUPLICATE of 5 (id 20), END
        // 52 is the 4-byte package header plus the 48 bytes written here before the blocks: two
        // 32-bit fields, 34 zero bytes, and "en-US" with its terminator.
        return Bytes(52u, 52u, new byte[34], "en-US", blocks);
    }

    /// <summary>
    /// The low 24 bits hold the length including this 4-byte word, and the top byte holds the type,
    /// so an empty 0xDF package is one word of value 4 | 0xDF &lt;&lt; 24.
    /// </summary>
    public static byte[] Package(byte type, byte[] body) => [.. BitConverter.GetBytes((uint)(body.Length + 4) | ((uint)type << 24)), .. body];

    public static byte[] PackageStream() => [.. Package(0x04, Strings()), .. Package(0x02, Forms()), .. Package(0xDF, [])];
}
