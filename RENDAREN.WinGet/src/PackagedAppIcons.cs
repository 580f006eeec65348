/*
 * The constructor builds the package list once, and Get later matches a package against that list.
 * For each package, the constructor gathers its folders, its display names and its logo
 * references. Get turns each logo reference into candidate files through AssetPaths, which sorts
 * them with AssetScore, and returns the first file that PackageIcons can read.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace RENDAREN.WinGet;

/// <summary>
/// Reads the logo references declared by installed MSIX manifests and fetches
/// the matching asset. Packages are taken from the user's repository registration;
/// each package's AppxManifest.xml is read from its root folder or its package path.
/// </summary>
internal sealed class PackagedAppIcons
{
   internal PackagedAppIcons()
   {
      try
      {
         using var repository = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
             @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
         if (repository is null)
         {
            return;
         }

         // Each subkey name is a package full name; a failure while reading one package skips only
         // that package.
         foreach (var fullName in repository.GetSubKeyNames())
         {
            try
            {
               using var package = repository.OpenSubKey(fullName);
               // Packages without a local root folder are left out before any native call or file
               // access.
               if (package?.GetValue("PackageRootFolder") is not string root || !PackageIcons.IsLocalPath(root))
               {
                  continue;
               }

               var roots = new List<string> { root };
               var packagePath = new System.Text.StringBuilder(32768);
               // The length is passed by reference in characters, taken from the buffer's
               // capacity; a return of zero means the call succeeded.
               var packagePathSize = (uint)packagePath.Capacity;
               if (GetPackagePathByFullName(fullName, ref packagePathSize, packagePath) == 0 &&
                   PackageIcons.IsLocalPath(packagePath.ToString()))
               {
                  roots.Add(packagePath.ToString());
               }

               // The manifest is taken from the first root that holds one, so the registry root
               // folder is preferred over the path returned by the native call.
               var manifest = roots.Select(r => Path.Combine(r, "AppxManifest.xml")).FirstOrDefault(File.Exists);
               if (manifest is null)
               {
                  continue;
               }

               // Packages that allow external content may keep their assets
               // outside the package folder.
               var document = ReadManifest(manifest);
               if (document.Descendants().Any(e => e.Name.LocalName == "AllowExternalContent" &&
                  e.Value.Equals("true", StringComparison.OrdinalIgnoreCase)))
               {
                  try
                  {
                     // The size is reset because the earlier call may have overwritten it with the
                     // length it wrote.
                     packagePathSize = (uint)packagePath.Capacity;
                     if (GetPackagePathByFullName2(fullName, PackagePathEffectiveExternal, ref packagePathSize, packagePath) == 0
                         && PackageIcons.IsLocalPath(packagePath.ToString()))
                     {
                        roots.Add(packagePath.ToString());
                     }
                  }
                  catch (EntryPointNotFoundException) { }
               }

               // Without an Identity Name attribute, the identity falls back to the text before
               // the first underscore of the full name.
               var identity = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "Identity")?
                  .Attribute("Name")?.Value ?? fullName.Split('_')[0];
               // Names come from DisplayName elements and VisualElements attributes, with resource
               // references resolved. Empty results, including failed lookups, are dropped, and
               // duplicates are removed regardless of case.
               var names = document.Descendants().Where(e => e.Name.LocalName == "DisplayName").Select(e => e.Value)
                  .Concat(document.Descendants().Where(e => e.Name.LocalName == "VisualElements")
                     .Select(e => (string?)e.Attribute("DisplayName") ?? ""))
                  .Select(n => ResolveName(fullName, identity, n)).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
               _entries.Add(new Entry(fullName, identity, [.. roots.Distinct(StringComparer.OrdinalIgnoreCase)], names, [.. LogoReferences(document)]));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or XmlException or ArgumentException) { }
         }
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
   }

   /// <summary>
   /// Reads through XmlReader with DTD processing prohibited, no resolver and
   /// the document size capped, so a manifest cannot expand entities.
   /// </summary>
   private static XDocument ReadManifest(string path)
   {
      using var reader = XmlReader.Create(path, new XmlReaderSettings
      {
         DtdProcessing = DtdProcessing.Prohibit,
         XmlResolver = null,
         MaxCharactersInDocument = 4194304,
      });
      return XDocument.Load(reader);
   }

   private static IEnumerable<string> LogoReferences(XDocument document)
   {
      // OrderBy is stable and false sorts before true, so elements with AppListEntry="none" come
      // last and the others keep their document order.
      var visible = document.Descendants().Where(e => e.Name.LocalName == "VisualElements")
         .OrderBy(e => (string?)e.Attribute("AppListEntry") == "none").ToArray();
      // The outer loop runs over attribute names, so every Square44x44Logo reference is yielded
      // before any Square30x30Logo reference, and so on. References from Properties/Logo are
      // yielded after all of these.
      foreach (var name in new[] { "Square44x44Logo", "Square30x30Logo", "Square150x150Logo", "Logo" })
      {
         foreach (var element in visible)
         {
            if (element.Attribute(name)?.Value is { Length: > 0 } value)
            {
               yield return value;
            }
         }
      }
      foreach (var properties in document.Descendants().Where(e => e.Name.LocalName == "Properties"))
      {
         foreach (var logo in properties.Elements().Where(e => e.Name.LocalName == "Logo"))
         {
            yield return logo.Value;
         }
      }
   }

   internal System.Drawing.Image? Get(PackageInfo package)
   {
      // An id of the form "MSIX\<full name>" is matched only on the exact full name. Any other id
      // is compared, ignoring case, with the identity and the resolved display names.
      var localId = package.InstalledId.Length > 0 ? package.InstalledId : package.Id;
      var fullName = localId.StartsWith(@"MSIX\", StringComparison.OrdinalIgnoreCase) ? localId[5..] : null;
      foreach (var entry in _entries.Where(e => fullName is not null
         ? e.FullName.Equals(fullName, StringComparison.OrdinalIgnoreCase)
         : e.Identity.Equals(localId, StringComparison.OrdinalIgnoreCase)
            || e.Identity.Equals(package.Id, StringComparison.OrdinalIgnoreCase)
            || e.Names.Contains(package.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            || e.Names.Contains(package.InstalledName.Trim(), StringComparer.OrdinalIgnoreCase)))
      {
         // Logo order comes first, then root order, then the score order of candidate files, and
         // the first readable image stops the search.
         foreach (var reference in entry.Logos)
         {
            foreach (var root in entry.Roots)
            {
               foreach (var path in AssetPaths(root, reference))
               {
                  if (PackageIcons.ReadImage(path) is { } image)
                  {
                     return image;
                  }
               }
            }
         }
      }
      return null;
   }

   /// <summary>
   /// Returns the candidate files for a logo reference under one root, best first, and returns an
   /// empty list whenever the reference cannot be resolved inside that root.
   /// </summary>
   internal static IReadOnlyList<string> AssetPaths(string root, string reference)
   {
      try
      {
         // Rooted references and references containing a colon are rejected before any path is
         // combined.
         if (!PackageIcons.IsLocalPath(root) || Path.IsPathRooted(reference) || reference.Contains(':'))
         {
            return Array.Empty<string>();
         }
         // The trailing separator makes the prefix check below compare whole folder names, so a
         // root "C:\App" does not accept "C:\AppData\x".
         root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
         var requested = Path.GetFullPath(Path.Combine(root, reference));
         // After GetFullPath has collapsed any ".." segments, this check refuses any result that
         // lands outside the root.
         if (!requested.StartsWith(root, StringComparison.OrdinalIgnoreCase))
         {
            return Array.Empty<string>();
         }
         var folder = Path.GetDirectoryName(requested);
         if (!Directory.Exists(folder))
         {
            return Array.Empty<string>();
         }
         var stem = Path.GetFileNameWithoutExtension(requested);
         var extension = Path.GetExtension(requested);
         // For "Assets\Logo.png", the filters keep "Logo.png" and "Logo.scale-200.png". They
         // reject "LogoWide.png", which matches the wildcard but has a different stem, and any
         // name containing "contrast-".
         return Directory.EnumerateFiles(folder, stem + "*" + extension, SearchOption.TopDirectoryOnly)
            .Where(p => Path.GetFileNameWithoutExtension(p).Equals(stem, StringComparison.OrdinalIgnoreCase)
               || Path.GetFileNameWithoutExtension(p).StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase))
            .Where(p => !Path.GetFileName(p).Contains("contrast-", StringComparison.OrdinalIgnoreCase))
            .OrderBy(AssetScore).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
      {
         return Array.Empty<string>();
      }
   }

   /// <summary>
   /// A lower score ranks first. Every targetsize file ranks ahead of every scale or plain file,
   /// and altform variants rank after everything else.
   /// </summary>
   private static int AssetScore(string path)
   {
      var name = Path.GetFileName(path);
      var match = System.Text.RegularExpressions.Regex.Match(name, @"targetsize-(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      int score;
      if (match.Success && int.TryParse(match.Groups[1].Value, out var target))
      {
         // Sizes of 48 or more score their distance above 48, and smaller sizes score 548 minus
         // the size, so larger sizes are preferred over smaller ones. For example, targetsize-48
         // scores 0, targetsize-256 scores 208, and targetsize-32 scores 516.
         score = target >= 48 ? target - 48 : 548 - target;
      }
      else
      {
         var scale = System.Text.RegularExpressions.Regex.Match(name, @"scale-(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
         // Scales score by their distance from 200: scale-200 scores 1000 and scale-100 scores
         // 1100. A name with no scale scores 1300.
         score = 1000 + (scale.Success && int.TryParse(scale.Groups[1].Value, out var value)
            ? Math.Abs(value - 200) : 300);
      }
      if (name.Contains("_altform-", StringComparison.OrdinalIgnoreCase))
      {
         score += 2000;
      }
      return score;
   }

   private static string ResolveName(string fullName, string identity, string resource)
   {
      if (!resource.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
      {
         return resource;
      }
      // Twelve is the length of "ms-resource:".
      var suffix = resource[12..];
      var candidates = suffix.StartsWith("//", StringComparison.Ordinal)
         ? new[] { resource }
         : new[] { "ms-resource://" + identity + "/resources/" + suffix.TrimStart('/'),
                   "ms-resource://" + identity + "/" + suffix.TrimStart('/') };
      foreach (var candidate in candidates)
      {
         var buffer = new System.Text.StringBuilder(1024);
         // The source has the form "@{fullName?uri}". A return of zero with non-empty output
         // counts as resolved.
         if (SHLoadIndirectString($"@{{{fullName}?{candidate}}}", buffer, (uint)buffer.Capacity, 0) == 0 && buffer.Length > 0)
         {
            return buffer.ToString();
         }
      }
      // An empty string means no candidate resolved, and the constructor drops such names.
      return "";
   }

   private sealed record Entry(string FullName, string Identity, string[] Roots, string[] Names, string[] Logos);

   [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
   private static extern int GetPackagePathByFullName(string fullName, ref uint length, System.Text.StringBuilder path);

   private const int PackagePathEffectiveExternal = 5;

   [DllImport("kernelbase.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
   private static extern int GetPackagePathByFullName2(string fullName, int pathType, ref uint length, System.Text.StringBuilder path);

   [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
   private static extern int SHLoadIndirectString(string source, System.Text.StringBuilder output, uint size, nint reserved);

   /// <summary>
   /// The list is filled only by the constructor and read by Get.
   /// </summary>
   private readonly List<Entry> _entries = new();
}
