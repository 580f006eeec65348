/*
 * Handles boot-manager variable writes by changing BCD store elements instead of firmware
 * variables. Only BootNext and BootOrder writes and BootNext deletes are carried out. Each
 * Boot#### number is resolved by reading that variable, decoding its description and finding
 * exactly one BCD firmware-application entry with the same description. Names that
 * UefiBootManagerOwnership.Owns rejects fail with ErrorInvalidFunction, other owned names with
 * ErrorNotSupported. Any exception is caught and also reported as ErrorInvalidFunction instead of
 * propagating.
 */
using System.Buffers.Binary;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
namespace RENDAREN.App;
internal sealed class BootOwnedUefiMutation : IUefiBootManagerMutation
{
    private const int ErrorInvalidFunction = 1;
    private const int ErrorNotSupported = 50;
    /// <summary>
    /// Used only by MapBootOption to read the raw Boot#### option data.
    /// </summary>
    private readonly IUefiVariableAccess variables = new WindowsUefiVariableAccess();
    public UefiVariableWriteResult Write(string name, Guid vendorGuid, byte[] data, uint attributes)
    {
        if (!UefiBootManagerOwnership.Owns(name, vendorGuid)) return new UefiVariableWriteResult(name, vendorGuid, false, ErrorInvalidFunction);
        try
        {
            var bcd = new RENDAREN.Boot.WmiBcdStore("");
            if (string.Equals(name, "BootNext", StringComparison.Ordinal))
            {
                ushort number = UefiBootVariableDecoder.DecodeUInt16(data, name);
                // BootNext decodes to one 16-bit number, which is stored as a one-element BCD
                // object list.
                string objectId = MapBootOption(bcd.Read(), number, vendorGuid);
                bcd.SetElement("{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}", 603979778u, new RENDAREN.Boot.BcdObjectList([objectId]));
                return new UefiVariableWriteResult(name, vendorGuid, true, 0);
            }
            if (string.Equals(name, "BootOrder", StringComparison.Ordinal))
            {
                const uint BootOrder = 603979777;
                // A single snapshot is read once and used for every number, so all mappings
                // resolve against the same store state.
                var snapshot = bcd.Read();
                var objects = UefiBootVariableDecoder.DecodeBootOrder(data).Select(number => MapBootOption(snapshot, number, vendorGuid)).ToList();
                // Example: if Boot0001 and Boot0004 both resolve to the same firmware entry, or
                // the order repeats a number, the distinct count drops and the write becomes a
                // failed result.
                if (objects.Distinct(StringComparer.OrdinalIgnoreCase).Count() != objects.Count) throw new InvalidOperationException("UEFI BootOrder maps multiple Boot#### entries to the same BCD firmware object; refusing an ambiguous write.");
                bcd.SetElement("{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}", BootOrder, new RENDAREN.Boot.BcdObjectList(objects));
                return new UefiVariableWriteResult(name, vendorGuid, true, 0);
            }
            return new UefiVariableWriteResult(name, vendorGuid, false, ErrorNotSupported);
        }
        catch { return new UefiVariableWriteResult(name, vendorGuid, false, ErrorInvalidFunction); }
    }
    public UefiVariableWriteResult Delete(string name, Guid vendorGuid, uint attributes)
    {
        if (!UefiBootManagerOwnership.Owns(name, vendorGuid)) return new UefiVariableWriteResult(name, vendorGuid, false, ErrorInvalidFunction);
        try
        {
            // Deleting removes the same element that a BootNext write sets.
            if (string.Equals(name, "BootNext", StringComparison.Ordinal)) { new RENDAREN.Boot.WmiBcdStore("").DeleteElement("{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}", 603979778u); return new UefiVariableWriteResult(name, vendorGuid, true, 0); }
            return new UefiVariableWriteResult(name, vendorGuid, false, ErrorNotSupported);
        }
        catch { return new UefiVariableWriteResult(name, vendorGuid, false, ErrorInvalidFunction); }
    }
    /// <summary>
    /// Throws when the variable is unreadable or when zero or several firmware-application entries
    /// match its description. The match is ordinal and case-sensitive. The caller's catch turns the
    /// exception into a failure.
    /// </summary>
    private string MapBootOption(RENDAREN.Boot.BcdSnapshot snapshot, ushort number, Guid vendorGuid)
    {
        // The number is formatted as four uppercase hex digits, so 10 becomes "Boot000A".
        var readResult = variables.Read($"Boot{number:X4}", vendorGuid);
        if (!readResult.Available || readResult.Data is null) throw new InvalidOperationException($"Boot{number:X4} is not readable.");
        var option = UefiBootVariableDecoder.DecodeBootOption(number, readResult.Data);
        var candidates = snapshot.Entries.Where(entry => entry.Kind == RENDAREN.Boot.BcdObjectKind.FirmwareApplication && string.Equals(entry.Description, option.Description, StringComparison.Ordinal)).ToArray();
        if (candidates.Length != 1) throw new InvalidOperationException($"Boot{number:X4} '{option.Description}' maps to {candidates.Length} BCD firmware entries; refusing an ambiguous write.");
        return candidates[0].Id;
    }
}
