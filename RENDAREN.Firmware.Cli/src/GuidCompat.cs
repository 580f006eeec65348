// .NET Core's Guid.TryWriteBytes(Span), which net48 lacks (only this part calls it; it needs System.Memory).
internal static class GuidCompat
{
    public static bool TryWriteBytes(this Guid guid, Span<byte> destination)
    {
        if (destination.Length < 16) return false;
        guid.ToByteArray().CopyTo(destination);
        return true;
    }
}
