/*
 * Holds a pending edit session over a boot configuration snapshot. Every edit changes a cloned
 * working snapshot, and the store is touched only by Apply. Two id sets track copies and created
 * objects, so Changes can diff each working entry against the right baseline. It lists creates and
 * copies first, then element edits, then deletes. Describe and Command turn each change into
 * readable text and a bcdedit line, using placeholders for copies whose store id is unknown until
 * written. Apply rechecks the store against the opening snapshot, then plays the changes in order,
 * mapping copy placeholders to the ids the store returns.
 */
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.Boot
{
  /// <summary>A transaction over a snapshot: nothing is written until Apply is called.</summary>
  public sealed class BcdSession
  {
    /// <summary>
    /// Maps each pending copy's session id to the id Apply will copy from and to the placeholder
    /// alias shown in place of its id; a copy of a pending copy records the earlier copy's source.
    /// </summary>
    readonly Dictionary<string, (string Source, string Alias)> copies = new(System.StringComparer.OrdinalIgnoreCase);
    int copyNumber;
    /// <summary>
    /// Ids of objects built from scratch in this session; Changes diffs them against an empty
    /// entry, so every element they hold becomes a set change.
    /// </summary>
    readonly HashSet<string> created = new(System.StringComparer.OrdinalIgnoreCase);

    public BcdSession(BcdSnapshot original)
    {
      Original = original;
      // Working is a clone, so edits never reach Original, which stays the baseline for diffs and
      // for the store check in Apply.
      Working = original.Clone();
    }

    public BcdSnapshot Original { get; }

    public BcdSnapshot Working { get; }

    public event System.EventHandler Changed;
    /// <summary>
    /// Rebuilds the whole change list on every read, so it costs as much as calling Changes.
    /// </summary>
    public bool      HasChanges => Changes().Count > 0;

    /// <summary>True when the object can be removed by reverting the session.</summary>
    public bool IsNew(string id) => copies.ContainsKey(id) || created.Contains(id);

    /// <summary>
    ///   Restore the working set from the opening snapshot, discarding every unsaved edit. Nothing
    ///   has been written, so there is nothing to undo.
    /// </summary>
    public void Discard()
    {
      copies.Clear();
      created.Clear();
      // Only the entry list is replaced, so code holding the Working object keeps seeing it; the
      // fresh clone keeps later edits from touching Original.
      Working.Entries = Original.Clone().Entries;
      OnChanged();
    }

    void OnChanged()
    {
      Changed?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Change one element; a null value removes the element.</summary>
    public void Set(string id, uint type, BcdValue value)
    {
      // An unknown id throws instead of creating an entry.
      var entry = Working.Find(id) ?? throw new System.Collections.Generic.KeyNotFoundException(id);
      // An equal value returns before raising Changed, so listeners only hear about real edits.
      if (BcdValue.Same(entry[type], value)) return;
      if (value == null) entry.Elements.Remove(type);
      else entry.Elements[type] = value;
      OnChanged();
    }

    /// <summary>
    /// Always targets the boot manager id; if the working set has no such entry, Set throws
    /// KeyNotFoundException.
    /// </summary>
    public void SetDefault(string id) => Set(BcdIds.BootMgr, BcdElements.DefaultObject, new BcdObjectRef(id));

    /// <summary>The ids in a list-valued element, or nothing.</summary>
    public IReadOnlyList<string> List(string ownerId, uint type) =>
      (Working.Find(ownerId)?[type] as BcdObjectList)?.Ids ?? System.Array.Empty<string>();

    /// <summary>Put an id at a position in a list element, creating the element when needed.</summary>
    public void Move(string ownerId, uint listType, string id, int index)
    {
      // Any existing occurrence is dropped first, so moving within the list never duplicates the
      // id.
      var ids = List(ownerId, listType).Where(i => !BcdIds.Equal(i, id)).ToList();
      // The index is clamped to the shortened list: for [A, B, C], moving A to 5 leaves [B, C],
      // clamps 5 to 2 and gives [B, C, A]; a negative index puts it first.
      ids.Insert(System.Math.Clamp(index, 0, ids.Count), id);
      Set(ownerId, listType, new BcdObjectList(ids));
    }

    public void RemoveFromList(string ownerId, uint listType, string id)
    {
      var ids = List(ownerId, listType);
      // An absent id leaves the list untouched; removing the only id deletes the element instead
      // of storing an empty list.
      if (ids.Any(i => BcdIds.Equal(i, id)))
        Set(ownerId, listType, ids.Count == 1 ? null
                                              : new BcdObjectList(ids.Where(i => !BcdIds.Equal(i, id)).ToList()));
    }

    /// <summary>An empty value is valid and means no sequence at all.</summary>
    public void SetBootSequence(string ownerId, string id)
      => Set(ownerId, BcdElements.BootSequence, id == null ? null : new BcdObjectList(new[] { id }));

    /// <summary>Why an entry cannot be deleted, or null when it can.</summary>
    public string CannotDelete(BcdEntry entry)
    {
      // The running system's entry is refused before any kind check.
      if (BcdIds.Equal(entry.Id, Working.CurrentId)) return Strings.Delete_Current;
      // Boot manager, device and device-option kinds, and any id with a bcdedit alias, count as
      // system objects.
      var system = entry.Kind is BcdObjectKind.BootManager or BcdObjectKind.FirmwareBootManager
                                 or BcdObjectKind.DeviceOptions
                   || BcdIds.IsWellKnown(entry.Id);
      return system ? Strings.Delete_System : null;
    }

    /// <summary>bcdedit will not copy a device object or one of the system alias objects.</summary>
    public bool CanCopy(BcdEntry entry)
      => entry.Kind is BcdObjectKind.OtherApplication or BcdObjectKind.Inherited
                    or BcdObjectKind.OsLoader or BcdObjectKind.Resume or BcdObjectKind.BootSector
                    or BcdObjectKind.LegacyLoader;

    public string Copy(string sourceId, string description)
    {
      // The source only has to exist in the working set, so pending copies and created entries are
      // accepted as sources.
      var source = Working.Find(sourceId) ?? throw new System.Collections.Generic.KeyNotFoundException(sourceId);
      // Apply passes the source id to CopyObject unmapped, so a copy of a pending copy is recorded
      // against the earlier copy's own source.
      var root   = copies.TryGetValue(sourceId, out var c) ? c.Source : sourceId;
      var id     = BcdIds.NewId();
      // The number only grows, so the first copy gets number 1 in its placeholder and no two
      // copies share one.
      copies[id] = (root, "{" + string.Format(Strings.Copy_Placeholder, ++copyNumber) + "}");
      // The clone carries the source's current elements; because Changes diffs the copy against
      // the source's original form, edits made to the source in this session reappear as set
      // changes on the copy.
      var entry             = source.Clone();
      entry.Id              = id;
      entry.Elements[BcdElements.Description] = new BcdString(description);
      Working.Entries.Add(entry);

      var bootManager = Working.BootManager;
      // The copy joins the display order when it is an OS loader or its source is listed there.
      if (bootManager != null
          && (entry.Kind == BcdObjectKind.OsLoader
              || Working.DisplayOrder.Any(i => BcdIds.Equal(i, sourceId)))) {
        var order = List(BcdIds.BootMgr, BcdElements.DisplayOrder).ToList();
        var at    = order.FindIndex(i => BcdIds.Equal(i, sourceId));
        // The copy goes right after its source, or at the end when the source is unlisted: with
        // order [A, B], copying A gives [A, copy, B].
        order.Insert(at < 0 ? order.Count : at + 1, id);
        // Written directly rather than through Set, so only the single OnChanged below fires.
        bootManager.Elements[BcdElements.DisplayOrder] = new BcdObjectList(order);
      }
      OnChanged();
      return id;
    }

    /// <summary>The caller owns the shape of a new object; the session only keeps track of it.</summary>
    public void Add(BcdEntry entry)
    {
      // Duplicate ids are refused, so Find keeps resolving to one entry.
      if (Working.Find(entry.Id) != null) throw new System.InvalidOperationException(entry.Id);
      // An id that exists in Original is not marked created, so it is diffed against its original
      // form instead of being recreated.
      if (Original.Find(entry.Id) == null) created.Add(entry.Id);
      Working.Entries.Add(entry);
      OnChanged();
    }

    /// <summary>
    ///   bcdedit /create with Windows bootstrap defaults, added to the display order so it appears
    ///   in bcdedit /enum and the next boot menu. Nothing is written until Apply.
    /// </summary>
    ///
    /// <returns>The new entry's identifier.</returns>
    public string CreateWindows(string description, BcdDevice device)
    {
      var id    = BcdIds.NewId();
      var entry = new BcdEntry { Id = id, Type = BcdTypes.OsLoaderType };
      entry.Elements[BcdElements.ApplicationDevice]      = device;
      // The loader path follows the snapshot's firmware mode: the .efi loader on UEFI, the .exe
      // one otherwise.
      entry.Elements[BcdElements.ApplicationPath]        = new BcdString(Working.Uefi
                                                                   ? @"\Windows\system32\winload.efi"
                                                                   : @"\Windows\system32\winload.exe");
      entry.Elements[BcdElements.Description] = new BcdString(description);
      // Element 0x12000005 comes from the current entry, or from the default when the current one
      // is missing, and is copied only when it is a string.
      var locale = (Working.Find(Working.CurrentId) ?? Working.Find(Working.DefaultId))?[BcdElements.PreferredLocale];
      if (locale is BcdString localeText) entry.Elements[BcdElements.PreferredLocale] = localeText;
      // Inheritance is added only when the boot loader settings object exists, so the new entry
      // never lists a missing id.
      if (Working.Find(BcdIds.BootLoaderSettings) != null)
        entry.Elements[BcdElements.InheritedObjects] = new BcdObjectList(new[] { BcdIds.BootLoaderSettings });
      entry.Elements[BcdElements.OsDevice]    = device;
      entry.Elements[BcdElements.SystemRoot]  = new BcdString(@"\Windows");
      entry.Elements[BcdElements.NxPolicy]                = new BcdInteger(0);
      entry.Elements[BcdElements.BootMenuPolicy]                = new BcdInteger(1);
      // Marked as created, so Changes emits a create followed by one set for each element above.
      created.Add(id);
      Working.Entries.Add(entry);

      var bootManager = Working.BootManager;
      if (bootManager != null)
        bootManager.Elements[BcdElements.DisplayOrder]
          = new BcdObjectList(Working.DisplayOrder.Append(id).ToList());
      OnChanged();
      return id;
    }

    public string CreateEfiApplication(string description, string path)
    {
      // Starts from a copy of the boot manager, so Apply issues a copy of it followed by the
      // element edits below.
      var id = Copy(BcdIds.BootMgr, description);
      var entry = Working.Find(id);
      // Strips every element whose type has 2 in its top four bits; ToList takes the keys first
      // because removing from a Dictionary while enumerating it throws.
      foreach (var type in entry.Elements.Keys.Where(type => type >> 28 == 2).ToList())
        entry.Elements.Remove(type);
      entry.Elements[BcdElements.ApplicationPath] = new BcdString(path);
      // int.MaxValue clamps to the list end, so the entry ends up last even though Copy may have
      // placed it after its source.
      Move(BcdIds.BootMgr, BcdElements.DisplayOrder, id, int.MaxValue);
      return id;
    }

    /// <summary>Delete the object and every reference to it (display order, boot sequence).</summary>
    public void Delete(string id)
    {
      var entry = Working.Find(id) ?? throw new System.Collections.Generic.KeyNotFoundException(id);
      // Protected entries throw with the same reason text CannotDelete returns.
      var why   = CannotDelete(entry);
      if (why != null) throw new System.InvalidOperationException(why);
      Working.Entries.Remove(entry);
      // Dropping the id from both sets makes a pending copy or creation vanish from Changes, while
      // an original entry becomes a delete change.
      copies.Remove(id);
      created.Remove(id);
      foreach (var owner in Working.Entries)
        foreach (var element in owner.Elements.ToList()) {
          var (type, value) = element;
          if (value is BcdObjectList list && list.Ids.Any(i => BcdIds.Equal(i, id))) {
            var rest = list.Ids.Where(i => !BcdIds.Equal(i, id)).ToList();
            // A list left empty is removed rather than stored empty, matching RemoveFromList.
            if (rest.Count == 0) owner.Elements.Remove(type);
            else                 owner.Elements[type] = new BcdObjectList(rest);
          } else if (value  is BcdObjectRef reference && BcdIds.Equal(reference.Id, id)) {
            // The boot manager's default moves to the first other display-order entry instead of
            // being dropped; every other reference to the id is removed.
            if (owner.Kind == BcdObjectKind.BootManager && type == BcdElements.DefaultObject) {
              var first = Working.DisplayOrder.FirstOrDefault(i => !BcdIds.Equal(i, id));
              if (first != null) owner.Elements[type] = new BcdObjectRef(first);
              else               owner.Elements.Remove(type);
            } else
              owner.Elements.Remove(type);
          }
        }
      OnChanged();
    }

    /// <summary>The BCD edits bcdedit would make, in order.</summary>
    public IReadOnlyList<BcdChange> Changes()
    {
      // Creates come first, then copies, then element edits, then deletes, so objects exist before
      // Apply writes their elements.
      var changes = new List<BcdChange>();
      foreach (var entry in Working.Entries.Where(e => created.Contains(e.Id)))
        changes.Add(new CreateEntryChange(entry.Id, entry.Type));
      foreach (var entry in Working.Entries.Where(e => copies.ContainsKey(e.Id)))
        changes.Add(new CopyEntryChange(entry.Id, copies[entry.Id].Source));
      foreach (var entry in Working.Entries) {
        // A created entry, or a copy of one, is compared with an empty entry of its type, any other
        // copy with its source's original form, and any other entry with its original self.
        var source   = copies.TryGetValue(entry.Id, out var s) ? s.Source : entry.Id;
        var baseline = created.Contains(source) ? new BcdEntry { Id = entry.Id, Type = entry.Type }
                                                 : Original.Find(source);
        // An entry with no baseline yields no element changes.
        if (baseline == null) continue;
        // Keys from both sides are merged, so an element present on one side only is still seen,
        // and sorting keeps the output order stable.
        foreach (var type in entry.Elements.Keys.Union(baseline.Elements.Keys).Order()) {
          var current = entry[type];
          var original = baseline[type];
          if (!BcdValue.Same(current, original))
            changes.Add(current == null ? (BcdChange)new RemoveElementChange(entry.Id, type, original)
                                        : new SetElementChange(entry.Id, type, current, original));
        }
      }
      // Original entries missing from Working become deletes, titled from the original since the
      // working set no longer holds them.
      foreach (var entry in Original.Entries.Where(e => Working.Find(e.Id) == null))
        changes.Add(new DeleteEntryChange(entry.Id, BcdTypes.Title(entry)));
      return changes;
    }

    /// <summary>The name the session knows an id by; a copy keeps the {copy1} placeholder.</summary>
    public string Alias(string id) => copies.TryGetValue(id, out var c) ? c.Alias
                                                                        : BcdIds.Alias(id, Original.CurrentId);

    /// <summary>
    /// Falls back to Original so deleted entries can still be titled.
    /// </summary>
    BcdEntry Owner(string id) => Working.Find(id) ?? Original.Find(id);

    /// <summary>One line describing a change, using the entry's title where it has one.</summary>
    public string Describe(BcdChange change)
    {
      // Set and remove changes need an owner for labels and value text; without one, or for an
      // unknown change type, the change's own ToString is used.
      var owner = Owner(change.Id);
      var name  = owner != null ? BcdTypes.Title(owner) : Alias(change.Id);
      return change switch {
        CreateEntryChange c => string.Format(Strings.Change_Create, owner != null ? BcdTypes.Title(owner) : "",
                                             BcdTypes.KindName(owner?.Kind ?? BcdTypes.KindOf(c.Type))),
        CopyEntryChange   c => string.Format(Strings.Change_Copy, BcdFormat.EntryName(Original, c.SourceId), Alias(c.Id)),
        DeleteEntryChange c => string.Format(Strings.Change_Delete, c.Title, Alias(c.Id)),
        SetElementChange s when owner != null
          => string.Format(Strings.Change_Set, name, BootSettings.Label(owner, s.Type),
                           s.Old == null ? Strings.Value_NotSet : ValueText(owner, s.Type, s.Old),
                           ValueText(owner, s.Type, s.Value)),
        RemoveElementChange r when owner != null
          => string.Format(Strings.Change_Remove, name, BootSettings.Label(owner, r.Type),
                           ValueText(owner, r.Type, r.Old)),
        _ => change.ToString(),
      };
    }

    /// <summary>
    /// References and list items pointing at pending copies show the placeholder alias; other list
    /// items show the working entry's title, or the alias when it is not found.
    /// </summary>
    string ValueText(BcdEntry owner, uint type, BcdValue value) => value switch {
                                                                     BcdObjectRef { Id: var id } when copies.ContainsKey(id) => Alias(id),
                                                                     BcdObjectList list
                                                                       => list.Ids.Count == 0 ? Strings.Value_Empty
                                                                          : string.Join(", ", list.Ids.Select(id => copies.ContainsKey(id) ? Alias(id)
                                                                                                                                           : Working.Find(id) is { } entry
                                                                                                                                             ? BcdTypes.Title(entry)
                                                                                                                                             : Alias(id))),
                                                                     _ => BcdFormat.Value(Working, owner, type, value),
                                                                   };

    /// <summary>The command that reproduces a change: bcdedit, bcdedit /copy or bcdedit /create.</summary>
    public string Command(BcdChange change)
    {
      var owner = Owner(change.Id);
      // Commands use aliases throughout, so a copy appears as its placeholder and a well-known
      // object by its bcdedit name.
      var name  = Alias(change.Id);
      // A device-option object is created with /device, a device in OS loader scope with /inherit
      // osloader, and any other device with a bare /inherit after TrimEnd; anything unmatched
      // becomes a rem line, which cmd treats as a comment.
      return change switch {
        CreateEntryChange c when owner?.Kind is BcdObjectKind.DeviceOptions
          => $"bcdedit /create {name} " + (owner.Kind == BcdObjectKind.DeviceOptions ? "/device"
                                                                                     : "/inherit " + (BcdTypes.ScopeOf(owner.Type) == BcdElementScope.OsLoader ? "osloader" : "")).TrimEnd(),
        CreateEntryChange c => $"bcdedit /create {name} /d {BcdFormat.Quote(owner?.Description ?? "")} /application "
                               + (owner?.Kind switch { BcdObjectKind.OsLoader   => "osloader",
                                                       BcdObjectKind.Resume     => "resume",
                                                       BcdObjectKind.BootSector => "bootsector",
                                                       _                        => "startup" }),
        CopyEntryChange   c => $"bcdedit /copy {Alias(c.SourceId)} /d {BcdFormat.Quote(Working.Find(c.Id)?.Description ?? "")}",
        DeleteEntryChange   => $"bcdedit /delete {name}",
        SetElementChange s when owner != null
          => $"bcdedit /set {name} {BcdElementCatalog.Name(owner.Type, s.Type)} {CommandValue(owner, s.Type, s.Value)}",
        RemoveElementChange r when owner != null
          => $"bcdedit /deletevalue {name} {BcdElementCatalog.Name(owner.Type, r.Type)}",
        _ => "rem " + change,
      };
    }

    /// <summary>
    /// Object values print as aliases, with list items space-separated, so a reference to a pending
    /// copy uses the same placeholder as its bcdedit /copy line.
    /// </summary>
    string CommandValue(BcdEntry owner, uint type, BcdValue value) => value switch {
                                                                        BcdObjectRef { Id: var id } => Alias(id),
                                                                        BcdObjectList list => string.Join(" ", list.Ids.Select(Alias)),
                                                                        _ => BcdFormat.Bcdedit(Working, owner, type, value),
                                                                      };

    /// <summary>
    ///   True when the store still holds exactly the entries and elements of the snapshot, so a
    ///   snapshot opened before someone else changed the store cannot silently overwrite it.
    /// </summary>
    static bool SameStoreContents(BcdSnapshot expected, BcdSnapshot actual)
    {
      // Different entry counts fail at once, before the lookup is built.
      if (expected.Entries.Count != actual.Entries.Count) return false;
      // Ids are matched case-insensitively, like everywhere else in the session.
      var byId = actual.Entries.ToDictionary(e => e.Id, System.StringComparer.OrdinalIgnoreCase);
      foreach (var entry in expected.Entries) {
        // An entry fails when it is missing, has another type or holds a different number of
        // elements; with the per-element check below, this makes both element sets equal.
        if (!byId.TryGetValue(entry.Id, out var other) || other.Type != entry.Type
            || entry.Elements.Count != other.Elements.Count) return false;
        foreach (var (type, value) in entry.Elements)
          if (!other.Elements.TryGetValue(type, out var old) || !BcdValue.Same(value, old)) return false;
      }
      return true;
    }

    //  A failure surfaces as a BcdApplyException naming the change that tripped, so the caller can
    //  reload the store rather than trust one that is now half written.

    public void Apply(IBcdStore store, System.IProgress<string> progress = null)
    {
      // An empty change list returns without reading the store.
      var changes = Changes();
      if (changes.Count == 0) return;
      // A fresh read must match the opening snapshot, not the working one.
      if (!SameStoreContents(Original, store.Read()))
        throw new System.InvalidOperationException(
          "The BCD store changed since it was opened. Reload it before applying edits.");
      // Maps a copy's session id to the id the store assigned; Map returns any other id unchanged,
      // including created ids, which CreateObject receives as they are.
      var ids = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
      string Map(string id) => ids.TryGetValue(id, out var real) ? real : id;
      // Rewrites references inside values so an element pointing at a pending copy points at its
      // real id.
      BcdValue Mapped(BcdValue value) => value switch {
                                           BcdObjectRef   r => new BcdObjectRef(Map(r.Id)),
                                           BcdObjectList  l => new BcdObjectList(l.Ids.Select(Map).ToList()),
                                           _                => value,
                                         };

      // Copies come before element edits in the change list, so each mapping exists by the time a
      // later set or removal needs it.
      for (var i = 0; i < changes.Count; i++) {
        var change = changes[i];
        // Progress is reported before the change runs, so the last message names the one that
        // failed.
        progress?.Report(Describe(change));
        try {
          switch (change) {
            case CreateEntryChange c: store.CreateObject(c.Id, c.Type);                               break;
            case CopyEntryChange   c: ids[c.Id] = store.CopyObject(c.SourceId);                       break;
            case SetElementChange  s: store.SetElement(Map(s.Id), s.Type, Mapped(s.Value));           break;
            case RemoveElementChange r: store.DeleteElement(Map(r.Id), r.Type);                       break;
            case DeleteEntryChange c: store.DeleteObject(c.Id);                                       break;
          }
        } catch (System.Exception exception) when (exception is not BcdApplyException) {
          // The index and total show how far the store got, and the changes before it stay
          // written; an exception that is already a BcdApplyException passes through unwrapped.
          throw new BcdApplyException(i, changes.Count, change, exception);
        }
      }
    }
  }
}
