/*
 * Chains two HII buffer backends so that reads, writes and backend resolution go to the primary
 * first and move to the fallback only when the primary cannot serve the target.
 */
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Windows;

/// <summary>
/// Tries a firmware-safe backend first and falls back only when that backend
/// cannot access the selected HII storage.
/// </summary>
public sealed class FallbackHiiBufferBackend(IHiiBufferBackend primary, IHiiBufferBackend fallback)
    : IHiiBufferBackend, IHiiBufferBackendResolution
{
    public string Name => primary.Name + " -> " + fallback.Name;

    public HiiBufferBackendReadResult Read(HiiBufferTarget target)
    {
        HiiBufferBackendReadResult first = primary.Read(target);
        if (first.Available)
        {
            return first;
        }

        HiiBufferBackendReadResult second = fallback.Read(target);
        // When both backends fail, their details are joined so the caller sees why each one
        // refused.
        return second.Available
            ? second
            : new HiiBufferBackendReadResult(
                false,
                Detail: first.Detail + " Fallback: " + second.Detail);
    }

    public HiiBufferBackendWriteResult Write(HiiBufferTarget target, ulong expectedValue, ulong newValue)
    {
        // A primary read decides where the write goes, so every write costs one extra primary
        // read. A failed primary write is returned as is, without trying the fallback.
        return primary.Read(target).Available
            ? primary.Write(target, expectedValue, newValue)
            : fallback.Write(target, expectedValue, newValue);
    }

    public bool TryResolveBackend(HiiBufferTarget target, out SettingBackendResolution? resolution)
    {
        // A backend that does not implement resolution is skipped, and the fallback's answer is
        // used only when the primary gives none.
        if (primary is IHiiBufferBackendResolution typed &&
            typed.TryResolveBackend(target, out resolution))
        {
            return true;
        }

        if (fallback is IHiiBufferBackendResolution typedFallback &&
            typedFallback.TryResolveBackend(target, out resolution))
        {
            return true;
        }

        resolution = null;
        return false;
    }
}
