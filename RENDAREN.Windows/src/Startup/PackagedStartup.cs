/*
 * Turns the startup tasks declared by the current user's installed packages into startup entries.
 * ReadPackages yields one StartupPackage for each package that is neither a framework nor a
 * resource package. Read gets its packages from locations.Packages, loads each AppxManifest.xml
 * and merges the declared tasks with the per-task state subkeys under the user hive. It then maps
 * each stored State value to a StartupState. The caught exception types become warnings for that
 * package, so the remaining packages are still read.
 */
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;
using Windows.Management.Deployment;

namespace RENDAREN.Windows.Startup;

/// <summary>
/// Reads startup tasks declared by installed packaged (MSIX, Store) applications.
/// </summary>
public static class PackagedStartup
{
    /// <summary>
    /// The per-user packages whose manifest might declare startup tasks: everything but frameworks and resource sets.
    /// </summary>
    public static IEnumerable<StartupPackage> ReadPackages(ICollection<string>? warnings = null)
    {
        // On anything but Windows the sequence is empty.
        if (!OperatingSystem.IsWindows())
            yield break;
        var manager = new PackageManager();

        foreach (var package in manager.FindPackagesForUser(""))
        {
            // The result is built inside the try block and yielded after it, because C# forbids
            // yield return inside a try block that has a catch clause.
            StartupPackage? result = null;
            try
            {
                if (package.IsFramework || package.IsResourcePackage)
                {
                    continue;
                }

                var folder = package.InstalledLocation.Path;
                var name = package.Id.Name;
                var publisher = package.Id.Publisher;
                // Display names can throw COMException, so the Id name and publisher stay as
                // fallbacks.
                try { name = package.DisplayName; } catch (COMException) { }
                try { publisher = package.PublisherDisplayName; } catch (COMException) { }

                // EffectivePath is only read on build 19041 or later; earlier systems use the
                // installed folder.
                result = new(
                    package.Id.FamilyName,
                    name,
                    publisher,
                    Path.Combine(folder, "AppxManifest.xml"),
                    OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) ? package.EffectivePath : folder);
            }
            catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException)
            {
                // When the message is blank, the HRESULT is shown instead, as 0x followed by eight
                // uppercase hex digits.
                warnings?.Add($"{package.Id.Name}: {(string.IsNullOrWhiteSpace(ex.Message) ? $"0x{ex.HResult:X8}" : ex.Message)}");
            }
            if (result is not null)
            {
                yield return result;
            }
        }
    }

    internal static IReadOnlyList<StartupEntry> Read(StartupLocations locations, bool withSignatures, ICollection<string> warnings)
    {
        var result = new List<StartupEntry>();
        var source = new StartupSource(StartupScope.User, StartupSourceKind.PackagedTask);

        foreach (var package in locations.Packages(warnings))
        {
            try
            {
                // Task ids are compared case-insensitively, and a later duplicate id overwrites an
                // earlier one.
                var declared = new Dictionary<string, (string Name, string Command, string? TargetPath, bool Enabled)>(StringComparer.OrdinalIgnoreCase);
                var manifest = (XDocument?)null;
                try
                {
                    // If loading fails, manifest stays null and the loop below sees no tasks, but
                    // tasks found only in the registry are still reported.
                    manifest = XDocument.Load(package.ManifestPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
                {
                    warnings?.Add($"{package.DisplayName}: {ex.Message}");
                }

                // Matching on LocalName ignores the namespace, so StartupTask elements from any
                // manifest namespace count.
                foreach (var task in manifest?.Descendants().Where(e => e.Name.LocalName == "StartupTask") ?? [])
                {
                    var id = (string?)task.Attribute("TaskId");
                    // Ids containing a backslash are skipped because the id becomes a registry
                    // subkey name and part of the FamilyName\taskId entry key.
                    if (string.IsNullOrWhiteSpace(id) || id.Contains('\\'))
                    {
                        continue;
                    }

                    var declaration = task.Parent!;
                    var application = task.Ancestors().FirstOrDefault(e => e.Name.LocalName == "Application");
                    var executable = (string?)declaration.Attribute("Executable") ?? (string?)application?.Attribute("Executable");
                    // For example, InstallPath C:\P with Executable app\x.exe gives
                    // C:\P\app\x.exe, and GetFullPath resolves any ".." segments.
                    var commonPath = string.IsNullOrWhiteSpace(executable) ? null : Path.GetFullPath(Path.Combine(package.InstallPath, executable));
                    var arguments = declaration.Attributes().FirstOrDefault(a => a.Name.LocalName == "Parameters")?.Value ?? "";
                    var name = (string?)task.Attribute("DisplayName") ?? package.DisplayName;
                    // An ms-resource reference is an unresolved resource name, so the package
                    // display name is shown instead.
                    if (name.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
                    {
                        name = package.DisplayName;
                    }
                    // The command becomes "C:\P\app\x.exe" --min when Parameters is "--min", or an
                    // empty string without an executable. Enabled is true only for a
                    // case-insensitive "true".
                    declared[id] = (name, commonPath is null ? "" : "\"" + commonPath + "\"" + (arguments.Length > 0 ? " " + arguments : ""), commonPath, string.Equals((string?)task.Attribute("Enabled"), "true", StringComparison.OrdinalIgnoreCase));
                }

                using var state = locations.UserHive.OpenSubKey(locations.PackageTaskRoot + @"\" + package.FamilyName);
                if (state is not null)
                {
                    foreach (var taskId in state.GetSubKeyNames())
                    {
                        using var key = state.OpenSubKey(taskId);
                        // A registry task that has an integer State but no manifest declaration is
                        // still listed, with no command and no target.
                        if (key?.GetValue("State") is int && !declared.ContainsKey(taskId))
                        {
                            declared[taskId] = (package.DisplayName, "", null, false);
                        }
                    }
                }

                foreach (var (taskId, declaration) in declared)
                {
                    using var key = state?.OpenSubKey(taskId);
                    // A missing key or State value falls back to the manifest default, and a
                    // non-integer value yields Unknown.
                    var decoded = key?.GetValue("State") switch
                    {
                        null => declaration.Enabled ? StartupState.DefaultEnabled : StartupState.DefaultDisabled,
                        0 or 1 => StartupState.Disabled,
                        2 => StartupState.Enabled,
                        3 => StartupState.PolicyDisabled,
                        4 => StartupState.PolicyEnabled,
                        _ => StartupState.Unknown,
                    };
                    var exists = declaration.TargetPath is not null && File.Exists(declaration.TargetPath);
                    // Without an existing file or a signature request, the signature is default,
                    // so the publisher falls back to package.Publisher.
                    var signature = withSignatures && exists ? FileSignature.Inspect(declaration.TargetPath!) : default;
                    var key_ = package.FamilyName + @"\" + taskId;
                    result.Add(new StartupEntry(source, key_, declaration.Name, declaration.Command, declaration.TargetPath, exists, decoded, null, signature.Publisher ?? package.Publisher, signature.State)
                    {
                        Location = locations.LocationOf(source, key_),
                        SignatureError = signature.Error,
                        HasCertificate = signature.HasCertificate,
                        ApplicationName = package.DisplayName,
                    });
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.Xml.XmlException or ArgumentException or COMException)
            {
                // Entries this package already added before the exception stay in the result.
                warnings?.Add($"{package.DisplayName}: {ex.Message}");
            }
        }

        return result;
    }
}
