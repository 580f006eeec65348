/*
 * Turns a finding that is not Ok, Information or NotApplicable into read-only Sysinternals tool
 * plans, then turns each run's captured output into a Result with a summary, text content and, for
 * some tools, structured DiagnosticData. Plans picks tools from the finding's recipe, facts and
 * target; the caller runs each plan and passes the same finding, plan and output to Evaluate,
 * which branches on the tool id. CanonicalRegistryLocation is shared by the plan check and the
 * Autorunsc filter, so both compare paths in the same form.
 */
using System.Text.RegularExpressions;
using RENDAREN.ExternalTools;
using RENDAREN.SDK;
using RENDAREN.Theming;
using Strings = RENDAREN.Admin.Strings;

namespace RENDAREN.Admin;

/// <summary>Maps unchanged RENDAREN findings to read-only diagnostic evidence and formats the captured tool output.</summary>
internal static class SysinternalsFindingEvidence
{
    /// <summary>
    /// ProcessId is filled only for the listdlls and handle plans, and ServiceName only for
    /// accesschk; Evaluate depends on these to pick its formatter.
    /// </summary>
    internal sealed record Plan(string ToolId, string Label, int? ProcessId = null, string? ServiceName = null);
    internal sealed record Result(string Tool, string Version, DateTimeOffset CapturedAt, int ExitCode, string Summary, string Content)
    {
        /// <summary>
        /// Set for Autorunsc and process-tool results; left null for failed runs and AccessChk
        /// text.
        /// </summary>
        internal DiagnosticData? Data { get; init; }
    }

    internal static IReadOnlyList<Plan> Plans(Finding finding)
    {
        // A null finding or a healthy state yields an empty array, so no tool is offered.
        if (finding is null || FindingStates.Key(finding.State) is "Ok" or "Information" or "NotApplicable") return Array.Empty<Plan>();
        var plans = new List<Plan>();
        // Example: "Registry::HKEY_LOCAL_MACHINE\Software\X" canonicalises to "HKLM\Software\X"
        // and qualifies; a path under any other hive adds no plan.
        if (finding.RecipeId == "registry-integrity"
            && finding.Facts?.TryGetValue("RegistryPath", out var registryPath) == true
            && IsLocalRegistryLocation(registryPath)) plans.Add(new("autorunsc", "Autorunsc"));
        if (SysmonRegistryEvidence.ForFinding(finding) is not null) plans.Add(new("sysmon", "Sysmon"));
        // Check is later compared with Autorunsc item names, so it must hold 1 to 260 characters.
        if (finding.RecipeId == "startup" && finding.Check.Length is > 0 and <= 260 && finding.Actions?.Count > 0) plans.Add(new("autorunsc", "Autorunsc"));
        // ScmFailures must parse as a positive invariant integer ("3" passes, "0" or "three" do
        // not), and the name must start with a letter, digit or underscore and be at most 128
        // characters; "scmanager" is excluded in any case.
        if (finding.RecipeId == "services" && FindingStates.Key(finding.State) is "Warning" or "Error"
            && finding.Facts is not null
            && finding.Facts.TryGetValue("ServiceName", out var serviceName)
            && finding.Facts.TryGetValue("ScmFailures", out var failureText)
            && int.TryParse(failureText, System.Globalization.CultureInfo.InvariantCulture, out var failures)
            && failures > 0
            && !string.IsNullOrWhiteSpace(serviceName)
            && Regex.IsMatch(serviceName, @"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}\z")
            && !serviceName.Equals("scmanager", StringComparison.OrdinalIgnoreCase))
            plans.Add(new("accesschk", "AccessChk", ServiceName: serviceName));
        // NumberStyles.None rejects signs and whitespace, so " 12" or "+12" add nothing, and 0 is
        // excluded; a valid id adds two plans.
        if (finding.Target is { Kind: "process" } target
            && int.TryParse(target.Id, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var pid)
            && pid > 0)
        { plans.Add(new("listdlls", "ListDLLs", pid)); plans.Add(new("handle", "Handle", pid)); }
        // Labels are replaced by feature titles while order is kept; "handle" has no mapping and
        // passes its own id.
        return plans.Select(plan => plan with { Label = RendarenDiagnosticResults.FeatureTitle(plan.ToolId switch
        {
            "autorunsc" => "startup-mechanisms",
            "sysmon" => "registry-history",
            "accesschk" => "service-permissions",
            "listdlls" => "loaded-modules",
            _ => plan.ToolId})}).ToArray();
    }

