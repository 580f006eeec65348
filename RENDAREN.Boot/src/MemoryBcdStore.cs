/*
 * Implements IBcdStore over a BcdSnapshot held in memory, so edits change only that snapshot and
 * never the system. Export and Import move the snapshot to and from a file.
 */
namespace RENDAREN.Boot;

/// <summary>
/// Προσωρινός BCD στη μνήμη (όχι στο σύστημα)· αποθήκευση και φόρτωση από αρχείο.
/// </summary>
public sealed class MemoryBcdStore : IBcdStore
{
    public MemoryBcdStore(BcdSnapshot snapshot)
    {
        Snapshot = snapshot;
    }

    public BcdSnapshot Snapshot { get; private set; }

    public BcdSnapshot Read() => Snapshot.Clone();

    /// <summary>
    /// Shared lookup for CopyObject, DeleteObject, SetElement and DeleteElement, so a missing id
    /// fails in each of them with "OpenObject".
    /// </summary>
    private BcdEntry Get(string id) => Snapshot.Find(id) ?? throw new BcdStoreException("OpenObject");

    public string CopyObject(string sourceId)
    {
        var copy = Get(sourceId).Clone();
        // The copy gets a fresh id from BcdIds.NewId and is appended, leaving the source entry
        // untouched.
        copy.Id = BcdIds.NewId();
        Snapshot.Entries.Add(copy);
        return copy.Id;
    }

    public void DeleteObject(string id) => Snapshot.Entries.Remove(Get(id));

    public void CreateObject(string id, uint type)
    {
        // An id that already exists is refused instead of being replaced.
        if (Snapshot.Find(id) != null)
        {
            throw new BcdStoreException("CreateObject");
        }

        Snapshot.Entries.Add(new BcdEntry { Id = id, Type = type });
    }

    public void SetElement(string id, uint type, BcdValue value)
    {
        if (value is BcdUnknown)
        {
            // BcdUnknown values are refused, and the message names the value's type.
            throw new NotSupportedException(string.Format(Strings.Store_CannotWrite, value.GetType().Name));
        }

        // The indexer adds the element or overwrites one with the same type.
        Get(id).Elements[type] = value;
    }

    public void DeleteElement(string id, uint type)
    {
        // A missing entry throws "OpenObject" from Get, and a missing element on an existing entry
        // throws "DeleteElement".
        if (!Get(id).Elements.Remove(type))
        {
            throw new BcdStoreException("DeleteElement");
        }
    }

    public void Export(string file) => Snapshot.Save(file);

    /// <summary>
    /// Replaces the whole snapshot, so ids and elements from before the import are gone.
    /// </summary>
    public void Import(string file) => Snapshot = BcdSnapshot.Load(file);
}
