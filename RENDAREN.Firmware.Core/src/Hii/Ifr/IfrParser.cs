/*
 * Splits a flat IFR opcode stream into raw opcodes without tracking nesting. Byte 0 of each opcode
 * is the opcode number, and byte 1 holds a 7-bit length, which counts the 2-byte header, plus the
 * scope flag in its top bit.
 */
namespace RENDAREN.Firmware.Core.Hii.Ifr;

public sealed record IfrOpcodeHeader(byte OpCode, int Length, bool Scope);

/// <summary>One raw IFR opcode; <see cref="Payload"/> is the opcode without its 2-byte EFI_IFR_OP_HEADER.</summary>
public sealed record IfrOpcode(int Offset, IfrOpcodeHeader Header, byte[] Payload);

public static class IfrParser
{
    public static IReadOnlyList<IfrOpcode> Parse(ReadOnlySpan<byte> data)
    {
        var opcodes = new List<IfrOpcode>();
        for (var offset = 0; offset < data.Length;)
        {
            if (data.Length - offset < 2) throw new InvalidDataException($"Truncated IFR opcode at 0x{offset:X}.");
            int length = data[offset + 1] & 0x7F;
            // A length under 2 would not advance the offset. For example, the header bytes 0x0E
            // 0xA6 give a length of 0x26 (38) with scope set.
            if (length < 2 || length > data.Length - offset)
                throw new InvalidDataException($"IFR opcode 0x{data[offset]:X2} at 0x{offset:X} has an invalid length {length}.");
            opcodes.Add(new IfrOpcode(offset, new IfrOpcodeHeader(data[offset], length, (data[offset + 1] & 0x80) != 0),
                data.Slice(offset + 2, length - 2).ToArray()));
            offset += length;
        }
        return opcodes;
    }
}
