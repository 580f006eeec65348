/*
 * Adapts an IHiiNameValueBackend so that fields at fixed positions inside HII buffer variable
 * stores can be read and written through it by key. The constructor trims and validates the
 * mappings. After that, every read, write and backend query first resolves the target to exactly
 * one mapping by its storage geometry and question id. It then builds a name/value target that
 * carries the mapping's provider key and options, and forwards it to the provider. Values are
 * checked against the field's bit or byte width on the way in and on the way out. Resolution and
 * width failures come back as result objects with a detail string, not as exceptions.
 */
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Windows;

// HiiBufferProviderMapping and HiiBufferProviderOption: see HiiBufferMapping.cs.

public sealed class MappedHiiBufferBackend : IHiiBufferBackend, IHiiBufferBackendResolution
{
    private readonly IHiiNameValueBackend _provider;
    private readonly HiiBufferProviderMapping[] _mappings;

    public MappedHiiBufferBackend(
        IHiiNameValueBackend provider,
        IEnumerable<HiiBufferProviderMapping> mappings)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        // Normalizing runs before validation, so a null or whitespace-only ProviderKey becomes
        // empty and is rejected.
        _mappings = mappings.Select(Normalize).ToArray();
        ValidateMappings(_mappings);
    }

    public string Name => $"{_provider.Name} / explicit HII buffer map";

    /// <summary>
    /// Reports the native-provider route with the mapping's key. The provider's own name is
    /// replaced only when the provider can resolve the translated target itself.
    /// </summary>
    public bool TryResolveBackend(
        HiiBufferTarget target,
        out SettingBackendResolution resolution)
    {
        resolution = null;
        if (!TryResolve(target, out var mapping, out _)) return false;

        var providerTarget = ToProviderTarget(target, mapping);
        var providerName = _provider.Name;
        if (_provider is IHiiNameValueBackendResolution providerResolution &&
            providerResolution.TryResolveBackend(providerTarget, out var providerBackend))
        {
            providerName = providerBackend.Provider;
        }

        resolution = new SettingBackendResolution(
            SettingBackendRoute.OsSpecificNativeProvider,
            providerName,
            mapping.ProviderKey,
            $"HII buffer field is explicitly mapped to OEM key '{mapping.ProviderKey}'.");
        return true;
    }

    public HiiBufferBackendReadResult Read(HiiBufferTarget target)
    {
        if (!TryResolve(target, out var mapping, out var error))
            return new HiiBufferBackendReadResult(false, null, error);

        var providerTarget = ToProviderTarget(target, mapping);
        var result = _provider.Read(providerTarget);
        // A null Value counts as unavailable even when the provider reports Available.
        if (!result.Available || result.Value is not { } rawValue)
        {
            return new(false, null,
                $"{Describe(target)} -> '{mapping.ProviderKey}': {result.Detail}");
        }

        // The provider value must still fit the firmware field; a one-byte field given 256 is
        // rejected.
        if (!FitsTarget(target, rawValue))
        {
            return new(false, null,
                $"{Describe(target)} -> '{mapping.ProviderKey}': provider value {rawValue} does not fit the mapped firmware field.");
        }

        return new(true, rawValue,
            $"{Describe(target)} -> '{mapping.ProviderKey}' via {_provider.Name}: {result.Detail}");
    }

    public HiiBufferBackendWriteResult Write(
        HiiBufferTarget target,
        ulong expectedValue,
        ulong newValue)
    {
        // Both values are checked before the provider is called, so an out-of-range expected or
        // new value never reaches it.
        if (!TryResolve(target, out var mapping, out var error))
            return new HiiBufferBackendWriteResult(false, error);
        if (!FitsTarget(target, expectedValue))
        {
            return new(false,
                $"{Describe(target)} -> '{mapping.ProviderKey}': expected value {expectedValue} does not fit the mapped firmware field.");
        }
        if (!FitsTarget(target, newValue))
        {
            return new(false,
                $"{Describe(target)} -> '{mapping.ProviderKey}': requested value {newValue} does not fit the mapped firmware field.");
        }

        var result = _provider.Write(ToProviderTarget(target, mapping), expectedValue, newValue);
        return new(result.Success,
            $"{Describe(target)} -> '{mapping.ProviderKey}' via {_provider.Name}: {result.Detail}");
    }

    /// <summary>
    /// Storage geometry must match exactly. After that, a target with a question id keeps only
    /// mappings with that same id, and a target without one keeps only mappings that have no
    /// QuestionId. Exactly one survivor counts as success; zero or several produce a detail message
    /// and a null mapping.
    /// </summary>
    private bool TryResolve(
        HiiBufferTarget target,
        out HiiBufferProviderMapping? mapping,
        out string detail)
    {
        var candidates = _mappings
            .Where(x => MatchesStorage(x, target))
            .ToArray();
        if (target.QuestionId is { } qid)
        {
            candidates = candidates.Where(x => x.QuestionId == qid).ToArray();
        }
        else
        {
            candidates = candidates.Where(x => x.QuestionId is null).ToArray();
        }

        if (candidates.Length == 1)
        {
            mapping = candidates[0];
            detail = string.Empty;
            return true;
        }

        mapping = null;
        detail = candidates.Length == 0
            ? $"{Describe(target)}: no explicit OS-provider mapping exists."
            : $"{Describe(target)}: explicit OS-provider mapping is ambiguous ({candidates.Length} entries).";
        return false;
    }

    /// <summary>
    /// Every field must be equal, so a mapping at +0x10 width 1 does not serve a target at +0x10
    /// width 2.
    /// </summary>
    private static bool MatchesStorage(HiiBufferProviderMapping mapping, HiiBufferTarget target) =>
        mapping.FormSetGuid == target.FormSetGuid &&
        mapping.StoreGuid == target.StoreGuid &&
        mapping.VarStoreId == target.VarStoreId &&
        mapping.Offset == target.Offset &&
        mapping.Width == target.Width &&
        mapping.BitOffset == target.BitOffset &&
        mapping.BitWidth == target.BitWidth;

    /// <summary>
    /// The fourth argument is fixed at 0 and a missing question id becomes 0. The key and options
    /// come from the mapping, and the rest comes from the buffer target.
    /// </summary>
    private static HiiNameValueTarget ToProviderTarget(
        HiiBufferTarget target,
        HiiBufferProviderMapping mapping)
    {
        return new HiiNameValueTarget(
            target.FormSetGuid,
            target.StoreGuid,
            target.VarStoreId,
            0,
            mapping.ProviderKey,
            target.QuestionId ?? 0,
            target.Prompt,
            target.QuestionType,
            target.Width,
            mapping.Options
                .Select(x => new HiiNameValueOption(x.Value, x.ProviderValue))
                .ToArray());
    }

    /// <summary>
    /// Returns a trimmed copy through with, leaving the caller's records unchanged. A null key or
    /// option value becomes empty, and null Options become an empty array, so validation can test
    /// lengths safely.
    /// </summary>
    private static HiiBufferProviderMapping Normalize(HiiBufferProviderMapping mapping) =>
        mapping with
        {
            ProviderKey = mapping.ProviderKey?.Trim() ?? string.Empty,
            Options = (mapping.Options ?? Array.Empty<HiiBufferProviderOption>())
                .Select(x => x with { ProviderValue = x.ProviderValue?.Trim() ?? string.Empty })
                .ToArray(),
        };

    /// <summary>
    /// Throws InvalidDataException on the first bad mapping, so the backend cannot be built from a
    /// partly bad list.
    /// </summary>
    private static void ValidateMappings(IReadOnlyList<HiiBufferProviderMapping> mappings)
    {
        foreach (var mapping in mappings)
        {
            if (mapping.ProviderKey.Length == 0)
                throw new InvalidDataException("Every HII buffer mapping requires a non-empty ProviderKey.");
            if (mapping.Offset < 0)
                throw new InvalidDataException($"Buffer mapping '{mapping.ProviderKey}' has invalid offset {mapping.Offset}.");
            // A field is 1 to 8 bytes, so any value fits in a ulong.
            if (mapping.Width is <= 0 or > 8)
                throw new InvalidDataException($"Buffer mapping '{mapping.ProviderKey}' has invalid width {mapping.Width}.");
            var hasBitFields = mapping.BitOffset.HasValue || mapping.BitWidth.HasValue;
            // Bit offset and bit width must be given together. The offset must be non-negative and
            // the width must be 1 to 63.
            if (hasBitFields &&
                (mapping.BitOffset is null || mapping.BitWidth is null || mapping.BitOffset < 0 ||
                 mapping.BitWidth <= 0 || mapping.BitWidth > 63))
                throw new InvalidDataException(
                    $"Buffer mapping '{mapping.ProviderKey}' has an invalid bit-field declaration.");
            // The byte range that FirmwareBitFieldValue derives from the bit position must equal
            // the declared Offset and Width.
            if (mapping.BitOffset is { } bitOffset && mapping.BitWidth is { } bitWidth &&
                (FirmwareBitFieldValue.ByteOffset(bitOffset) != mapping.Offset ||
                 FirmwareBitFieldValue.ByteWidth(bitOffset, bitWidth) != mapping.Width))
                throw new InvalidDataException(
                    $"Buffer mapping '{mapping.ProviderKey}' bit-field geometry does not match offset/width.");
            if (mapping.Options.Any(x => !FitsMapping(mapping, x.Value)))
                throw new InvalidDataException(
                    $"Buffer mapping '{mapping.ProviderKey}' contains a raw option value that does not fit the mapped firmware field.");
            if (mapping.Options.Any(x => string.IsNullOrWhiteSpace(x.ProviderValue)))
                throw new InvalidDataException(
                    $"Buffer mapping '{mapping.ProviderKey}' contains an empty provider option.");
            if (mapping.Options.Select(x => x.Value).Distinct().Count() != mapping.Options.Count)
                throw new InvalidDataException(
                    $"Buffer mapping '{mapping.ProviderKey}' contains duplicate raw option values.");
            // Provider values are compared ordinally, so "On" and "on" count as distinct.
            if (mapping.Options.Select(x => x.ProviderValue).Distinct(StringComparer.Ordinal).Count() != mapping.Options.Count)
                throw new InvalidDataException(
                    $"Buffer mapping '{mapping.ProviderKey}' contains duplicate provider option values.");
        }

        // QuestionId is part of the identity, so one field may be mapped once per question plus
        // once with no question.
        var duplicateMappings = mappings
            .GroupBy(x => (x.FormSetGuid, x.StoreGuid, x.VarStoreId, x.Offset, x.Width,
                x.BitOffset, x.BitWidth, x.QuestionId))
            .Where(x => x.Count() > 1)
            .ToArray();
        if (duplicateMappings.Length != 0)
            throw new InvalidDataException("HII buffer mapping contains duplicate exact target identities.");
    }

    /// <summary>
    /// The bit width applies when it is present; otherwise the byte width decides.
    /// </summary>
    private static bool FitsMapping(HiiBufferProviderMapping mapping, ulong value)
    {
        return mapping.BitWidth is { } bits ? FitsBits(bits, value) : FitsBytes(mapping.Width, value);
    }

    private static bool FitsTarget(HiiBufferTarget target, ulong value)
    {
        return target.BitWidth is { } bits ? FitsBits(bits, value) : FitsBytes(target.Width, value);
    }

    private static bool FitsBits(int bitWidth, ulong value)
    {
        // For example, with bitWidth 3 the value 7 >> 3 is 0 and fits, while 8 >> 3 is 1 and does
        // not. Width 64 is tested separately because C# masks a ulong shift of 64 to 0, so value
        // >> 64 equals value.
        return bitWidth == 64 || (bitWidth > 0 && bitWidth < 64 && value >> bitWidth == 0);
    }

    private static bool FitsBytes(int width, ulong value)
    {
        // For example, width 2 shifts by 16, so 0xFFFF fits and 0x10000 does not. Width 8 is
        // handled separately because a shift of 64 would be masked to 0.
        return width == 8 || (width > 0 && width < 8 && value >> (width * 8) == 0);
    }

    /// <summary>
    /// Produces, for example, "Setup {guid} store 0x0001 +0x1A/1 bit 3/2 question 0x0042". The bit
    /// part appears only when both bit values are set, and a null store name prints as
    /// &lt;unnamed&gt;.
    /// </summary>
    private static string Describe(HiiBufferTarget target)
    {
        var bits = target.BitOffset is { } offset && target.BitWidth is { } width
            ? $" bit {offset}/{width}"
            : string.Empty;
        var question = target.QuestionId is { } qid ? $" question 0x{qid:X4}" : string.Empty;
        return $"{target.StoreName ?? "<unnamed>"} {{{target.StoreGuid}}} " +
               $"store 0x{target.VarStoreId:X4} +0x{target.Offset:X}/{target.Width}{bits}{question}";
    }
}
