/*
 * Reads and writes the ADAC preference store as a small JSON document, reaching into the store's
 * private data dictionary and dataLock through reflection. Each entry keeps a key, an
 * assembly-qualified type name and the raw serialized bytes, so values are never deserialized
 * here. Load builds a complete new dictionary and swaps it in under the store's lock only when
 * every entry is valid. Save copies entries under the lock and writes outside it. Failures other
 * than OutOfMemoryException are rethrown wrapped in ADAC's persistence exception type.
 */
using System.Reflection;
using System.Text.Json;

namespace RENDAREN.App.Hosting;

public static class DsacSettingsStorage
{
    const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// The same cap applies to files being loaded and to output being saved.
    /// </summary>
    const int MaximumFileBytes = 16 * 1024 * 1024;
    static readonly JsonSerializerOptions options = new() { MaxDepth = 16 };

    public static void Load(object store, Stream stream)
    {
        try
        {
            // An empty stream leaves the store's current data untouched.
            if (stream.Length == 0) return;
            if (stream.Length > MaximumFileBytes) throw new InvalidDataException("The ADAC settings file is too large.");
            stream.Position = 0;
            var document = JsonSerializer.Deserialize<Document>(stream, options) ??
                           throw new InvalidDataException("Empty ADAC settings document.");
            // Only format 1 is accepted, with at most 2048 entries.
            if (document.Format != 1 || document.Values is null || document.Values.Count > 2048)
                throw new InvalidDataException("Unsupported ADAC settings document.");
            var dataField = store.GetType().GetField("data", Instance)!;
            // The new dictionary uses the field's own type with case-insensitive keys, so two keys
            // differing only by case make Add throw and fail the whole load.
            var data = (System.Collections.IDictionary)Activator.CreateInstance(dataField.FieldType, StringComparer.OrdinalIgnoreCase)!;
            // Each value is built through the non-public (Type, Stream) constructor of the
            // dictionary's second generic argument.
            var constructor = dataField.FieldType.GenericTypeArguments[1].GetConstructor(Instance, null,
                [typeof(Type), typeof(Stream)], null)!;
            foreach (var (key, entry) in document.Values)
            {
                // Each payload is capped at 4 MiB; a blank key, missing type name or null payload
                // rejects the document.
                if (string.IsNullOrWhiteSpace(key) || entry is null || string.IsNullOrEmpty(entry.Type) ||
                    entry.Payload is null || entry.Payload.Length > 4 * 1024 * 1024)
                    throw new InvalidDataException("Invalid ADAC preference entry.");
                // With throwOnError set, a type name that cannot be resolved fails the load.
                var type = Type.GetType(entry.Type, true)!;
                data.Add(key, constructor.Invoke([type, new MemoryStream(entry.Payload, false)]));
            }
            lock (store.GetType().GetField("dataLock", Instance)!.GetValue(store)!)
                dataField.SetValue(store, data);
        }
        catch (Exception mistake) when (mistake is not OutOfMemoryException)
        {
            // The offending stream is reported before the wrapped exception is thrown.
            DsacCompatibility.ReportSettingsError(mistake, stream);
            throw PersistenceError(store, "Cannot restore the ADAC settings.", mistake);
        }
    }

    public static void Save(object store, Stream stream)
    {
        try
        {
            var values = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            lock (store.GetType().GetField("dataLock", Instance)!.GetValue(store)!)
            {
                var data = (System.Collections.IDictionary)store.GetType().GetField("data", Instance)!.GetValue(store)!;
                foreach (System.Collections.DictionaryEntry item in data)
                {
                    var value = item.Value!;
                    var type = (Type)value.GetType().GetField("type", Instance)!.GetValue(value)!;
                    var stored = (MemoryStream)value.GetType().GetField("serializedObject", Instance)!.GetValue(value)!;
                    values.Add((string)item.Key, new Entry(type.AssemblyQualifiedName!, stored.ToArray()));
                }
            }
            // The whole document is serialized before the stream is touched, so an oversized
            // result leaves the existing file unchanged.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Document(1, values), options);
            if (bytes.Length > MaximumFileBytes) throw new InvalidDataException("The ADAC settings file is too large.");
            stream.Position = 0;
            stream.Write(bytes);
            // Truncating to the new length removes leftovers when the old file was longer.
            stream.SetLength(bytes.Length);
            stream.Flush();
        }
        catch (Exception mistake) when (mistake is not OutOfMemoryException)
        {
            throw PersistenceError(store, "Cannot save the ADAC settings.", mistake);
        }
    }

    /// <summary>
    /// Builds ADAC's persistence exception through its (string, Exception) constructor, taken from
    /// the store's own assembly.
    /// </summary>
    static Exception PersistenceError(object store, string message, Exception inner)
        => (Exception)Activator.CreateInstance(
            store.GetType().Assembly.GetType("Microsoft.ActiveDirectory.UI.Exceptions.ADMuxPersistenceException", true)!,
            message, inner)!;

    sealed record Entry(string Type, byte[] Payload);
    sealed record Document(int Format, Dictionary<string, Entry> Values);
}
