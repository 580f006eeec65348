namespace RENDAREN.Crash;

/// <summary>
///     A stack frame.
/// </summary>
/// <param name="Number">The frame number.</param>
/// <param name="StackAddress">The stack pointer.</param>
/// <param name="ReturnAddress">The return address.</param>
/// <param name="CallSite">The call site.</param>
public sealed record StackFrame(string Number, string StackAddress, string ReturnAddress, string CallSite);

/// <summary>
///     A loaded module.
/// </summary>
/// <param name="Name">The file name.</param>
/// <param name="Start">The base address.</param>
/// <param name="End">The end address.</param>
/// <param name="Symbols">The symbol status.</param>
/// <param name="Evidence">The evidence text.</param>
/// <param name="Kind">The evidence kind.</param>
public sealed record CrashModule(string Name, ulong Start, ulong End, string Symbols, string Evidence,
    ModuleEvidence Kind = ModuleEvidence.Loaded)
{
    /// <summary>
    ///     The start address.
    /// </summary>
    public string StartAddress => $"0x{this.Start:X16}";

    /// <summary>
    ///     The end address.
    /// </summary>
    public string EndAddress => $"0x{this.End:X16}";
}

/// <summary>
///     A disassembled instruction.
/// </summary>
/// <param name="Address">The address.</param>
/// <param name="Bytes">The bytes.</param>
/// <param name="Assembly">The disassembly.</param>
public sealed record Instruction(string Address, string Bytes, string Assembly);
