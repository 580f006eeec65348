using System.Runtime.InteropServices;

namespace RENDAREN.App.Hosting;

/// <summary>EVENT_DESCRIPTOR as LegacyEventProvider writes it; ADAC's event descriptors are pointed here (DsacCompatibility).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct LegacyEventDescriptor(int id, byte version, byte channel, byte level, byte opcode, int task, long keywords)
{
    private readonly ushort id = (ushort)id;
    private readonly byte version = version, channel = channel;
    public readonly byte Level = level;
    private readonly byte opcode = opcode;
    private readonly ushort task = (ushort)task;
    public readonly long Keywords = keywords;
}
