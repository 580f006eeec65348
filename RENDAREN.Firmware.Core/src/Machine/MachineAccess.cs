/*
 * Describes what a session may read and write, and turns the UEFI boot variables into settings.
 * MachineAccessContext carries the write switches and the optional runtime, OEM and boot-manager
 * backends. UefiBootState decodes the boot variables through any read delegate, whether live or
 * captured. UefiGlobalSettings presents BootOrder entries as read-only information and Timeout and
 * BootNext as settings whose writability follows the context, and FirmwareSettingSourceAdapter
 * gathers settings from extra sources.
 */
using System.Buffers.Binary;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Core.Machine;

/// <summary>What this session may read and write: the UEFI runtime (through <see cref="Probe"/>), the OEM backends and the boot manager.</summary>
public sealed record MachineAccessContext(bool WritesEnabled, bool BootManagerWritesEnabled, bool RuntimeAvailable, UefiVariableProbe Probe)
{
    /// <summary>
    /// All switches are off and the probe has no variable access, for work from captured files
    /// alone.
    /// </summary>
    public static MachineAccessContext Offline { get; } = new(false, false, false, new UefiVariableProbe(null));

    public IUefiVariableAccess? Runtime { get; init; }
    public IHiiNameValueBackend? NameValueBackend { get; init; }
    public IHiiBufferBackend? BufferBackend { get; init; }
    public IUefiBootManagerMutation? BootManagerMutation { get; init; }
}

