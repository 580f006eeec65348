/*
 * Starts the boot tool in one of four modes picked from the arguments: the command line, an export
 * of the system store to a file, a self-test against a copy of the store, or the window. The
 * non-window modes return before any window setup, and export and self-test first check the module
 * permission and attach to the parent console. The self-test steps report through a check callback
 * and a log, work on a writable store copy, and undo what they change. Between them they cover
 * creating entries, writing devices, and restoring a store from its backup.
 */
namespace RENDAREN.Boot;

using RENDAREN.Cli;
using RENDAREN.Management;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

static class Program
{
    [DllImport("kernel32.dll")]
    static extern bool AttachConsole(int processId);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr icon);

    [STAThread]
    static int Main(string[] args)
    {
        // Arguments are filtered before any mode test, so every pattern below sees only what
        // FilterArguments kept.
        args = RendarenApplication.FilterArguments(args);

        // The command line sets only the language, not the window theme, and returns its own exit
        // code.
        if (CliApplication.IsRequested(args))
        {
            ThemeResolver.ApplyLanguage();
            return BootCli.Run(args);
        }

        // Export and self-test return 78 before anything is read when the module is not permitted.
        if (args is [var command, ..] && command is "--export" or "--selftest" && !RendarenPermissions.IsAllowed(RendarenPermission.Module("rendaren.boot")))
        {
            return 78;
        }

        if (args is [var attach, ..] && attach is "--export" or "--selftest" && OperatingSystem.IsWindows())
        {
            AttachConsole(-1);   // ATTACH_PARENT_PROCESS – console use only
        }

        // Export needs exactly one file argument; without a file, or with extra arguments, it is
        // not handled here and the window opens instead.
        if (args is ["--export", var exportFile])
        {
            new WmiBcdStore("").Read().Save(exportFile);
            return 0;
        }
        if (args is ["--selftest", ..])
        {
            // A self-test path is made absolute before it is passed on.
            return SelfTest.Run(args.Length > 1 ? Path.GetFullPath(args[1]) : null);
        }

        ThemeResolver.ApplyLanguage();

        // The presentation is disposed when Main returns, which happens after the window has
        // closed.
        using var presentation = RendarenApplication.Start();
        ApplicationConfiguration.Initialize();

        // The window path checks the module permission only after setup, and returns 78 when it is
        // refused.
        if (!RendarenPermissions.DemandModule(null, "rendaren.boot", "RENDAREN.Boot"))
        {
            return 78;
        }

        using var icon = BootView.CreateIcon(32);
        // GetHicon creates an unmanaged icon handle. The clone owns its own copy, so that handle
        // can be destroyed at once while the window icon lives as long as the form.
        var iconHandle = icon.GetHicon();
        using var windowIcon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(iconHandle).Clone();
        if (OperatingSystem.IsWindows()) DestroyIcon(iconHandle);
        using var form = new RendarenStandaloneForm
        {
            Text = $"RENDAREN.Boot – {Strings.Tool_Name}",
            Width = 1280,
            Height = 800,
            Icon = windowIcon
        };

        var view = new BootView { Dock = System.Windows.Forms.DockStyle.Fill };
        form.Controls.Add(view);
        // Closing is cancelled whenever the view reports that it cannot close.
        form.FormClosing += (_, e) => e.Cancel = !view.CanClose();

        // A snapshot is opened from --import followed by a path, or from a single argument naming
        // an existing file; otherwise nothing is imported.
        string? importPath = args is ["--import", var explicitPath] ? explicitPath
            : args is [var possiblePath] && File.Exists(possiblePath) ? possiblePath
            : null;
        if (importPath is not null)
        {
            // Loading waits until the form is shown, so an error box has a visible owner.
            form.Shown += (_, _) =>
            {
                try
                {
                    view.ShowDiagnostics(BcdSnapshot.Load(importPath), Path.GetFileName(importPath));
                    form.Text = $"RENDAREN.Boot – {Path.GetFileName(importPath)}";
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or NotSupportedException)
                {
                    // Only the listed file and format errors are reported here; any other
                    // exception escapes the handler.
                    RendarenMessageBox.Show(form, exception.Message, Strings.Diagnostics_OpenTitle);
                }
            };
        }

        RendarenApplication.Run(form);
        return 0;
    }
}

static partial class SelfTest
{
    const string CopyName = "RENDAREN.Boot selftest copy";

