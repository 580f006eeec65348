using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Windows;

public interface IAmiGenericSmmTransport : IDisposable
{
    ushort Port { get; }
    AmiGenericDriverAllocation Allocate(int size);
    void Free(ulong virtualAddress);
    void WriteMemory(ulong virtualAddress, ReadOnlySpan<byte> data);
    byte[] ReadMemory(ulong virtualAddress, int count);
    AmiGenericSmiResponse Invoke(byte softwareSmiNumber, AmiSmiRegisterState registers);
}
