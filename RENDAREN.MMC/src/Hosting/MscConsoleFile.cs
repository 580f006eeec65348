using System.Xml.Linq;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Everything <see cref="MscReader"/> recovers from one file. The author's Favorites
/// entries and the segments serializer are encoded against this <c>StringTable</c>
/// (<see cref="ConsoleStringTable"/>); a different table makes <c>FavoriteId</c>s and
/// <c>segments</c> point at the wrong strings.
/// </summary>
internal sealed record MscConsoleFile(
    IReadOnlyList<MscSnapInEntry> SnapIns)
{
    /// <summary>The single result-view style, absent when the file predates it or the stream is unreadable.</summary>
    public MscViewState? View { get; init; }

    /// <summary>The console window frame. Absent in every file that never set it.</summary>
    public MscFrameState? Frame { get; init; }

    /// <summary>Per-unit column layout. Empty before the author ever visits such a unit.</summary>
    public IReadOnlyList<MscColumnSettings> Columns { get; init; } = [];

    /// <summary>The raw XML, for tools that want more than the typed view.</summary>
    public XDocument? Source { get; init; }

    /// <summary>
    /// The names embedded in the PersistedConfiguration stream — the
    /// <c>STRUCTURED_STORAGE_STRING_TABLE</c>. Every <c>segments</c> value and every
    /// Favorites <c>FavoriteId</c> in the file is an index into this table, so it
    /// travels with the document.
    /// </summary>
    public ConsoleStringTable StringTable { get; init; }

    /// <summary>Root node name. MMC writes a localized "&amp;[49152] - &amp;[1000]"; we keep the saved one.</summary>
    public string RootName { get; init; } = "Console Root";
    public int? RootNodeId { get; init; }
}
