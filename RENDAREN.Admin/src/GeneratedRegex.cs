/*
 * Backs the partial regex accessors of ScriptCatalog, DiagnosticRunner and CheckAction with static
 * compiled Regex instances, each built once per process.
 */
using System.Text.RegularExpressions;

// The bodies .NET's regex source generator would write for the [GeneratedRegex] methods (net48 has no generator).
namespace RENDAREN.Admin;

public static partial class ScriptCatalog
{
    /// <summary>
    /// Lowercase ids that start with a letter or digit; "disk-space" matches, while "-disk" and
    /// "Disk" do not.
    /// </summary>
    private static readonly Regex idPattern = new(@"^[a-z0-9][a-z0-9-]*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches "# rendaren.&lt;word&gt;: &lt;rest&gt;" in any case, capturing the word after the
    /// dot and everything after the colon.
    /// </summary>
    private static readonly Regex headerPattern = new(@"^#\s*rendaren\.(\w+)\s*:(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static partial Regex IdPattern() => idPattern;
    private static partial Regex HeaderPattern() => headerPattern;
}

public static partial class DiagnosticRunner
{
    /// <summary>
    /// Accepts only names like "Repair-Spooler": the prefix, then letters or digits.
    /// </summary>
    private static readonly Regex functionPattern = new(@"^Repair-[A-Za-z0-9]+$", RegexOptions.Compiled);
    private static partial Regex FunctionPattern() => functionPattern;
}

public sealed partial record CheckAction
{
    private static readonly Regex identifierPattern = new(@"^[A-Za-z][A-Za-z0-9]*$", RegexOptions.Compiled);
    private static partial Regex IdentifierPattern() => identifierPattern;
}