    /// <summary>
    /// Creates a Windows entry on the running system's partition, an entry on a VHD file on that
    /// partition and, on UEFI only, an EFI program entry. It writes them to the copy through a
    /// session and checks them through both the store reader and bcdedit. It then copies the VHD
    /// entry with CopyObject and compares the devices. Finally it deletes every created entry and
    /// confirms they are gone.
    /// </summary>
    static void NewEntries(BcdSnapshot live, BcdSnapshot snapshot, WmiBcdStore copy, string file, Action<bool, string> check, System.Text.StringBuilder log)
    {
        // The device the running Windows is on.
        var partition = BcdFormat.PartitionOf(live.Find(live.CurrentId)?[BcdElements.OsDevice] as BcdDevice);
        // Without the running system's partition none of the later checks can be built, so one
        // failed check is recorded and the rest are skipped.
        if (partition is null)
        {
            check(false, "partition of the running Windows");
            return;
        }

        // The entries, as RENDAREN.Boot writes them:
        var session = new BcdSession(snapshot);
        var id = session.CreateWindows("RENDAREN.Boot selftest windows", new BcdDevice(BcdDeviceType.Partition) { Path = partition });
        var vhd = session.CreateWindows("RENDAREN.Boot selftest vhd", new BcdDevice(BcdDeviceType.File) { Vhd = true, Path = @"\rendaren-boot-selftest.vhdx", Parent = new BcdDevice(BcdDeviceType.Partition) { Path = partition } });
        if (live.Uefi)
        {
            session.CreateEfiApplication("RENDAREN.Boot selftest efi", @"\EFI\Microsoft\Boot\bootmgfw.efi");
        }
        log.AppendLine("     new entries:");
        // Logs the bcdedit command the session would issue for each change, before the changes are
        // applied.
        foreach (var change in session.Changes())
        {
            log.AppendLine($"       {session.Command(change)}");
        }
        session.Apply(copy);

        // The entries are back with what was written: Windows on the device requested, and every part of a vhd device.
        var written = copy.Read();
        var entry = written.Find(id);
        check(entry?[BcdElements.OsDevice] is BcdDevice { DeviceType: BcdDeviceType.Partition } od && string.Equals(od.Path, partition, StringComparison.OrdinalIgnoreCase) && entry[BcdElements.ApplicationDevice] is BcdDevice { DeviceType: BcdDeviceType.Partition }, $"Windows entry on {partition} created with its partition devices");
        var listed = Bcdedit($"/store \"{file}\" /enum {id} /v");
        // The bcdedit output is scanned line by line for an osdevice line that names a partition.
        check(listed.Split('\n').Where(l => l.TrimStart().StartsWith("osdevice", StringComparison.OrdinalIgnoreCase) && l.Contains("partition=")).Any(), $"bcdedit shows osdevice partition=");

        var vhdEntry = written.Find(vhd);
        log.AppendLine($"     vhd device as read: {vhdEntry?[BcdElements.OsDevice]}");
        var listedVhd = Bcdedit($"/store \"{file}\" /enum {vhd} /v");
        log.AppendLine(string.Join(Environment.NewLine, listedVhd.Split('\n').Where(l => l.Contains("device", StringComparison.OrdinalIgnoreCase)).Select(l => "     bcdedit: " + l.TrimEnd())));
        check(listedVhd.Contains("vhd=", StringComparison.OrdinalIgnoreCase), $"bcdedit shows the VHD entry's devices as vhd=");
        check(vhdEntry?[BcdElements.OsDevice] is BcdDevice vd && BcdFormat.Device(written, vd).StartsWith("vhd=", StringComparison.Ordinal) && BcdFormat.FileOn(vd) is { } vname && vname.EndsWith(@"\rendaren-boot-selftest.vhdx", StringComparison.OrdinalIgnoreCase), "the VHD device as read back is shown as vhd= with its file");

        var efi = written.Entries.FirstOrDefault(e => e.Description == "RENDAREN.Boot selftest efi");
        if (live.Uefi)
        {
            // The EFI entry must come back as an EFI application with its path, with no display
            // order element of its own, and listed in the store's display order.
            check(efi is { Kind: BcdObjectKind.EfiApplication } && efi[BcdElements.DisplayOrder] is null && efi[BcdElements.ApplicationPath] is BcdString { Value: @"\EFI\Microsoft\Boot\bootmgfw.efi" } && written.DisplayOrder.Any(i => BcdIds.Equal(i, efi.Id)), "EFI program: copy of {bootmgr} with its path, in the menu");
        }

        // Copying the VHD entry.
        try
        {
            var destination = copy.CopyObject(vhd);
            var clone = copy.Read().Find(destination);
            check(clone?[BcdElements.OsDevice] is BcdDevice cd && vhdEntry?[BcdElements.OsDevice] is BcdDevice sd && BcdValue.Same(cd, sd), $"VHD entry copied element by element with the same device");
            // The copy is deleted only on success; if copying fails, the catch records one failed
            // check.
            copy.DeleteObject(destination);
        }
        catch (Exception exception) when (exception is BcdStoreException or NotSupportedException or System.Management.ManagementException)
        {
            check(false, $"VHD entry copied: {exception.Message}");
        }

        // … and removed again, leaving the store as it was.
        written = copy.Read();
        session = new BcdSession(written);
        // efi is null when not on UEFI or when the entry was not found, and OfType then skips its
        // id.
        foreach (var created in new[] { id, vhd, efi?.Id }.OfType<string>())
        {
            session.Delete(created);
        }
        session.Apply(copy);
        var after = copy.Read();
        check(after.Find(id) is null && after.Find(vhd) is null && (efi is null || after.Find(efi.Id) is null), "new entries removed again");
    }

