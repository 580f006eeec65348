/*
 * Builds a CpuNativeInfo snapshot of the running processor. On x86 it reads CPUID leaves to get
 * the vendor, brand string, family, model, stepping and a comma-separated feature list. On ARM64
 * it tests the runtime's intrinsic support flags, and on other architectures it returns only the
 * architecture name. Ascii and Add turn register values into bytes, low byte first, so register
 * order becomes character order. Each call reads the hardware again, and no state is kept between
 * calls.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Text;

namespace RENDAREN.MSInfo;

/// <summary>Native processor identification.</summary>
internal sealed record CpuNativeInfo(
    string Architecture, string Vendor, string Brand, string Socket,
    int? Family, int? Model, int? Stepping, string Instructions);

/// <summary>Reads CPUID on x86 and documented ARM64 features.</summary>
internal static class CpuNative
{
    public static CpuNativeInfo Read()
    {
        // CpuId can only be used when X86Base is supported, and testing it first means an x86
        // process never reaches the ARM64 branch.
        if (X86Base.IsSupported) return ReadX86();
        if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64) return ReadArm64();

        return new CpuNativeInfo(
            RuntimeInformation.ProcessArchitecture.ToString(), "", "", "",
            null, null, null, Strings.NotAvailable);
    }

    private static CpuNativeInfo ReadX86()
    {
        // Leaf 0 holds the vendor text in EBX, EDX, ECX order, which is why Ascii gets them in
        // that order; its EAX is the highest standard leaf, checked before leaf 7 is read.
        var leaf0 = X86Base.CpuId(0, 0);
        var vendor = Ascii(leaf0.Ebx, leaf0.Edx, leaf0.Ecx);
        var leaf1 = X86Base.CpuId(1, 0);

        // Example: EAX 0x000306C3 gives stepping 3, base model 12, base family 6 and extended
        // model 3, so family is 6 and model is (3 << 4) + 12 = 60. EAX 0x00A20F10 has base family
        // 15, so family is 15 + 10 = 25 and model is (2 << 4) + 1 = 33.
        var stepping = leaf1.Eax & 0xF;
        var baseModel = (leaf1.Eax >> 4) & 0xF;
        var baseFamily = (leaf1.Eax >> 8) & 0xF;
        var extendedModel = (leaf1.Eax >> 16) & 0xF;
        var extendedFamily = (leaf1.Eax >> 20) & 0xFF;
        var family = baseFamily == 0xF ? baseFamily + extendedFamily : baseFamily;
        var model = baseFamily is 6 or 15 ? (extendedModel << 4) + baseModel : baseModel;

        // Extended leaves start at 0x80000000, so the highest one is cast to uint; as an int it
        // would be negative and every comparison below would fail.
        var max = unchecked((uint)X86Base.CpuId(unchecked((int)0x80000000), 0).Eax);
        var brand = "";
        if (max >= 0x80000004U)
        {
            // Three leaves of four registers of four bytes give 48 bytes; trailing NULs and
            // padding spaces are trimmed.
            var bytes = new List<byte>(48);
            for (uint leaf = 0x80000002U; leaf <= 0x80000004U; leaf++)
            {
                var values = X86Base.CpuId(unchecked((int)leaf), 0);
                Add(bytes, values.Eax); Add(bytes, values.Ebx);
                Add(bytes, values.Ecx); Add(bytes, values.Edx);
            }
            brand = Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\0', ' ');
        }

        var features = new List<string>();
        void AddIf(bool yes, string name) { if (yes) features.Add(name); }
        var ecx = leaf1.Ecx;
        var edx = leaf1.Edx;
        // Features are listed in the order they are checked, not in bit order.
        AddIf((edx & (1 << 23)) != 0, "MMX");
        AddIf((edx & (1 << 25)) != 0, "SSE");
        AddIf((edx & (1 << 26)) != 0, "SSE2");
        AddIf((ecx & (1 << 0)) != 0, "SSE3");
        AddIf((ecx & (1 << 9)) != 0, "SSSE3");
        AddIf((ecx & (1 << 19)) != 0, "SSE4.1");
        AddIf((ecx & (1 << 20)) != 0, "SSE4.2");
        AddIf((ecx & (1 << 25)) != 0, "AES");
        AddIf((ecx & (1 << 12)) != 0, "FMA");
        AddIf((ecx & (1 << 28)) != 0, "AVX");
        if (unchecked((uint)leaf0.Eax) >= 7)
        {
            var leaf7 = X86Base.CpuId(7, 0);
            AddIf((leaf7.Ebx & (1 << 3)) != 0, "BMI1");
            AddIf((leaf7.Ebx & (1 << 5)) != 0, "AVX2");
            AddIf((leaf7.Ebx & (1 << 8)) != 0, "BMI2");
            AddIf((leaf7.Ebx & (1 << 16)) != 0, "AVX-512F");
            AddIf((leaf7.Ebx & (1 << 18)) != 0, "RDSEED");
            AddIf((leaf7.Ebx & (1 << 29)) != 0, "SHA");
        }
        if (max >= 0x80000001)
        {
            var extended = X86Base.CpuId(unchecked((int)0x80000001), 0);
            AddIf((extended.Edx & (1 << 29)) != 0, "x86-64");
            AddIf((extended.Ecx & (1 << 5)) != 0, "ABM");
        }

        var socket = GuessSocket(vendor, family, model, brand);
        return new CpuNativeInfo(
            Environment.Is64BitProcess ? "x86-64" : "x86", vendor, brand,
            socket, family, model, stepping, string.Join(", ", features));
    }

    private static CpuNativeInfo ReadArm64()
    {
        var features = new List<string>();
        void AddIf(bool yes, string name) { if (yes) features.Add(name); }
        AddIf(AdvSimd.IsSupported, "AdvSIMD/NEON");
        AddIf(System.Runtime.Intrinsics.Arm.Aes.IsSupported, "AES");
        AddIf(Crc32.IsSupported, "CRC32");
        AddIf(Sha1.IsSupported, "SHA1");
        AddIf(Sha256.IsSupported, "SHA256");
        AddIf(Dp.IsSupported, "DotProd");
        AddIf(Rdm.IsSupported, "RDM");
        return new CpuNativeInfo("ARM64", "", "", "", null, null, null, string.Join(", ", features));
    }

    /// <summary>
    /// Returns a socket only for AMD family 15 with an Athlon 64 X2 brand, matched
    /// case-insensitively; every other processor gets "".
    /// </summary>
    private static string GuessSocket(string vendor, int family, int model, string brand)
    {
        if (vendor == "AuthenticAMD" && family == 15 &&
            (brand.Contains("Athlon(tm) 64 X2", StringComparison.OrdinalIgnoreCase) ||
             brand.Contains("Athlon 64 X2", StringComparison.OrdinalIgnoreCase)))
        {
            return "Socket AM2 (940)";
        }
        return "";
    }

    /// <summary>
    /// The trailing NUL trim lets shorter register contents end cleanly without leaving control
    /// characters in the string.
    /// </summary>
    private static string Ascii(params int[] values)
    {
        var bytes = new List<byte>(values.Length * 4);
        foreach (var value in values) Add(bytes, value);
        return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\0');
    }

    /// <summary>
    /// Example: 0x44434241 appends the bytes 0x41, 0x42, 0x43, 0x44 in that order.
    /// </summary>
    private static void Add(List<byte> bytes, int value)
    {
        bytes.Add((byte)value);
        bytes.Add((byte)(value >> 8));
        bytes.Add((byte)(value >> 16));
        bytes.Add((byte)(value >> 24));
    }
}
