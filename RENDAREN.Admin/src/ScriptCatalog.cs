/*
 * Builds the list of diagnostic checks from PowerShell scripts embedded in the assembly and from
 * .ps1 files in two directories. Each script's keyed header comments become its id, name, order
 * and other fields. Load failures are gathered as problem strings instead of being thrown. The
 * catalog is loaded lazily on first access to All or Problems and cached until Refresh replaces
 * it. Script and ActionScript build a runnable script: mode and id variables, then the common
 * embedded script, then text assignments, then the check body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace RENDAREN.Admin;

/// <summary>
/// One diagnostic check.
/// </summary>
public sealed record DiagnosticRecipe(string Id, string Name, string Description, string Origin, string Body,
    string Category = "", string Keywords = "", int Order = 1000, bool Health = false, string Related = "")
{
    /// <summary>Tools of the suite this check relates to.</summary>
    public IReadOnlyList<string> RelatedTools
        => Related.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// External checks carry their full file path as origin, so only embedded checks match this
    /// marker.
    /// </summary>
    public bool BuiltIn => Origin == ScriptCatalog.BuiltInOrigin;
    /// <summary>
    /// Text entries for the check, merged over the common texts whenever a script is composed.
    /// </summary>
    public IReadOnlyDictionary<string, string> Texts { get; init; } = new Dictionary<string, string>();
}

/// <summary>The parsed catalog plus the origins that failed to load.</summary>
public sealed record CheckCatalog(IReadOnlyList<DiagnosticRecipe> Recipes, IReadOnlyList<string> Problems);

public static partial class ScriptCatalog
{
    public const string BuiltInOrigin = "eingebaut";
    /// <summary>
    /// This value is both the reserved id of the composite check and the header key that marks a
    /// check for inclusion in it.
    /// </summary>
    public const string HealthId = "health";

    /// <summary>
    /// Null until All or Problems is first read; both share this cache, so reading either one loads
    /// both lists.
    /// </summary>
    private static CheckCatalog current;

    /// <summary>All checks, ordered by their order value and then by name.</summary>
    public static IReadOnlyList<DiagnosticRecipe> All => (current ??= Load(Directories)).Recipes;
    public static IReadOnlyList<string> Problems => (current ??= Load(Directories)).Problems;

    /// <summary>Reloads the catalog, so check files dropped in while the window stays open are picked up.</summary>
    public static void Refresh() => current = Load(Directories);

    /// <summary>
    /// Embedded scripts are added first, then each existing directory in order, with files sorted
    /// case-insensitively. Because the first recipe with an id wins, an embedded check cannot be
    /// replaced by a file.
    /// </summary>
    public static CheckCatalog Load(IEnumerable<string> directories)
    {
        var recipes = new List<DiagnosticRecipe>();
        var problems = new List<string>();

        // common.ps1 is left out here because Compose prepends it to every script rather than
        // treating it as a check.
        var resources = Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith("RENDAREN.Admin.Scripts.") && n.EndsWith(".ps1") && n != "RENDAREN.Admin.Scripts.common.ps1");
        foreach (var resource in resources)
        {
            // The resource name is cut down to its middle part as the text key; for example
            // "RENDAREN.Admin.Scripts.storage.ps1" gives "storage".
            Add(ReadResource(resource), BuiltInOrigin,
                () => ScriptTexts.BuiltIn(resource["RENDAREN.Admin.Scripts.".Length..^".ps1".Length]));
        }

        foreach (var directory in directories.Where(Directory.Exists))
        {
            try
            {
                // If the directory cannot be opened, one problem is recorded for it and all of its
                // files are skipped.
                using var trusted = new TrustedCheckFiles(directory);
                foreach (var file in Directory.GetFiles(directory, "*.ps1").Order(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        // Companion text files are read through the same reader, and null is
                        // passed for paths that do not exist.
                        Add(trusted.Read(file), file,
                            () => ScriptTexts.External(file, path => File.Exists(path) ? trusted.Read(path) : null));
                    }
                    catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.ComponentModel.Win32Exception)
                    {
                        // A single unreadable file is recorded, and the remaining files still
                        // load.
                        problems.Add($"{file}: {e.Message}");
                    }
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.ComponentModel.Win32Exception)
            {
                problems.Add($"{directory}: {e.Message}");
            }
        }

        // The built-in health check runs all report checks and lists their names.
        var common = ScriptTexts.BuiltIn("common");
        // Sorted by Order only; OrderBy is stable, so ties keep their load order.
        var reportChecks = recipes.Where(r => r.Health).OrderBy(r => r.Order).ToList();
        // The composite body repeats, for each report check, an assignment of
        // $RendarenCurrentCheckId, that check's merged texts and its body. Its Order stays at the
        // default of 1000.
        recipes.Add(new DiagnosticRecipe(HealthId, Strings.Health_Name,
            string.Format(Strings.Health_Description, string.Join(", ", reportChecks.Select(r => r.Name))), BuiltInOrigin,
            string.Join("\n", reportChecks.Select(r => "$RendarenCurrentCheckId = '" + r.Id + "'\n" + ScriptTexts.Assignment(Merge(common, r.Texts)) + r.Body)),
            Category: "System")
        { Texts = common });

        // With Order 1000 as the default, checks without an order header sort by name after any
        // check with a smaller value.
        return new CheckCatalog(recipes.OrderBy(r => r.Order).ThenBy(r => r.Name).ToList(), problems);

        // Texts are resolved before validation. A FormatException from them drops the recipe and
        // is reported with its origin.
        void Add(string text, string origin, Func<Dictionary<string, string>> texts)
        {
            var header = Header(text);
            Dictionary<string, string> neutral;
            try { neutral = texts(); }
            catch (FormatException e)
            {
                problems.Add($"{origin}: {e.Message}");
                return;
            }
            var id = header.GetValueOrDefault("id", "");
            // A name from the neutral texts takes precedence over the header's name.
            var name = neutral.GetValueOrDefault("Name") ?? header.GetValueOrDefault("name", "");
            // For example "Storage" fails the pattern because of its uppercase letter, and
            // "health" is reserved for the composite check.
            if (!IdPattern().IsMatch(id) || id == HealthId || name.Length == 0)
            {
                problems.Add(string.Format(Strings.Catalog_InvalidHeader, origin));
                return;
            }
            // Duplicate ids keep the first recipe loaded and report the later one.
            if (recipes.Any(r => r.Id == id))
            {
                problems.Add(string.Format(Strings.Catalog_Duplicate, origin, id));
                return;
            }
            // "# rendaren.order: 20" gives 20, while a missing or non-numeric value gives 1000.
            // The health flag needs exactly "true", compared case-sensitively, so "True" does not
            // qualify.
            var order = header.GetValueOrDefault("order");
            recipes.Add(new DiagnosticRecipe(id, name,
                neutral.GetValueOrDefault("Description") ?? header.GetValueOrDefault("description", ""), origin, text.TrimStart('\uFEFF'),
                Category: header.GetValueOrDefault("category", ""), Keywords: header.GetValueOrDefault("keywords", ""),
                Order: int.TryParse(order, out var n) ? n : 1000, Health: header.GetValueOrDefault(HealthId) == "true",
                Related: header.GetValueOrDefault("related", ""))
            { Texts = neutral });
        }
    }

    /// <summary>
    /// Returns a new case-insensitive copy of first with every entry of second overriding it; for
    /// example common Name=A and check Name=B yield B.
    /// </summary>
    private static Dictionary<string, string> Merge(IReadOnlyDictionary<string, string> first, IReadOnlyDictionary<string, string> second)
    {
        var result = first.ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in second)
        {
            result[key] = value;
        }
        return result;
    }

    private static Dictionary<string, string> Header(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the leading block of blank or '#' lines is scanned, and the first code line ends
        // the header. Trimming also removes the '\r' left by Windows line endings.
        foreach (var line in text.TrimStart('\uFEFF').Split('\n').Select(l => l.Trim()).TakeWhile(l => l.Length == 0 || l.StartsWith('#')))
        {
            var match = HeaderPattern().Match(line);
            if (match.Success)
            {
                // Keys compare case-insensitively, and a repeated key keeps its last value.
                result[match.Groups[1].Value] = match.Groups[2].Value.Trim();
            }
        }
        return result;
    }

    /// <summary>Returns the recipe for an identifier; unknown identifiers are a programming error.</summary>
    public static DiagnosticRecipe Find(string id)
        => All.FirstOrDefault(r => r.Id == id)
            ?? throw new ArgumentException(Strings.Catalog_Unknown + " " + id, nameof(id));

    /// <summary>The complete script for a diagnostic check run, including the language-independent common section.</summary>
    public static string Script(string id)
        => Compose(id, "Check")
            + "\nConvertTo-Json -InputObject @($findings.ToArray()) -Depth 6\n";

    /// <summary>The complete script for the action of a check.</summary>
    public static string ActionScript(string id)
        => Compose(id, "Action") + "\nInvoke-RendarenAction\n";

    /// <summary>
    /// Find throws for an unknown id. The id can be quoted directly because it matched a recipe, so
    /// it is either pattern-valid or the health id, and neither contains a quote.
    /// </summary>
    private static string Compose(string id, string mode)
    {
        var recipe = Find(id);
        return $"$RendarenMode = '{mode}'\n$RendarenRecipeId = '{id}'\n"
            + ReadResource("RENDAREN.Admin.Scripts.common.ps1") + "\n"
            + ScriptTexts.Assignment(Merge(ScriptTexts.BuiltIn("common"), recipe.Texts))
            + recipe.Body;
    }

    private static string ReadResource(string name)
    {
        // A missing resource throws with its name as the message.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidOperationException(name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Directories scanned for external check files.</summary>
    public static IReadOnlyList<string> Directories { get; } =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENDAREN", "Checks"),
        Path.Combine(AppContext.BaseDirectory, "Checks"),
    ];

    /// <summary>Identifiers are restricted to lowercase letters, digits and hyphens.</summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]*$")]
    private static partial Regex IdPattern();

    /// <summary>Recognises a keyed header comment such as <c># rendaren.id: storage</c> in the script head.</summary>
    [GeneratedRegex(@"^#\s*rendaren\.(\w+)\s*:(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex HeaderPattern();
}