    /// <summary>
    /// Writes each device kind to the application device of a bare loader object, reads it back,
    /// and compares type, path, additional options and parent path. It then tries a qualified
    /// partition given by disk and partition ids in both partition styles. The object is deleted in
    /// the finally block, whatever happens.
    /// </summary>
    static void Devices(BcdSnapshot live, WmiBcdStore copy, Action<bool, string> check, System.Text.StringBuilder log)
    {
        var partition = BcdFormat.PartitionOf(live.Find(live.CurrentId)?[BcdElements.OsDevice] as BcdDevice);
        // Returns without any check when the running system's partition is unknown.
        if (partition is null) return;
        var id = BcdIds.NewId();
        // Used only as the ramdisk's additional-options id; no object is created for it.
        var winre = BcdIds.NewId();
        copy.CreateObject(id, BcdTypes.OsLoaderType);
        try
        {
            // Each kind of device, written and read back:
            foreach (var (kind, device) in new (string name, BcdDevice value)[] {
                ("boot", new BcdDevice(BcdDeviceType.Boot)),
                ("partition", new BcdDevice(BcdDeviceType.Partition) { Path = partition }),
                ("file", new BcdDevice(BcdDeviceType.File) { Path = @"\rendaren-boot-selftest\file.efi", Parent = new BcdDevice(BcdDeviceType.Partition) { Path = partition } }),
                ("ramdisk", new BcdDevice(BcdDeviceType.Ramdisk) { Path = @"\rendaren-boot-selftest\winre.wim", AdditionalOptions = winre, Parent = new BcdDevice(BcdDeviceType.Partition) { Path = partition } })})
            {
                copy.SetElement(id, BcdElements.ApplicationDevice, device);
                var read = copy.Read().Find(id)?[BcdElements.ApplicationDevice] as BcdDevice;
                log.AppendLine($"     {kind} device as read: {read}");
                check(read is BcdDevice d && d.DeviceType == device.DeviceType && d.Path == device.Path && BcdIds.Equal(d.AdditionalOptions, device.AdditionalOptions) && d.Parent?.Path == device.Parent?.Path, $"{kind} device written and read back");
                // Also checks that the device in its read-back form passes CanWrite.
                if (read is not null) check(WmiBcdStore.CanWrite(read), $"{kind} device as read back can be written again");
            }
        }
        catch (Exception exception) when (exception is BcdStoreException or NotSupportedException or System.Management.ManagementException)
        {
            check(false, $"devices: {exception.Message}");
        }

        // Qualifying a partition by its disk and partition ids rather than its path, on both MBR and GPT:
        try
        {
            var devicePath = WmiBcdStore.DosVolumes().FirstOrDefault(v => v.DriveLetter == "C:").DevicePath;
            if (QualifiedIds('C') is var (signature, identifier))
            {
                // Both styles are written, but only style 1 is checked; style 0 results and
                // failures are only logged.
                foreach (var style in new[] { 0, 1 })
                {
                    try
                    {
                        var device = new BcdDevice(BcdDeviceType.QualifiedPartition) { DiskSignature = signature, PartitionIdentifier = identifier, PartitionStyle = style };
                        copy.SetElement(id, BcdElements.OsDevice, device);
                        var read = copy.Read().Find(id)?[BcdElements.OsDevice] as BcdDevice;
                        log.AppendLine($"     qualified partition, style {style}: read back as {read}");
                        if (style == 1)
                        {
                            check(WmiBcdStore.CanWrite(device), $"a GPT qualified partition counts as writable");
                            // Style 1 may come back either with the same qualified ids or resolved
                            // to a plain partition whose path equals the device path of C:.
                            check(read is BcdDevice { DeviceType: BcdDeviceType.QualifiedPartition } dq && BcdIds.Equal(dq.DiskSignature, signature) && BcdIds.Equal(dq.PartitionIdentifier, identifier) || read is BcdDevice { DeviceType: BcdDeviceType.Partition } dp && string.Equals(dp.Path, devicePath, StringComparison.OrdinalIgnoreCase), $"GPT qualified partition written and read back as the same partition");
                        }
                    }
                    catch (Exception exception) when (exception is BcdStoreException or System.Management.ManagementException)
                    {
                        log.AppendLine($"     qualified partition, style {style}: {exception.Message}");
                        if (style == 1) check(false, $"GPT qualified partition written: {exception.Message}");
                    }
                }
            }
            else
            {
                log.AppendLine($"     qualified partition: ids of C: not available");
            }
        }
        finally
        {
            copy.DeleteObject(id);
        }
    }

