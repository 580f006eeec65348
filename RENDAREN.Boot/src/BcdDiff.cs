/*
 * Compares two boot-configuration snapshots, builds the list of differences, applies a chosen
 * subset of them to a working session, and renders the list as text. The private constructor first
 * fills a map from archive identifiers to working identifiers. Compute then reads that map through
 * HereOf and MapToHere, so the map must be complete before Compute runs. Restore and Report only
 * consume the Differences list and that map. Neither of them recomputes anything.
 */
using System.Text;

namespace RENDAREN.Boot;

/// <summary>
/// What one difference between two stores is about — drives the wording and which of the two values is shown.
/// </summary>
public enum DiffKind
{
    /// <summary>The entry exists only in this store.</summary>
    OnlyHere,

    /// <summary>The entry exists only in the other store.</summary>
    OnlyThere,

    /// <summary>The element is set only here.</summary>
    ElementAdded,

    /// <summary>The element is set only there.</summary>
    ElementRemoved,

    /// <summary>The element is set in both, but to different values.</summary>
    ElementChanged
}

/// <summary>
/// One row of the comparison: an entry or an element on which the two stores disagree.
/// </summary>
public sealed record BcdDifference(DiffKind Kind, string? HereId, string? ThereId, string Entry, uint? Type,
                                   string? Element, string? HereText, string? ThereText)
{
    /// <summary>Whether restoring this row is possible.</summary>
    public bool CanRestore { get; init; }
}

/// <summary>
/// Compares the configuration in use with the one saved in the archive, and carries out the restoration the user
/// chose.
///
/// Entries are paired by <see cref="BcdIds.Equal"/>, which already decides what counts as the same entry: equal
/// identifiers, or — because the store's placeholders denote a real identifier, and restoring an archive copies the
/// entries onto the working store under identifiers of their own — the same role. From there on every identifier of
/// the other store is read through an image: an archive entry whose identifier is that of the current Windows
/// answers through the entry we hold under the real identifier.
/// </summary>
public sealed class BcdDiff
{
    /// <summary>
    /// Archive identifier to working identifier, looked up case-insensitively. A missing key means
    /// the archive entry has no counterpart. It is written only in the constructor.
    /// </summary>
    private readonly Dictionary<string, string> thereToHere = new(StringComparer.OrdinalIgnoreCase);

    private BcdDiff(BcdSnapshot here, BcdSnapshot there)
    {
        Here = here;
        There = there;

        // Entries present in both stores under the same identifier map onto themselves.
        foreach (BcdEntry entry in there.Entries.Where(e => here.Find(e.Id) is not null))
            thereToHere[entry.Id] = entry.Id.ToLowerInvariant();

        // Entries without a counterpart are paired by what they do: the manufacturer's entry gets a different name
        // in every store, there is only one of it per machine. A pair is formed only where the role occurs exactly
        // once in each store — a group that asks for a choice, such as several guest operating systems, is
        // deliberately left out, because the right of the two there is cannot be decided from the name alone.
        Dictionary<string, BcdEntry> hereByRole = here.Entries.Where(e => there.Find(e.Id) is null)
                                              .GroupBy(PairingKey)
                                              .Where(g => g.Key is not null && g.Count() == 1)
                                              .ToDictionary(g => g.Key!, g => g.Single());

        // Mirrors the here-side query on the archive side. A pair forms only when the key is
        // unique on both sides. For example, two archive entries sharing one key form a group of
        // two, are skipped, and both later surface as OnlyThere rows.
        foreach (IGrouping<string?, BcdEntry> group in there.Entries.Where(e => here.Find(e.Id) is null)
                                                              .GroupBy(PairingKey)
                                                              .Where(g => g.Key is not null && g.Count() == 1))
        {
            if (hereByRole.TryGetValue(group.Key!, out BcdEntry? mine))
                thereToHere[group.Single().Id] = mine.Id;
        }

        // Must stay last, because Compute resolves every archive entry through the map filled
        // above.
        Differences = Compute();
    }

    /// <summary>
    /// What makes one manufacturer's entry the same as another of the same make. The description alone is not
    /// enough: the guest operating systems that produce those entries share it. The paths of the executable and
    /// of the resume image are the rest of what distinguishes them.
    /// </summary>
    private static string? PairingKey(BcdEntry entry)
    {
        string? description = entry.Description;
        // Entries with no description get no key, so they are never paired by role.
        if (string.IsNullOrEmpty(description))
            return null;

        // Only string values count. A missing or non-string element leaves an empty segment, so an
        // entry with neither yields a key ending in two bars.
        string? loader = (entry[BcdElements.ApplicationPath] as BcdString)?.Value;
        string? resume = (entry[0x22000002u] as BcdString)?.Value;
        // Lowercasing makes the two paths compare without regard to case. The kind and description
        // remain case-sensitive, because the grouping and the dictionary use the default comparer.
        return $"{entry.Kind}|{description}|{loader?.ToLowerInvariant()}|{resume?.ToLowerInvariant()}";
    }