    internal static Result Evaluate(Finding finding, Plan plan, ExternalToolRunResult output)
    {
        // Output from a different tool than the plan named is rejected rather than formatted.
        if (plan.ToolId != output.ToolId) throw new InvalidDataException("Evidence tool does not match the approved diagnostic plan.");
        // A nonzero exit keeps at most 4096 characters of standard error and sets no Data.
        if (output.ExitCode != 0) return new(output.ToolId, output.ExecutableVersion, output.CapturedAtUtc, output.ExitCode, Strings.External_Failed, Truncate(output.StandardError, 4096));
        if (plan.ToolId == "autorunsc")
        {
            var matches = FindAutorunscEntries(output.StandardOutput, finding);
            var summary = matches.Count == 0 ? Strings.External_NoMatches : string.Format(Strings.External_Matches, matches.Count);
            // Matches are joined by a blank line, while lines inside one entry use "\n".
            var content = matches.Count == 0 ? "" : string.Join(Environment.NewLine + Environment.NewLine,
                matches.Select(x => $"Category: {x.Category}\nEntry: {x.Name}\nLocation: {x.Location}\nProfile: {x.Profile}\nImage: {x.ImagePath}"));
            // The column keys match the record dictionary keys, and a file object is attached only
            // when the image path is not blank.
            return new(output.ToolId, output.ExecutableVersion, output.CapturedAtUtc, output.ExitCode, summary, content)
            {
                Data = new("startup-mechanisms", "Microsoft Sysinternals Autorunsc", output.ExecutableVersion, output.CapturedAtUtc, "captured",
                    new[] { new DiagnosticColumn("name", "Entry", DiagnosticValueKind.Text), new DiagnosticColumn("category", "Category", DiagnosticValueKind.Text),
                        new DiagnosticColumn("location", "Location", DiagnosticValueKind.Text), new DiagnosticColumn("profile", "Profile", DiagnosticValueKind.Text),
                        new DiagnosticColumn("path", "Image", DiagnosticValueKind.Text) },
                    matches.Select(item => new DiagnosticRecord(new Dictionary<string, object?> { ["name"] = item.Name, ["category"] = item.Category,
                        ["location"] = item.Location, ["profile"] = item.Profile, ["path"] = item.ImagePath },
                        string.IsNullOrWhiteSpace(item.ImagePath) ? null : new DiagnosticObject("file", item.ImagePath, item.Name))).ToArray(),
                    DiagnosticDataAdapters.Decode(output.StandardOutput), output.StandardError) { SourceBytes = output.StandardOutput, SourceStandardError = output.StandardError }
            };
        }
        // AccessChk output is kept as UTF-8 text cut at 100,000 characters, with no structured
        // Data.
        if (plan.ToolId == "accesschk" && plan.ServiceName is { Length: > 0 })
        {
            return new(output.ToolId, output.ExecutableVersion, output.CapturedAtUtc, output.ExitCode,
                string.Format(Strings.External_ServiceAclSummary, plan.ServiceName), Truncate(System.Text.Encoding.UTF8.GetString(output.StandardOutput), 100_000));
        }
        // Any remaining plan must be a handle or listdlls plan with a positive process id; every
        // other case throws.
        if (plan.ProcessId is not { } processId || processId <= 0 || plan.ToolId is not ("handle" or "listdlls"))
            throw new InvalidOperationException("No audited read-only evidence formatter exists.");
        var outputText = System.Text.Encoding.UTF8.GetString(output.StandardOutput);
        return new(output.ToolId, output.ExecutableVersion, output.CapturedAtUtc, output.ExitCode,
            string.Format(Strings.External_ProcessSummary, plan.ProcessId), Truncate(outputText, 100_000)) { Data = DiagnosticDataAdapters.Read(output, plan.ProcessId) };
    }

