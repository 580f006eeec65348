/*
 * Describes where a store lives and formats it for a list, showing the drive letter when one is
 * known.
 */
namespace RENDAREN.Boot;

public sealed record StoreLocation(string Device, string Path, string Display, string? Letter, bool Uefi, bool IsSystem)
{
    public override string ToString() =>
        $"{Letter ?? Device}  {Display}  ({(Uefi ? "UEFI" : "BIOS")})" + (IsSystem ? "  – " + Strings.Open_ThisComputer : "");

    /// <summary>
    /// Keeps Path up to its last Display.Length characters plus one: a 25-character Path with a
    /// 23-character Display keeps 3 characters.
    /// </summary>
    public IEnumerable<string> Forms =>
        WmiBcdStore.PathForms(Device, Letter, Path.Substring(0, Path.Length - Display.Length + 1), Display);
}
