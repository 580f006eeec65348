namespace RENDAREN.MMC.Hosting;

/// <summary>
/// One snap-in instance: its engine id, the CLSID it was stored under
/// (<c>node.snapin_ns</c> run through <c>SnapinMap.StorageToCore</c>), the display
/// name the author gave it, and its binary state, verbatim.
///
/// Verbatim is the whole trick: the engine restores through
/// <c>IPersistStream::Load</c>, and this blob is that component's own saved image.
/// The server reads nothing from it, hands it back unparsed on Save, and the snap-in
/// arrives already configured — no <c>IExtendPropertySheet</c>, no editor, no network
/// round-trip.
/// </summary>
public sealed record MscSnapInEntry(
    int Id,
    Guid Clsid,
    string? DisplayName,
    byte[] StreamData)
{
    /// <summary>The embedded server's name, or <c>Id</c> when it has none.</summary>
    public string DisplayOr => string.IsNullOrEmpty(DisplayName) ? $"Snap-in {Id}" : DisplayName;
}