    /// <summary>
    /// Parses Autorunsc XML with DTDs prohibited, no resolver and a 32M-character cap, then keeps
    /// entries relevant to the finding.
    /// </summary>
    private static IReadOnlyList<AutorunEntry> FindAutorunscEntries(byte[] xml, Finding finding)
    {
        using var stream = new MemoryStream(xml, false);
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32 * 1024 * 1024 };
        using var reader = System.Xml.XmlReader.Create(stream, settings);
        var document = System.Xml.Linq.XDocument.Load(reader);
        if (document.Root?.Name.LocalName != "autoruns") throw new InvalidDataException("Unexpected Autorunsc XML root.");
        var result = new List<AutorunEntry>();
        // Only registry-integrity findings get an expected path; for startup it stays null and is
        // unused.
        var expectedPath = finding.RecipeId == "registry-integrity"
            && finding.Facts?.GetValueOrDefault("RegistryPath") is { } registryPath
            ? CanonicalRegistryLocation(registryPath) : null;
        int examined = 0;
        foreach (var item in document.Root.Elements().Where(x => x.Name.LocalName == "item"))
        {
            // The item count is checked before relevance, so more than 50,000 items throws even if
            // few match.
            if (++examined > 50_000) throw new InvalidDataException("Autorunsc output exceeds the allowed number of entries.");
            var name = Field("itemname"); var location = Field("location");
            // Registry findings match on canonical location, startup findings on item name equal
            // to Check, both ignoring case; other recipes never match.
            var relevant = finding.RecipeId switch
            {
                "registry-integrity" => expectedPath is { Length: > 0 } && CanonicalRegistryLocation(location).Equals(expectedPath, StringComparison.OrdinalIgnoreCase),
                "startup" => name.Length > 0 && name.Equals(finding.Check, StringComparison.OrdinalIgnoreCase),
                _ => false
            };
            if (!relevant) continue;
            // The cap is checked after relevance, so at most 100 matches are kept and the loop
            // stops when a 101st is found.
            if (result.Count == 100) break;
            result.Add(new(name, Field("category"), location, Field("profile"), Field("imagepath")));
            // Reads the first child with that local name ignoring case, trimmed, or "" when
            // absent.
            string Field(string key) => item.Elements().FirstOrDefault(ch => ch.Name.LocalName.Equals(key, StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? "";
        }
        return result;
    }

    private static bool IsLocalRegistryLocation(string? path)
    {
        // A null path becomes "" and fails all three prefix checks.
        var normalized = CanonicalRegistryLocation(path ?? "");
        return normalized.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(@"HKCU\", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(@"HKU\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "Microsoft.PowerShell.Core\Registry::HKEY_CURRENT_USER\Software\Run\" becomes
    /// "HKCU\Software\Run"; the longer provider prefix is removed before "Registry::" so no
    /// fragment remains.
    /// </summary>
    private static string CanonicalRegistryLocation(string path)
    {
        var value = path.Trim()
            .Replace(@"Microsoft.PowerShell.Core\Registry::", "", StringComparison.OrdinalIgnoreCase)
            .Replace(@"Registry::", "", StringComparison.OrdinalIgnoreCase)
            .Replace("HKEY_LOCAL_MACHINE", "HKLM", StringComparison.OrdinalIgnoreCase)
            .Replace("HKEY_CURRENT_USER", "HKCU", StringComparison.OrdinalIgnoreCase)
            .Replace("HKEY_USERS", "HKU", StringComparison.OrdinalIgnoreCase);
        // Example: "HKLM:\Software" becomes "HKLM\Software"; every ":\" in the string is replaced,
        // not just the first.
        if (value.StartsWith(@"HKLM:\", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(@"HKCU:\", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(@"HKU:\", StringComparison.OrdinalIgnoreCase))
            value = value.Replace(":\\", "\\", StringComparison.OrdinalIgnoreCase);
        return value.TrimEnd('\\');
    }
    /// <summary>
    /// Cuts by UTF-16 character count and appends a newline and the truncation notice only when the
    /// limit is exceeded.
    /// </summary>
    private static string Truncate(string input, int maximum) => input.Length <= maximum ? input : input[..maximum] + "\n" + Strings.External_Truncated;
    private sealed record AutorunEntry(string Name, string Category, string Location, string Profile, string ImagePath);
}
