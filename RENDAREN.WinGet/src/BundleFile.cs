using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENDAREN.WinGet;

/// <summary>One package in a shared bundle: enough to reinstall it on another PC.</summary>
/// <param name="InstallerOverride">Extra command-line arguments needed to install it
/// silently (e.g. "/VERYSILENT"). Optional, empty when the package installs silently
/// by itself. Kept because it's a fact about the package, not about one PC.</param>
public sealed record BundlePackage(string Id, string Name, string Source)
{
    // Hand-edited bundles may omit it; that means "nothing extra".
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string InstallerOverride { get; init; } = "";
}

/// <summary>A shared list of packages to reinstall on another PC, as one JSON file.</summary>
public sealed record PackageBundle(int FormatVersion, string Name, IReadOnlyList<BundlePackage> Packages)
{
    // Indented keeps the file readable and easy to hand-edit.
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    public string Description { get; init; } = "";

    public static PackageBundle Read(string path)
    {
        // A sane ceiling: a real bundle is a handful of KB. A multi-megabyte file is
        // almost certainly not one, so don't slurp it into memory and try to parse it.
        if (new System.IO.FileInfo(path).Length > 1 << 20)
        {
            throw new System.IO.InvalidDataException(Strings.Bundle_TooLarge);
        }

        var json = System.IO.File.ReadAllText(path);
        var bundle = JsonSerializer.Deserialize<PackageBundle>(json, Options)
                     ?? throw new System.IO.InvalidDataException(Strings.Bundle_Empty);
        bundle.Validate();
        return bundle;
    }

    public void Write(string path)
    {
        Validate();
        System.IO.File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
    }

    /// <summary>The bundle is read from a file the user picked, possibly auto-named and
    /// shared; treat its contents as untrusted: bounded counts and lengths, non-empty
    /// required fields, no control characters.</summary>
    public void Validate()
    {
        if (Description == null || Description.Length > 4000)
        {
            throw new System.IO.InvalidDataException(Strings.Bundle_DescriptionTooLong);
        }

        if (FormatVersion != 1)
        {
            throw new System.IO.InvalidDataException(Strings.Bundle_Version);
        }

        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 200)
        {
            throw new System.IO.InvalidDataException(Strings.Bundle_Name);
        }

        if (Packages == null || Packages.Count is < 1 or > 500)
        {
            throw new System.IO.InvalidDataException(Strings.Bundle_Count);
        }

        // Case-insensitive, so a case-differing duplicate is rejected too.
        // Source is part of the key: Id alone isn't unique across sources.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (BundlePackage package in Packages)
        {
            // \n, \r and \0 are excluded from the installer arguments.
            if (package == null || string.IsNullOrWhiteSpace(package.Id) || string.IsNullOrWhiteSpace(package.Source)
                || string.IsNullOrWhiteSpace(package.Name)
                || package.Id.Length > 256 || package.Source.Length > 256 || package.Name.Length > 512
                || package.InstallerOverride == null || package.InstallerOverride.Length > 8192
                || package.Id.Any(char.IsControl) || package.Source.Any(char.IsControl)
                || package.InstallerOverride.Any(c => c is '\0' or '\n' or '\r'))
            {
                throw new System.IO.InvalidDataException(Strings.Bundle_Entry);
            }

            if (!seen.Add(package.Source + "\n" + package.Id))
            {
                throw new System.IO.InvalidDataException(Strings.Bundle_Duplicate + " " + package.Id);
            }
        }
    }
}
