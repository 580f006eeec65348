/*
 * Converts the opcode list from IfrParser into typed IfrElement records and tracks nesting from
 * each opcode's scope bit and from END (0x29) opcodes. The public Decode walks the opcodes in
 * order and hands each payload to the private per-opcode Decode. It raises the depth only after
 * adding a scope opener, so an element carries the depth of its enclosing scope. Inside a scope
 * opened by a GUID opcode carrying BitVarStoreGuid, numeric and one-of bounds are read as 32-bit
 * values. Fields are read little-endian at fixed payload offsets, and a payload too short for them
 * surfaces as InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;
using RENDAREN.Firmware.Core.Hii.Ifr.Model;

namespace RENDAREN.Firmware.Core.Hii.Ifr;

/// <summary>Turns raw IFR opcodes (UEFI spec, chapter "Forms") into typed elements with their scope depth.</summary>
public static class IfrSemanticDecoder
{
    /// <summary>EDKII_IFR_BIT_VARSTORE_GUID: questions inside this GUID opcode address bits, numeric data is 32-bit.</summary>
    public static readonly Guid BitVarStoreGuid = new("82DDD68B-9163-4187-9B27-20A8FD60A71D");

    /// <summary>
    /// Opcodes that are not handled by the switch in the private Decode but appear here become
    /// IfrExpression with this name, and any other opcode becomes IfrUnknownElement. The names
    /// match the operator strings that FirmwareSetupExpressionEvaluator tests for.
    /// </summary>
    private static readonly Dictionary<byte, string> Operators = new()
    {
        [0x12] = "EqIdVal", [0x13] = "EqIdId", [0x14] = "EqIdValList", [0x15] = "And", [0x16] = "Or", [0x17] = "Not",
        [0x20] = "ToLower", [0x21] = "ToUpper", [0x22] = "Map", [0x2A] = "Match", [0x2B] = "Get", [0x2F] = "Equal", [0x30] = "NotEqual",
        [0x31] = "GreaterThan", [0x32] = "GreaterEqual", [0x33] = "LessThan", [0x34] = "LessEqual", [0x35] = "BitwiseAnd",
        [0x36] = "BitwiseOr", [0x37] = "BitwiseNot", [0x38] = "ShiftLeft", [0x39] = "ShiftRight", [0x3A] = "Add", [0x3B] = "Subtract",
        [0x3C] = "Multiply", [0x3D] = "Divide", [0x3E] = "Modulo", [0x3F] = "RuleRef", [0x40] = "QuestionRef1", [0x41] = "QuestionRef2",
        [0x42] = "Uint8", [0x43] = "Uint16", [0x44] = "Uint32", [0x45] = "Uint64", [0x46] = "True", [0x47] = "False", [0x48] = "ToUint",
        [0x49] = "ToString", [0x4A] = "ToBoolean", [0x4B] = "Mid", [0x4C] = "Find", [0x4D] = "Token", [0x4E] = "StringRef1",
        [0x4F] = "StringRef2", [0x50] = "Conditional", [0x51] = "QuestionRef3", [0x52] = "Zero", [0x53] = "One", [0x54] = "Ones",
        [0x55] = "Undefined", [0x56] = "Length", [0x57] = "Dup", [0x58] = "This", [0x59] = "Span", [0x5E] = "Catenate",
        [0x60] = "Security", [0x64] = "Match2",
    };

    public static IReadOnlyList<IfrElement> Decode(IReadOnlyList<IfrOpcode> opcodes)
    {
        var elements = new List<IfrElement>(opcodes.Count);
        var depth = 0;
        // -1 means the decoder is outside any bit-varstore GUID scope. Otherwise the field holds
        // the depth at which that GUID opcode sat, so the END that brings depth back to that value
        // closes the bit scope.
        var bitScopeDepth = -1;
        foreach (var op in opcodes)
        {
            var p = op.Payload;
            if (op.Header.OpCode == 0x29)
            {
                // The clamp keeps a stray END from driving depth negative. The END element gets
                // the same depth as the opener it closes.
                depth = Math.Max(0, depth - 1);
                if (depth == bitScopeDepth) bitScopeDepth = -1;
                elements.Add(new IfrElement(op.Offset, depth, IfrElementType.End));
                continue;
            }
            try
            {
                var element = Decode(op.Offset, depth, op.Header.OpCode, p, bitScopeDepth >= 0);
                // Only the outermost bit-varstore scope is recorded, because a nested one finds
                // bitScopeDepth already set and leaves it alone.
                if (element is IfrGuidElement { Guid: var guid } && guid == BitVarStoreGuid && op.Header.Scope && bitScopeDepth < 0)
                    bitScopeDepth = depth;
                elements.Add(element);
            }
            catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
                // Out-of-range reads from U16, G, Le or direct indexing all mean the payload is
                // shorter than the fields its opcode needs.
                throw new InvalidDataException($"IFR opcode 0x{op.Header.OpCode:X2} at 0x{op.Offset:X} is too short.");
            }
            // Depth rises after the element is added, so children sit one level deeper. For
            // example, a FORM_SET with scope is at depth 0, its FORM is at 1, a question inside
            // the form is at 2, and the two ENDs are at 1 and 0.
            if (op.Header.Scope) depth++;
        }
        return elements;
    }

    /// <summary>
    /// Offsets here are relative to the payload, that is, after the 2-byte opcode header. The bits
    /// flag fixes numeric and one-of bound sizes at 4 bytes.
    /// </summary>
    private static IfrElement Decode(int offset, int depth, byte opcode, byte[] p, bool bits)
    {
        switch (opcode)
        {
            // The form set GUID occupies bytes 0 to 15, followed by the title string id at 16 and
            // the help string id at 18.
            case 0x0E: return new IfrFormSet(offset, depth, G(p, 0), U16(p, 16), U16(p, 18));
            case 0x01: return new IfrForm(offset, depth, U16(p, 0), U16(p, 2));
            // The GUID is at 0, the varstore id at 16 and the size at 18, and the ASCII name runs
            // from 20 up to the first NUL byte.
            case 0x24: return new IfrVarStore(offset, depth, U16(p, 16), Name(p, 20), U16(p, 18), G(p, 0));
            // The EFI varstore puts a 32-bit attributes field at 18, which shifts the size to 22
            // and the name to 24.
            case 0x26: return new IfrVarStoreEfi(offset, depth, U16(p, 16), Name(p, 24), U16(p, 22), G(p, 0), BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(18)));
            case 0x25: return new IfrVarStoreNameValue(offset, depth, U16(p, 0), G(p, 2));
            // The subtitle flags byte is optional and reads as 0 when the payload has only 4
            // bytes.
            case 0x02: return new IfrStatement(offset, depth, IfrElementType.Subtitle, U16(p, 0), U16(p, 2), 0, p.Length > 4 ? p[4] : (byte)0);
            case 0x03: return new IfrStatement(offset, depth, IfrElementType.Text, U16(p, 0), U16(p, 2), U16(p, 4), 0);
            case 0x0D: return new IfrStatement(offset, depth, IfrElementType.ResetButton, U16(p, 0), U16(p, 2), U16(p, 4), 0);
            // Every question shares one header: prompt at 0, help at 2, question id at 4, varstore
            // id at 6, varstore info at 8 and question flags at 10. The opcode's own flags follow
            // at 11.
            case 0x06: return new IfrCheckboxQuestion(offset, depth, U16(p, 4), U16(p, 0), U16(p, 2), U16(p, 6), U16(p, 8), p[10], p[11]);
            case 0x07:
            {
                // The low two bits of the flags pick 1, 2, 4 or 8 bytes. For example, flags 0x02
                // give 4 bytes, so minimum, maximum and step are read at 12, 16 and 20.
                var size = bits ? 4 : 1 << (p[11] & 0x03);
                return new IfrNumericQuestion(offset, depth, U16(p, 4), U16(p, 0), U16(p, 2), U16(p, 6), U16(p, 8), p[10], p[11],
                    Le(p, 12, size), Le(p, 12 + size, size), Le(p, 12 + 2 * size, size));
            }
            case 0x05:
            {
                var size = bits ? 4 : 1 << (p[11] & 0x03);
                // A one-of uses the same bound layout as a numeric question but is returned as an
                // IfrQuestion with the init-only bound properties set.
                return Question(offset, depth, IfrElementType.OneOf, p, p[11]) with
                    { Minimum = Le(p, 12, size), Maximum = Le(p, 12 + size, size), Step = Le(p, 12 + 2 * size, size) };
            }
            // For a string question the min and max sizes are single bytes at 11 and 12, and its
            // flags follow at 13.
            case 0x1C: return Question(offset, depth, IfrElementType.String, p, p[13]) with { MinSize = p[11], MaxSize = p[12] };
            // A password question has 16-bit sizes at 11 and 13 and no flags byte, so 0 is passed
            // as its flags.
            case 0x08: return Question(offset, depth, IfrElementType.Password, p, 0) with { MinSize = U16(p, 11), MaxSize = U16(p, 13) };
            // The maximum container count is at 11 and the flags are at 12.
            case 0x23: return Question(offset, depth, IfrElementType.OrderedList, p, p[12]) with { MaxContainers = p[11] };
            case 0x1A: return Question(offset, depth, IfrElementType.Date, p, p[11]);
            case 0x1B: return Question(offset, depth, IfrElementType.Time, p, p[11]);
            case 0x0C: return Question(offset, depth, IfrElementType.Action, p, 0);
            case 0x0F:
                // Target fields exist only when the payload is long enough: the form id needs 13
                // bytes, the question id 15, the form set GUID 31 and the device path string id
                // 33.
                return new IfrReferenceQuestion(offset, depth, U16(p, 4), U16(p, 0), U16(p, 2), U16(p, 6), U16(p, 8), p[10],
                    p.Length >= 13 ? U16(p, 11) : null, p.Length >= 15 ? U16(p, 13) : null,
                    p.Length >= 31 ? G(p, 15) : null, p.Length >= 33 ? U16(p, 31) : null);
            // The option string id is at 0, the flags at 2 and the value type at 3, and the value
            // bytes start at 4.
            case 0x09: return new IfrOneOfOption(offset, depth, U16(p, 0), p[2], Value(p[3], p, 4));
            // The default id is at 0, the value type at 2 and the value bytes from 3.
            case 0x5B: return new IfrDefault(offset, depth, U16(p, 0), Value(p[2], p, 3));
            case 0x0A: return new IfrCondition(offset, depth, IfrElementType.SuppressIf, 0, null);
            case 0x19: return new IfrCondition(offset, depth, IfrElementType.GrayOutIf, 0, null);
            case 0x1E: return new IfrCondition(offset, depth, IfrElementType.DisableIf, 0, null);
            case 0x11: return new IfrCondition(offset, depth, IfrElementType.InconsistentIf, U16(p, 0), null);
            case 0x10: return new IfrCondition(offset, depth, IfrElementType.NoSubmitIf, U16(p, 0), null);
            // The WarningIf timeout byte is optional and stays null when the payload ends after
            // the message id.
            case 0x63: return new IfrCondition(offset, depth, IfrElementType.WarningIf, U16(p, 0), p.Length > 2 ? p[2] : null);
            // The element's Data is the part of the payload after its 16-byte GUID.
            case 0x5F: return new IfrGuidElement(offset, depth, G(p, 0), p.AsSpan(16).ToArray());
        }
        if (!Operators.TryGetValue(opcode, out var name)) return new IfrUnknownElement(offset, depth, opcode);
        // For EqIdValList, a count at 2 is followed by that many 16-bit values; a count of 3 reads
        // offsets 4, 6 and 8. For Uint8 through Uint64 the width is 1 << (opcode - 0x42), so 0x44
        // reads 4 bytes. For Get, the varstore id is at 0 and its info at 2.
        return opcode switch
        {
            0x12 => new IfrExpression(offset, depth, name, U16(p, 0), U16(p, 2), null),
            0x13 => new IfrExpression(offset, depth, name, U16(p, 0), U16(p, 2), null),
            0x14 => new IfrExpression(offset, depth, name, U16(p, 0), null,
                Enumerable.Range(0, U16(p, 2)).Select(i => (ulong)U16(p, 4 + 2 * i)).ToArray()),
            0x40 => new IfrExpression(offset, depth, name, U16(p, 0), null, null),
            0x42 or 0x43 or 0x44 or 0x45 => new IfrExpression(offset, depth, name, null, Le(p, 0, 1 << (opcode - 0x42)), null),
            0x2B => new IfrExpression(offset, depth, name, null, null, null, U16(p, 0), U16(p, 2)),
            _ => new IfrExpression(offset, depth, name, null, null, null),
        };
    }

    /// <summary>
    /// Reads the shared question header for question kinds that have no record of their own. The
    /// caller supplies the flags because their offset differs per opcode.
    /// </summary>
    private static IfrQuestion Question(int offset, int depth, IfrElementType type, byte[] p, byte flags) =>
        new(offset, depth, type, U16(p, 4), U16(p, 0), U16(p, 2), U16(p, 6), U16(p, 8), p[10], flags);

    /// <summary>
    /// Raw keeps every byte from start onward, empty if start is past the end. The type selects the
    /// width: UInt8/Boolean 1, UInt16/String 2, UInt32/Date 4, UInt64 8, Time 3. Other types get no
    /// number, and neither does a value with too few bytes. For example, type 1 with bytes 0x34
    /// 0x12 gives 0x1234.
    /// </summary>
    private static IfrTypedValue Value(byte type, byte[] p, int start)
    {
        var raw = start < p.Length ? p.AsSpan(start).ToArray() : [];
        int size = type switch { 0 or 4 => 1, 1 or 7 => 2, 2 or 6 => 4, 3 => 8, 5 => 3, _ => 0 };
        return new IfrTypedValue((IfrValueType)type, size > 0 && raw.Length >= size ? Le(raw, 0, size) : null, raw);
    }

    /// <summary>
    /// Slicing two bytes past the end throws ArgumentOutOfRangeException, which the public Decode
    /// turns into InvalidDataException.
    /// </summary>
    private static ushort U16(byte[] p, int at) => BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at, 2));

    /// <summary>
    /// Guid's byte-array constructor reads the first three fields little-endian, which matches the
    /// EFI_GUID layout.
    /// </summary>
    private static Guid G(byte[] p, int at) => new(p.AsSpan(at, 16).ToArray());

    /// <summary>
    /// Builds the value from the highest byte down, so bytes 0x78 0x56 0x34 0x12 with size 4 give
    /// 0x12345678. A read past the end throws IndexOutOfRangeException.
    /// </summary>
    private static ulong Le(byte[] p, int at, int size)
    {
        ulong value = 0;
        for (var i = size - 1; i >= 0; i--) value = (value << 8) | p[at + i];
        return value;
    }

    /// <summary>
    /// Decodes as ASCII up to the first NUL at or after the start, or to the end of the payload
    /// when no NUL is found.
    /// </summary>
    private static string Name(byte[] p, int at)
    {
        var end = Array.IndexOf(p, (byte)0, at);
        return Encoding.ASCII.GetString(p, at, (end < 0 ? p.Length : end) - at);
    }
}
