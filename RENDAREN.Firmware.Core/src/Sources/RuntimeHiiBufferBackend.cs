/*
 * Backs an HII buffer field with the EFI variable its varstore names. Read goes through the shared
 * UefiVariableProbe cache and extracts the field. Write is a compare-and-set: it forgets the
 * cached copy, re-reads, checks the expected value, patches a copy of the bytes and writes the
 * whole variable back. TryResolveBackend offers this route only when the field reads.
 */
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Core.Sources;

/// <summary>Reads and writes an HII buffer field directly in the EFI variable its varstore names.</summary>
public sealed class RuntimeHiiBufferBackend(IUefiVariableAccess access, UefiVariableProbe probe) : IHiiBufferBackend, IHiiBufferBackendResolution
{
    public string Name => "UEFI runtime variable";

    public HiiBufferBackendReadResult Read(HiiBufferTarget target)
    {
        if (string.IsNullOrEmpty(target.StoreName)) return new(false, null, $"{HiiBufferWriteJournal.Describe(target)}: the varstore names no variable.");
        var read = probe.Get(target.StoreName!, target.StoreGuid);
        if (!read.Available) return new(false, null, $"{target.StoreName}: {read.Describe()}");
        // Fits is checked first, so a field past the variable's end becomes a failed read that
        // names the variable's length.
        return VariableField.Fits(read.Data!, target.Offset, target.Width)
            ? new(true, VariableField.Read(read.Data!, target.Offset, target.Width, target.BitOffset, target.BitWidth), $"{target.StoreName}: {read.Describe()}")
            : new(false, null, $"{HiiBufferWriteJournal.Describe(target)} lies outside {target.StoreName} ({read.Data!.Length} bytes).");
    }

    public HiiBufferBackendWriteResult Write(HiiBufferTarget target, ulong expectedValue, ulong newValue)
    {
        if (string.IsNullOrEmpty(target.StoreName)) return new(false, "The varstore names no variable.");
        // Dropping the cached copy makes the expected-value check use the variable's current
        // contents.
        probe.Forget(target.StoreName!, target.StoreGuid);
        var read = Read(target);
        if (!read.Available) return new(false, read.Detail);
        if (read.Value != expectedValue) return new(false, $"{target.StoreName} holds {read.Value}, not the expected {expectedValue}.");
        var current = probe.Get(target.StoreName!, target.StoreGuid);
        // Get returns the entry cached by the Read just above. Cloning keeps that cached array
        // unchanged while the field is patched.
        var data = (byte[])current.Data!.Clone();
        VariableField.Write(data, target.Offset, target.Width, target.BitOffset, target.BitWidth, newValue);
        // The attributes are kept from the read, or 7 is used when none were reported.
        var result = access.Write(target.StoreName!, target.StoreGuid, data, current.Attributes.GetValueOrDefault(7));
        // The entry is forgotten again, whether the write succeeded or not, so the next read
        // fetches the runtime's value.
        probe.Forget(target.StoreName!, target.StoreGuid);
        return new(result.Success, result.Success ? $"{target.StoreName} written." : $"error {result.NativeError}: {WindowsUefiRuntime.DescribeError(result.NativeError)}");
    }

    public bool TryResolveBackend(HiiBufferTarget target, out SettingBackendResolution? resolution)
    {
        resolution = Read(target).Available
            ? new SettingBackendResolution(SettingBackendRoute.HiiSetup, Name, $"{target.StoreName}-{target.StoreGuid}", "EFI variable named by the varstore.")
            : null;
        return resolution is not null;
    }
}
