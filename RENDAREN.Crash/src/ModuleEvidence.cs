/*
 * Tags how a module relates to a crash; the last two members alias the first two.
 */
namespace RENDAREN.Crash;

public enum ModuleEvidence
{
    ExceptionAddress,
    InstructionPointer,
    StackAddress,
    Loaded,
    TriggerModule = ExceptionAddress,
    FaultingAddress = InstructionPointer,
}