    /// <summary>
    /// Returns the disk Guid and partition Guid for the first partition with that drive letter
    /// whose disk has a Guid, or null when nothing matches or the query fails.
    /// </summary>
    static (string signature, string partition)? QualifiedIds(char letter)
    {
        // Disk and partition ids of a volume, from the Storage Management provider.
        try
        {
            var scope = new System.Management.ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            using var query = new System.Management.ManagementObjectSearcher(scope, new System.Management.ObjectQuery($"SELECT DiskNumber, Guid FROM MSFT_Partition WHERE DriveLetter = '{letter}'"));
            foreach (System.Management.ManagementObject partition in query.Get())
            {
                using (partition)
                using (var disks = new System.Management.ManagementObjectSearcher(scope, new System.Management.ObjectQuery($"SELECT Guid FROM MSFT_Disk WHERE Number = {partition["DiskNumber"]}")))
                {
                    foreach (System.Management.ManagementObject disk in disks.Get())
                    {
                        using (disk)
                        if (disk["Guid"] is string signature && partition["Guid"] is string identifier)
                        {
                            return (signature, identifier);
                        }
                    }
                }
            }
        }
        catch (System.Management.ManagementException)
        {
        }
        return null;
    }

    /// <summary>
    /// Exports the copy to a backup file in the folder, changes the copy, and checks that it now
    /// differs. It then imports the backup and checks that no difference is left and that the new
    /// entry is gone.
    /// </summary>
    static void Restore(WmiBcdStore copy, string folder, Action<bool, string> check)
    {
        var backup = Path.Combine(folder, "bcd-copy-backup");
        copy.Export(backup);

        // Changing the store: the timeout, a new entry, and one entry renamed.
        var before = copy.Read();
        var session = new BcdSession(before);
        // Shifts the timeout so it is sure to change: 30 becomes 33, a missing timeout counts as
        // 30, and 998 wraps to 2.
        session.Set(BcdIds.BootMgr, BcdElements.Timeout, new BcdInteger(((before.Timeout ?? 30) + 3) % 999));
        var id = session.CreateWindows("RENDAREN.Boot selftest restore", before.Find(before.DefaultId)?[BcdElements.OsDevice] as BcdDevice ?? new BcdDevice(BcdDeviceType.Boot));
        // Renames the memory diagnostics entry if the store has one.
        if (before.Entries.FirstOrDefault(e => e.Kind == BcdObjectKind.MemoryDiagnostics) is { } renamed)
        {
            session.Set(renamed.Id, BcdElements.Description, new BcdString("RENDAREN.Boot selftest renamed"));
        }
        session.Apply(copy);
        check(BcdDiff.Compare(copy.Read(), before).Differences.Count > 0, "changed before the restore");

        // Importing the backup puts the store back as it was.
        try
        {
            copy.Import(backup);
            var differences = BcdDiff.Compare(copy.Read(), before).Differences;
            check(differences.Count == 0, $"store file put back to its backup{(differences.Count > 0 ? ": " + string.Join(", ", differences.Select(d => d.Entry + " " + d.Element)) : "")}");
            check(copy.Read().Find(id) is null, $"the entry added since the backup is gone");
        }
        catch (Exception exception) when (exception is BcdRestoreException or BcdApplyException or BcdStoreException or System.Management.ManagementException)
        {
            check(false, $"restore: {exception.Message}");
        }
    }

    static string Bcdedit(string arguments)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "bcdedit.exe"), arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var process = System.Diagnostics.Process.Start(startInfo)!;
        // Standard output and standard error are returned as one string, output first.
        var text = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return text;
    }
}

/// <summary>
/// The message is built from the Store_CallFailed format with the failing method's name, and that
/// name also stays available in Method.
/// </summary>
public sealed class BcdStoreException(string method) : Exception(string.Format(Strings.Store_CallFailed, method))
{
    public string? Method { get; } = method;
}
