/*
 * Locates a Sysinternals tool executable on Windows and checks that it carries a Microsoft
 * signature. Discover builds an ordered list of directories: fixed install and cache locations,
 * then caller-approved directories, then fully qualified PATH entries. It returns the first
 * candidate file that exists and passes IsTrustedMicrosoftBinary. That check first reads the
 * signer certificate's simple name, then passes the path to WinVerifyTrust through marshalled
 * WinTrustData and WinTrustFile blocks, whose unmanaged memory is released on dispose. The two
 * records carry the results of running a tool or capturing its output to a file.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace RENDAREN.ExternalTools;

public static class ExternalToolLocator
{
    public static string CacheDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "ExternalTools", "Sysinternals");

    /// <summary>
    /// Returns null on non-Windows, for excluded tools, for tools with no executable for this
    /// architecture, or when no directory yields an accepted file.
    /// </summary>
    public static ExternalToolInstallation? Discover(ExternalTool tool, IEnumerable<string>? approvedDirectories = null)
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (tool.Integration is ToolIntegration.Excluded || string.IsNullOrEmpty(tool.ExecutableForCurrentArchitecture)) return null;
        // Order sets precedence: the first matching directory wins, so the install or cache
        // locations beat caller-approved directories and PATH.
        var directories = new[]
        {
            ExternalToolInstaller.InstalledSuiteDirectory ?? Path.Combine(CacheDirectory, "Suite"),
            Path.Combine(CacheDirectory, tool.Id),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sysinternals"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Sysinternals Suite"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps")
        }.Concat(approvedDirectories ?? []).Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Where(Path.IsPathFullyQualified));
        foreach (var directory in directories)
        {
            try
            {
                // Caller-approved directories are not filtered in advance, so relative ones are
                // skipped here.
                if (!Path.IsPathFullyQualified(directory)) continue;
                var candidate = Path.GetFullPath(Path.Combine(directory, tool.ExecutableForCurrentArchitecture!));
                // A file that fails either check only moves the search on to the next directory.
                if (!File.Exists(candidate) || !IsTrustedMicrosoftBinary(candidate)) continue;
                var version = FileVersionInfo.GetVersionInfo(candidate).FileVersion;
                // FileVersion can be null when the executable has no version resource.
                return new(candidate, version, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.Cryptography.CryptographicException) { }
        }
        return null;
    }

    public static bool IsTrustedMicrosoftBinary(string path)
    {
        // CreateFromSignedFile throws on an unsigned file, and the catch below turns that into
        // false.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        try
        {
            using var publisher = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var name = publisher.GetNameInfo(X509NameType.SimpleName, false);
            // The cheap name comparison runs before the costlier WinVerifyTrust call, rejecting
            // non-Microsoft signers early.
            if (!string.Equals(name, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase) && !string.Equals(name, "Microsoft Windows Publisher", StringComparison.OrdinalIgnoreCase)) return false;
            using var trust = new WinTrustData(path);
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            // WinVerifyTrust reports success as zero; any other status yields false.
            return WinVerifyTrust(IntPtr.Zero, ref action, trust) == 0;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(IntPtr window, ref Guid action, [In, Out] WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustData : IDisposable
    {
        /// <summary>
        /// The size is the marshalled layout size, which the native API reads to identify the
        /// structure.
        /// </summary>
        public uint cbStruct = (uint)Marshal.SizeOf<WinTrustData>();
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice = 2, fdwRevocationChecks, dwUnionChoice = 1;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags = 0x00001000, dwUIContext;
        public IntPtr pSignatureSettings;
        /// <summary>
        /// The file descriptor is copied into unmanaged memory because the native structure holds
        /// it by pointer.
        /// </summary>
        public WinTrustData(string file)
        {
            var info = new WinTrustFile { cbStruct = (uint)Marshal.SizeOf<WinTrustFile>(), filePath = file };
            pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFile>());
            Marshal.StructureToPtr(info, pFile, false);
        }
        /// <summary>
        /// DestroyStructure frees the marshalled path string before the block itself is freed.
        /// Zeroing pFile makes a second Dispose a no-op.
        /// </summary>
        public void Dispose() { if (pFile != IntPtr.Zero) { Marshal.DestroyStructure<WinTrustFile>(pFile); Marshal.FreeHGlobal(pFile); pFile = IntPtr.Zero; } }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFile { public uint cbStruct; public string filePath; public IntPtr hFile, knownSubject; }
}

public sealed record ExternalToolRunResult(string ToolId, string ExecutableVersion, DateTimeOffset CapturedAtUtc, int ExitCode, byte[] StandardOutput, string StandardError);
public sealed record ExternalToolCaptureResult(string ToolId, string ExecutableVersion, DateTimeOffset CapturedAtUtc, string OutputPath, long Bytes, string StandardError);
