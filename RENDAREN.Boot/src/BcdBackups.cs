/*
 * Keeps timestamped BCD backups in a folder that an environment variable can override, otherwise
 * under LocalAppData. Create asks the store to export itself into a new uniquely named file. It
 * then trims the folder to the newest twenty "bcd-*" files and returns the path it wrote.
 */
namespace RENDAREN.Boot;

/// <summary>
/// Φάκελος αντιγράφων στο LocalAppData· κρατά τα 20 πιο πρόσφατα.
/// </summary>
public static class BcdBackups
{
    private const int Keep = 20;

    /// <summary>Φάκελος, με override από το `RENDAREN_BOOT_BACKUP_PATH`.</summary>
    public static string Folder
    {
        get
        {
            // An unset or empty variable falls back to the LocalAppData path.
            var env = Environment.GetEnvironmentVariable("RENDAREN_BOOT_BACKUP_PATH");
            return string.IsNullOrEmpty(env)
                ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Boot", "Backups")
                : env;
        }
    }

    /// <summary>
    /// Νέο backup μέσω του Export του store· σβήνει τα παλαιότερα πέραν των 20.
    /// </summary>
    public static string Create(IBcdStore store)
    {
        System.IO.Directory.CreateDirectory(Folder);
        // In-memory stores get a .json extension and other stores get .bcd.
        var extension = store is MemoryBcdStore ? ".json" : ".bcd";
        var stamp = $"bcd-{DateTime.Now:yyyyMMdd-HHmmss}";
        var file = System.IO.Path.Combine(Folder, $"{stamp}{extension}");
        // A second backup in the same second becomes "<stamp>_1", then "<stamp>_2", until the name
        // is free.
        for (var n = 1; System.IO.File.Exists(file); n++)
        {
            file = System.IO.Path.Combine(Folder, $"{stamp}_{n}{extension}");
        }
        store.Export(file);

        // The timestamp prefix makes name order match age, so descending order puts the newest
        // first and Skip leaves twenty, counting .json and .bcd together.
        foreach (var extra in new System.IO.DirectoryInfo(Folder)
                     .GetFiles("bcd-*")
                     .OrderByDescending(f => f.Name)
                     .Skip(Keep))
        {
            // Deletion errors are swallowed, so a locked old file does not stop the new backup
            // path from being returned.
            try
            {
                extra.Delete();
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return file;
    }
}