/// <summary>The UEFI boot variables (BootOrder, BootCurrent, BootNext, Timeout, Boot####) as read live or captured.</summary>
public sealed record UefiBootState(IReadOnlyList<ushort> Order, ushort? Current, ushort? Next, ushort? Timeout, IReadOnlyList<UefiBootOption> Options,
    FirmwareSetupValueOrigin Origin)
{
    /// <summary>Reads the boot variables through <paramref name="read"/>; null when BootOrder is missing.</summary>
    public static UefiBootState? Read(Func<string, byte[]?> read, FirmwareSetupValueOrigin origin)
    {
        // Only a missing or undecodable BootOrder yields null; any other missing variable just
        // leaves its value null.
        if (read("BootOrder") is not { } orderBytes) return null;
        try
        {
            // Accepts exactly two bytes, little-endian; any other length reads as unset.
            ushort? Word(string name) => read(name) is { Length: 2 } data ? BinaryPrimitives.ReadUInt16LittleEndian(data) : null;
            var order = UefiBootVariableDecoder.DecodeBootOrder(orderBytes);
            var options = new List<UefiBootOption>();
            // Options are looked up only for numbers listed in BootOrder, e.g. 1 as "Boot0001"; a
            // missing or undecodable option is skipped without failing the whole state.
            foreach (var number in order)
                if (read($"Boot{number:X4}") is { } option)
                    try { options.Add(UefiBootVariableDecoder.DecodeBootOption(number, option)); }
                    catch (InvalidDataException) { }
            return new UefiBootState(order, Word("BootCurrent"), Word("BootNext"), Word("Timeout"), options, origin);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }
}

public static class UefiGlobalSettings
{
    public static Guid GlobalVariable => UefiBootManagerOwnership.GlobalVariable;

    /// <summary>
    /// Ids use the position in BootOrder and the prompt counts from 1; a number without a decoded
    /// option is still listed, with a placeholder description.
    /// </summary>
    public static IEnumerable<EffectiveSetting> BootOrderEntries(UefiBootState boot) => boot.Order.Select((number, index) =>
    {
        var description = boot.Options.FirstOrDefault(x => x.Number == number)?.Description ?? "(no Boot variable)";
        return EffectiveSettingFactory.HostInformation($"uefi:BootOrder:{index}", $"Boot option #{index + 1}", $"Boot{number:X4} {description}",
            "Entry of the UEFI BootOrder variable.", Method(boot)) with { Source = SettingSourceKind.Nvram };
    });

    /// <summary>
    /// The range matches the 16-bit variable, 0 to 65535.
    /// </summary>
    public static EffectiveSetting Timeout(UefiBootState boot, MachineAccessContext access) =>
        Variable("uefi:Timeout", "Boot timeout", "Seconds the boot manager waits before the first boot option (UEFI Timeout variable).", "Timeout",
            boot.Timeout, boot, access, false) with { Minimum = 0, Maximum = ushort.MaxValue, Step = 1 };

    /// <summary>
    /// The choices are the BootOrder entries; Trim drops the trailing space left when an entry has
    /// no description.
    /// </summary>
    public static EffectiveSetting BootNext(UefiBootState boot, MachineAccessContext access) =>
        Variable("uefi:BootNext", "Boot next", "Boot option used once at the next start (UEFI BootNext variable).", "BootNext", boot.Next, boot, access, true) with
        {
            Options = [.. boot.Order.Select(n => new SettingOption($"Boot{n:X4} {boot.Options.FirstOrDefault(x => x.Number == n)?.Description}".Trim(), n, false))],
            MissingValueText = "Not set",
        };

    /// <summary>
    /// Live runtime reads and captured values are labelled with different read methods.
    /// </summary>
    private static SettingReadMethod Method(UefiBootState boot) =>
        boot.Origin == FirmwareSetupValueOrigin.WindowsUefiRuntime ? SettingReadMethod.RuntimeVariable : SettingReadMethod.CapturedUefi;

    private static EffectiveSetting Variable(string id, string prompt, string help, string name, ushort? value, UefiBootState boot,
        MachineAccessContext access, bool bootManager)
    {
        // The boot-manager route applies only to settings flagged for it, with a mutation backend
        // present and ownership of the variable name under the global GUID.
        var viaBootManager = bootManager && access.BootManagerMutation is not null && UefiBootManagerOwnership.Owns(name, GlobalVariable);
        var canWrite = viaBootManager || access.RuntimeAvailable;
        // Through the boot manager either switch enables writing; through the runtime only
        // WritesEnabled does.
        var enabled = viaBootManager ? access.BootManagerWritesEnabled || access.WritesEnabled : access.WritesEnabled;
        // A missing variable gives no current value, which also marks the setting as unreadable.
        var current = value is { } v ? new SettingValue(v, null, null, boot.Origin, Method(boot)) : null;
        var setting = new EffectiveSetting(id, bootManager ? SettingKind.Choice : SettingKind.Numeric, SettingSourceKind.Nvram, prompt, help,
            bootManager ? "OneOf" : "Numeric", new SettingProvenance("UEFI", name, GlobalVariable, null, null, null, null, 0, null),
            new SettingCapabilities(true, current is not null, canWrite, canWrite && enabled, current?.Method ?? SettingReadMethod.Unavailable,
                SettingWriteMethod.Variable, SettingActivation.RequiresReset, $"{name}-{GlobalVariable}",
                !canWrite ? "The UEFI runtime is not available; nothing can be written." : enabled ? "Writable." : "Writes are not enabled (dry run).",
                canWrite ? new SettingBackendResolution(SettingBackendRoute.HiiSetup, viaBootManager ? "Boot manager" : "UEFI runtime", name, "UEFI global variable.") : null))
        {
            Storage = new SettingStorage(SettingStorageKind.BufferStorage, name, GlobalVariable, 0, 0, 2, null, null, null, 2),
            Current = current,
        };
        // DisplayValue and CanonicalId need the finished setting, so they are filled in a second
        // step.
        return setting with { DisplayValue = SettingFormatter.Format(setting, value), CanonicalId = setting.Storage.Describe() };
    }
}

/// <summary>Settings reported by the additional firmware setting sources.</summary>
public static class FirmwareSettingSourceAdapter
{
    /// <summary>
    /// Only the listed exception types turn into one informational entry per failing source,
    /// carrying the exception message; any other exception propagates out of ToArray.
    /// </summary>
    public static IReadOnlyList<EffectiveSetting> Enumerate(IFirmwareSettingSource[] sources) =>
        sources.SelectMany(source =>
        {
            try { return source.ReadSettings(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
            {
                return [EffectiveSettingFactory.HostInformation($"source:{source.Name}:error", source.Name, "Unavailable", ex.Message, SettingReadMethod.Failed)];
            }
        }).ToArray();
}