    /// <summary>The store in which the user is running right now.</summary>
    public BcdSnapshot Here { get; }

    /// <summary>The other store — normally the configuration saved in the archive.</summary>
    public BcdSnapshot There { get; }

    /// <summary>Every difference between the two stores, in the natural reading order. Empty when they are the same.</summary>
    public IReadOnlyList<BcdDifference> Differences { get; }

    /// <summary>Compares <paramref name="here"/> with <paramref name="there"/>.</summary>
    public static BcdDiff Compare(BcdSnapshot here, BcdSnapshot there) => new(here, there);

    /// <summary>The identifier the entry with identifier <paramref name="thereId"/> in the other store is, for wording
    /// the same entry.</summary>
    public string? HereOf(string thereId)
        => thereToHere.TryGetValue(thereId, out string? id) ? id : null;

    /// <summary>A value of the other store rewritten so that it names the identifiers <em>this</em> store uses, for
    /// comparing and writing. Values that do not reference an entry — strings, numbers, booleans and attribute
    /// lists — are returned unchanged.</summary>
    public BcdValue MapToHere(BcdValue value) => value switch
    {
        BcdObjectRef r => new BcdObjectRef(HereOf(r.Id) ?? r.Id),
        BcdObjectList l => new BcdObjectList(l.Ids.Select(id => HereOf(id) ?? id).ToList()),
        BcdDevice { AdditionalOptions: { } options } d => d with { AdditionalOptions = HereOf(options) ?? options },
        _ => value
    };

    /// <summary>
    /// Builds rows in the order of the working store's entries, with each entry's elements in
    /// ascending numeric order. Archive entries with no counterpart are appended last.
    /// </summary>
    private List<BcdDifference> Compute()
    {
        List<BcdDifference> result = [];

        foreach (BcdEntry here in Here.Entries)
        {
            // An entry placeholder names the Windows that the application boots, and that is today's Windows,
            // whichever one that is. So an entry that states it answers for its counterpart in the archive — even
            // when both are Windows, but each with an identifier of its own, which is exactly what the store's own
            // placeholder looks like once it has been saved.
            BcdEntry? there = There.Entries.FirstOrDefault(t => BcdIds.Equal(HereOf(t.Id), here.Id));

            // No archive entry maps onto this one, so the whole entry is reported. Restoring such
            // a row means deleting the entry.
            if (there is null)
            {
                result.Add(new BcdDifference(DiffKind.OnlyHere, here.Id, null,
                                             BcdTypes.Title(here), null, null, BcdTypes.KindName(here.Kind), null)
                {
                    CanRestore = Deletable(here)
                });
                continue;
            }

            // The union of both key sets catches elements that are set on only one side.
            foreach (uint element in here.Elements.Keys.Union(there.Elements.Keys).Order())
            {
                BcdValue? mine = here[element];
                // The archive value is remapped before comparing. Without this, a reference to a
                // paired entry would differ only by identifier and be reported as a change.
                BcdValue? theirs = there[element] is { } theirsValue ? MapToHere(theirsValue) : null;
                if (BcdValue.Same(mine, theirs))
                    continue;

                DiffKind kind = mine is null ? DiffKind.ElementRemoved : theirs is null ? DiffKind.ElementAdded : DiffKind.ElementChanged;
                // The displayed archive text is formatted from the unmapped value against the
                // archive snapshot, so any references it contains resolve in the store they came
                // from.
                result.Add(new BcdDifference(kind, here.Id, there.Id, BcdTypes.Title(here), element,
                                             BcdElementCatalog.Name(here.Type, element),
                                             mine is null ? null : BcdFormat.Value(Here, here, element, mine),
                                             there[element] is { } theirsRaw ? BcdFormat.Value(There, there, element, theirsRaw) : null)
                {
                    // When the archive lacks the element, restoring writes no value, so the row is
                    // restorable regardless of the value type.
                    CanRestore = theirs is null || Writable(theirs)
                });
            }
        }

        // Archive entries that the constructor could not pair by identifier or by role.
        foreach (BcdEntry there in There.Entries.Where(t => HereOf(t.Id) is null))
        {
            // An entry is written back only when every one of its values can be written. A firmware entry belongs
            // to this machine's firmware and is not restored from an archive.
            bool restorable = there.Kind != BcdObjectKind.FirmwareApplication
                              && there.Elements.Values.All(Writable);

            result.Add(new BcdDifference(DiffKind.OnlyThere, null, there.Id,
                                         BcdTypes.Title(there), null, null, null, BcdTypes.KindName(there.Kind))
            {
                CanRestore = restorable
            });
        }

        return result;
    }

