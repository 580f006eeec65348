/*
 * Runs a self-test on an exported copy of the system store. It reads the live store, exports it to
 * a file in the given or temporary folder, and then runs NewEntries, Devices and Restore on that
 * copy, each of which reports through Check. All results go into one log that is printed at the
 * end, and the method returns 0 only when no check failed.
 */
namespace RENDAREN.Boot;

using System.IO;

/// <summary>Writes entries and devices into an exported copy of the system store and reads them back, on Windows with administrator rights.</summary>
static partial class SelfTest
{
    public static int Run(string? folder)
    {
        folder ??= Path.Combine(Path.GetTempPath(), "RENDAREN.Boot-selftest");
        var log = new System.Text.StringBuilder();
        var failed = 0;
        void Check(bool ok, string what)
        {
            log.AppendLine((ok ? "  ok    " : "  FAIL  ") + what);
            if (!ok) failed++;
        }
        try
        {
            var live = new WmiBcdStore("").Read();
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, CopyName);
            // Removes any copy left by an earlier run before the store is exported again.
            File.Delete(file);
            new WmiBcdStore("").Export(file);
            var copy = new WmiBcdStore(file);
            log.AppendLine("  copy: " + file);
            NewEntries(live, copy.Read(), copy, file, Check, log);
            Devices(live, copy, Check, log);
            Restore(copy, folder, Check);
        }
        catch (Exception exception) when (exception is BcdStoreException or BcdApplyException or NotSupportedException or System.Management.ManagementException or IOException or UnauthorizedAccessException)
        {
            Check(false, exception.Message);
        }
        Console.WriteLine(log.ToString().TrimEnd());
        return failed == 0 ? 0 : 1;
    }
}
