using System.IO.Compression;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Sources;

/// <summary>Memory the AMI kernel driver allocated for an SMI buffer.</summary>
public sealed record AmiGenericDriverAllocation(ulong VirtualAddress, ulong PhysicalAddress, int Size);

/// <summary>The general registers handed to and returned from a software SMI.</summary>
public sealed record AmiSmiRegisterState(ulong Rax = 0, ulong Rbx = 0, ulong Rcx = 0, ulong Rdx = 0, ulong Rsi = 0, ulong Rdi = 0);

public sealed record AmiGenericSmiResponse(bool Success, AmiSmiRegisterState Registers, int NativeError, string Detail = "");

/// <summary>An AMI kernel driver package imported into the local cache (the .sys file the SMM transport loads).</summary>
public sealed record AmiOfficialDriverPackage(string DriverPath, string Source)
{
    public static string CacheDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Firmware", "AmiDriver");

    public static AmiOfficialDriverPackage ImportFromDirectory(string directory)
    {
        var driver = Directory.EnumerateFiles(directory, "*.sys", SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new InvalidOperationException($"No AMI driver (.sys) in {directory}.");
        Directory.CreateDirectory(CacheDirectory);
        var target = Path.Combine(CacheDirectory, Path.GetFileName(driver));
        File.Copy(driver, target, true);
        return new AmiOfficialDriverPackage(target, directory);
    }

    public static AmiOfficialDriverPackage ImportFromZip(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var entry = zip.Entries.FirstOrDefault(x => x.Name.EndsWith(".sys", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"No AMI driver (.sys) in {zipPath}.");
        Directory.CreateDirectory(CacheDirectory);
        var target = Path.Combine(CacheDirectory, entry.Name);
        entry.ExtractToFile(target, true);
        return new AmiOfficialDriverPackage(target, zipPath);
    }

    public static AmiOfficialDriverPackage? TryGetCached() => Directory.Exists(CacheDirectory)
        && Directory.EnumerateFiles(CacheDirectory, "*.sys").FirstOrDefault() is { } driver ? new AmiOfficialDriverPackage(driver, "cache") : null;

    /// <summary>No download location ships with this build: the package has to be imported from a file the user obtained.</summary>
    public static Task<AmiOfficialDriverPackage> AcquireOfficialAsync(bool licenseAccepted) => Task.FromException<AmiOfficialDriverPackage>(
        new InvalidOperationException(licenseAccepted
            ? "The AMI driver package cannot be downloaded by this build; import it with --ami-driver-source=<zip or folder>."
            : "The AMI download license was not accepted."));
}

/// <summary>No licence text for the AMI download ships with this build, so consent cannot be given here.</summary>
public static class AmiDownloadLicenseConsent
{
    public static bool Prompt() => false;
}

/// <summary>
/// HII buffer reads and writes through AMI's SMM interface via AMI's Windows kernel driver. That driver and its transport are not part of
/// this build: the backend obtains the driver package (import, cache or consent) on Windows and otherwise reports itself not available.
/// </summary>
public sealed class AmiSmmHiiBufferBackend(Func<AmiOfficialDriverPackage> packageFactory, bool writesEnabled) : IHiiBufferBackend, IDisposable
{
    private string? _status;

    public string Name => "AMI SMM";

    private string Status()
    {
        if (_status is not null) return _status;
        if (!OperatingSystem.IsWindows()) return _status = "AMI SMM: not available on this system (Windows kernel driver).";
        try
        {
            var package = packageFactory();
            return _status = $"AMI SMM: not available (no SMM transport for {Path.GetFileName(package.DriverPath)} in this build).";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return _status = "AMI SMM: not available (" + ex.Message + ")";
        }
    }

    public HiiBufferBackendReadResult Read(HiiBufferTarget target) => new(false, null, Status());

    public HiiBufferBackendWriteResult Write(HiiBufferTarget target, ulong expectedValue, ulong newValue) =>
        new(false, writesEnabled ? Status() : "AMI SMM: writes are not enabled.");

    public void Dispose() { }
}