    /// <summary>Whether <paramref name="entry"/> may be deleted by a restore — it must not be the entry currently
    /// running, nor a well-known entry, nor one of the kinds that belong to the machine itself.</summary>
    private bool Deletable(BcdEntry entry)
        => !BcdIds.Equal(entry.Id, Here.CurrentId)
           && !BcdIds.IsWellKnown(entry.Id)
           && entry.Kind is not (
               BcdObjectKind.BootManager or
               BcdObjectKind.FirmwareApplication or
               BcdObjectKind.MemoryDiagnostics or
               BcdObjectKind.LegacyLoader);

    /// <summary>
    /// The same test decides element rows and whole-entry rows, so what counts as restorable is
    /// defined in one place.
    /// </summary>
    private static bool Writable(BcdValue value) => WmiBcdStore.CanWrite(value);

    /// <summary>
    /// Brings an archive configuration back into the store, so that both are the same again. Only rows that can be
    /// restored are carried out.
    /// </summary>
    public void Restore(BcdSession session, IEnumerable<BcdDifference> chosen)
    {
        // Rows are applied in the order given. A row whose guard below fails, for example an entry
        // that has already vanished from the session, is skipped silently.
        foreach (BcdDifference difference in chosen.Where(d => d.CanRestore))
        {
            switch (difference.Kind)
            {
                // The session is checked again at restore time, because CanRestore was computed
                // against the snapshot, not the live session.
                case DiffKind.OnlyHere when session.Working.Find(difference.HereId!) is { } mine:
                    if (session.CannotDelete(mine) is null)
                        session.Delete(mine.Id);
                    break;

                // Skips the add if the session already holds an entry under the archive
                // identifier, so choosing a row twice does not duplicate the entry.
                case DiffKind.OnlyThere when There.Find(difference.ThereId!) is { } theirs && session.Working.Find(theirs.Id) is null:
                    BcdEntry copy = theirs.Clone();
                    // Rewrites references inside the copy so that they point at this store's
                    // identifiers for paired entries. Unpaired identifiers are kept as they are.
                    copy.Elements = copy.Elements.ToDictionary(e => e.Key, e => MapToHere(e.Value));
                    session.Add(copy);
                    break;

                case DiffKind.ElementAdded or DiffKind.ElementRemoved or DiffKind.ElementChanged
                    when difference.HereId is not null && difference.Type is { } element:
                {
                    // Reads the archive's raw value again rather than using the row's text. A null
                    // result is passed on unchanged for a row whose archive side has no value.
                    BcdValue? value = There.Find(difference.ThereId!)?[element];
                    session.Set(difference.HereId, element, value is null ? null : MapToHere(value));
                    break;
                }
            }
        }
    }

    /// <summary>A plain-text report for saving to a file.</summary>
    public string Report(string hereLabel, string thereLabel)
    {
        // The title line takes both labels, for example which store is current and which archive
        // it was compared with.
        StringBuilder builder = new StringBuilder(string.Format(Strings.Diff_ReportTitle, hereLabel, thereLabel)).AppendLine();

        // With no differences, the report is just the title followed by the "none" line.
        if (Differences.Count == 0)
            return builder.AppendLine(Strings.Diff_None).ToString().TrimEnd();

        // GroupBy keeps the order in which each title first appears. Rows of different entries
        // that share a title land under one heading.
        foreach (IGrouping<string, BcdDifference> group in Differences.GroupBy(d => d.Entry))
        {
            builder.AppendLine(group.Key);
            foreach (BcdDifference difference in group)
            {
                // Element rows read as the current value, an arrow, then the archive value, for
                // example "  Timeout: 30 → 10". A side with no value is shown as the not-set text.
                builder.AppendLine(difference.Kind switch
                {
                    DiffKind.OnlyHere => "  " + Strings.Diff_OnlyHere,
                    DiffKind.OnlyThere => "  " + Strings.Diff_OnlyThere,
                    _ => $"  {difference.Element}: {difference.HereText ?? Strings.Value_NotSet} → {difference.ThereText ?? Strings.Value_NotSet}"
                });
            }
        }

        // Trims the trailing line break left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }
}
