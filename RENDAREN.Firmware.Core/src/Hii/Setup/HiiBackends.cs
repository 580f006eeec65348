/*
 * Defines how setup values are read and written outside the IFR model. Name/value targets are
 * addressed by a key; buffer targets are addressed by byte offset, width and an optional bit
 * field. Optional interfaces add text writes, ordered-list writes and a route report.
 * HiiNameValueBackendChain offers those same interfaces for a list of name/value backends and
 * hands each call to the first backend whose read succeeds. Two small helpers give the
 * ordered-list flag bits and the bytes a bit field spans.
 */
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Core.Hii.Setup;

public sealed record HiiNameValueOption(ulong Value, string Text);

public sealed record HiiNameValueTarget(Guid FormSetGuid, Guid StoreGuid, ushort VarStoreId, ushort NameStringId, string Key, ushort QuestionId,
    string Prompt, string QuestionType, int? ValueWidth, IReadOnlyList<HiiNameValueOption> Options)
{
    public int? MaxContainers { get; init; }
    public byte? OrderedListFlags { get; init; }
}

public sealed record HiiNameValueBackendReadResult(bool Available, ulong? Value = null, string Detail = "")
{
    public string? TextValue { get; init; }
    public IReadOnlyList<byte>? OrderedValues { get; init; }
}

public sealed record HiiNameValueBackendWriteResult(bool Success, string Detail);

public interface IHiiNameValueBackend
{
    string Name { get; }
    HiiNameValueBackendReadResult Read(HiiNameValueTarget target);
    HiiNameValueBackendWriteResult Write(HiiNameValueTarget target, ulong expectedValue, ulong newValue);
}

public interface IHiiNameValueTextBackend : IHiiNameValueBackend
{
    HiiNameValueBackendWriteResult WriteText(HiiNameValueTarget target, string expectedValue, string newValue);
}

public interface IHiiNameValueOrderedListBackend : IHiiNameValueBackend
{
    HiiNameValueBackendWriteResult WriteOrderedList(HiiNameValueTarget target, IReadOnlyList<byte> expectedValue, IReadOnlyList<byte> newValue);
}

public interface IHiiNameValueBackendResolution
{
    bool TryResolveBackend(HiiNameValueTarget target, out SettingBackendResolution? resolution);
}

/// <summary>Tries its backends in order: the first that reads a target serves it (read, writes and route).</summary>
public sealed class HiiNameValueBackendChain(params IHiiNameValueBackend[] backends)
    : IHiiNameValueTextBackend, IHiiNameValueOrderedListBackend, IHiiNameValueBackendResolution
{
    /// <summary>
    /// The name lists the members in chain order, joined as "A / B".
    /// </summary>
    public string Name => string.Join(" / ", backends.Select(x => x.Name));

    /// <summary>
    /// Returns the first available result unchanged. Otherwise it joins each backend's name and
    /// reason into one detail, or reports that none is configured when the chain is empty.
    /// </summary>
    public HiiNameValueBackendReadResult Read(HiiNameValueTarget target)
    {
        var details = new List<string>();
        foreach (var backend in backends)
        {
            var result = backend.Read(target);
            if (result.Available) return result;
            details.Add($"{backend.Name}: {result.Detail}");
        }
        return new HiiNameValueBackendReadResult(false, null, details.Count == 0 ? "No name/value backend is configured." : string.Join("; ", details));
    }

    /// <summary>
    /// The serving backend is chosen by reading the target again, so every write first re-reads
    /// through the backends in order until one is available.
    /// </summary>
    public HiiNameValueBackendWriteResult Write(HiiNameValueTarget target, ulong expectedValue, ulong newValue) =>
        Serving(target) is { } backend ? backend.Write(target, expectedValue, newValue) : Unserved(target);

    /// <summary>
    /// Only the first backend that reads the target is considered. If that backend lacks text
    /// support, the write fails instead of moving on to a later backend that has it; ordered-list
    /// writes follow the same rule.
    /// </summary>
    public HiiNameValueBackendWriteResult WriteText(HiiNameValueTarget target, string expectedValue, string newValue) =>
        Serving(target) is IHiiNameValueTextBackend backend ? backend.WriteText(target, expectedValue, newValue) : Unserved(target);

    public HiiNameValueBackendWriteResult WriteOrderedList(HiiNameValueTarget target, IReadOnlyList<byte> expectedValue, IReadOnlyList<byte> newValue) =>
        Serving(target) is IHiiNameValueOrderedListBackend backend ? backend.WriteOrderedList(target, expectedValue, newValue) : Unserved(target);

    /// <summary>
    /// A serving backend that reports its own route decides the answer. A serving backend that
    /// doesn't gets a default native-provider route keyed by the target's key. With no serving
    /// backend, the result is false and the resolution is null.
    /// </summary>
    public bool TryResolveBackend(HiiNameValueTarget target, out SettingBackendResolution? resolution)
    {
        resolution = null;
        var backend = Serving(target);
        if (backend is IHiiNameValueBackendResolution resolver) return resolver.TryResolveBackend(target, out resolution);
        if (backend is null) return false;
        resolution = new SettingBackendResolution(SettingBackendRoute.OsSpecificNativeProvider, backend.Name, target.Key, $"{backend.Name} reads '{target.Key}'.");
        return true;
    }

    private IHiiNameValueBackend? Serving(HiiNameValueTarget target) => backends.FirstOrDefault(x => x.Read(target).Available);

    private static HiiNameValueBackendWriteResult Unserved(HiiNameValueTarget target) =>
        new(false, $"{target.Key}: no backend of the chain reads this setting with the needed write support.");
}

public sealed record HiiBufferTarget(Guid FormSetGuid, Guid StoreGuid, ushort VarStoreId, int Offset, int Width, int? BitOffset, int? BitWidth,
    ushort? QuestionId, string Prompt, string QuestionType, string? StoreName);

public sealed record HiiBufferBackendReadResult(bool Available, ulong? Value = null, string Detail = "");

public sealed record HiiBufferBackendWriteResult(bool Success, string Detail);

public interface IHiiBufferBackend
{
    string Name { get; }
    HiiBufferBackendReadResult Read(HiiBufferTarget target);
    HiiBufferBackendWriteResult Write(HiiBufferTarget target, ulong expectedValue, ulong newValue);
}

public interface IHiiBufferBackendResolution
{
    bool TryResolveBackend(HiiBufferTarget target, out SettingBackendResolution? resolution);
}

/// <summary>EFI_IFR_ORDERED_LIST flags.</summary>
public static class EfiHiiOrderedListFlags
{
    public const byte UniqueSet = 0x01;
    public const byte NoEmpty = 0x02;
}

/// <summary>Bytes that hold a bit field of an EDK II bit varstore (bit offsets count from the start of the store).</summary>
public static class FirmwareBitFieldValue
{
    /// <summary>
    /// Gives the byte that holds a bit: bit 13 lies in byte 13 / 8 = 1.
    /// </summary>
    public static int ByteOffset(int bitOffset) => bitOffset / 8;

    /// <summary>
    /// Counts the bytes touched, starting at the byte that holds the first bit. Bit offset 6 with
    /// width 4 gives (6 + 4 + 7) / 8 = 2, which is bytes 0 and 1.
    /// </summary>
    public static int ByteWidth(int bitOffset, int bitWidth) => (bitOffset % 8 + bitWidth + 7) / 8;
}
