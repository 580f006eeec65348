/*
 * Finds the OEM BIOS-setting WMI classes of Dell, Lenovo and HP, reads their settings, and matches
 * those settings with stored IFR one-of and checkbox questions. Discover queries each known class
 * and turns a query failure into an unavailable interface instead of an exception. Lenovo reports
 * each setting as one combined string, while the other two vendors use separate properties.
 * OemSetupMatcher normalizes prompts and choice texts to uppercase letters and digits, and keeps a
 * setting only if it names one question, every choice maps to a distinct option value, and any
 * known question value agrees.
 */
using System.Management;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Sources;

public sealed record OemWmiSetting(string Name, string Value, IReadOnlyList<string> Choices);

public sealed record OemWmiInterface(string Vendor, string Namespace, string ClassName, bool Available, string Detail, IReadOnlyList<OemWmiSetting> Settings);

/// <summary>The BIOS-setting WMI classes of Dell, Lenovo and HP. Read only; off Windows there is no WMI and the list is empty.</summary>
public static class OemWmiDiscovery
{
    /// <summary>
    /// Each entry is a vendor, a WMI namespace and a class; the vendor string also selects how
    /// Query reads the properties.
    /// </summary>
    private static readonly (string Vendor, string Namespace, string ClassName)[] Classes =
    [
        ("Dell", @"root\dcim\sysman", "DCIM_BIOSEnumeration"), ("Lenovo", @"root\wmi", "Lenovo_BiosSetting"),
        ("HP", @"root\HP\InstrumentedBIOS", "HP_BIOSEnumeration"),
    ];

    /// <summary>All vendors' classes, or only those of <paramref name="vendor"/> when given.</summary>
    public static IReadOnlyList<OemWmiInterface> Discover(string? vendor = null, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) return [];
        // The vendor filter ignores case, so "dell" selects the Dell class; an unknown vendor
        // yields an empty list.
        return [.. Classes.Where(x => vendor is null || string.Equals(x.Vendor, vendor, StringComparison.OrdinalIgnoreCase)).Select(x =>
        {
            // Cancellation is checked before each class query; a query already running is not
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            return Query(x.Vendor, x.Namespace, x.ClassName);
        })];
    }

    private static OemWmiInterface Query(string vendor, string ns, string className)
    {
        try
        {
            // All instances of the class are read; each one is disposed after its setting is
            // taken.
            using var searcher = new ManagementObjectSearcher(new ManagementScope(ns), new ObjectQuery("SELECT * FROM " + className));
            var settings = new List<OemWmiSetting>();
            foreach (var item in searcher.Get().Cast<ManagementBaseObject>())
                using (item)
                {
                    if (vendor == "Lenovo")
                    {
                        // CurrentSetting is "Name,Value" or "Name,Value;[Optional:a,b,c]".
                        var text = item["CurrentSetting"] as string ?? "";
                        // Only the first "[Optional:" part after the semicolon is used. The pair
                        // is split at the first comma only, so a value containing commas stays
                        // whole.
                        var parts = text.Split(';');
                        var pair = parts[0].Split([','], 2);
                        // Entries with an empty name are skipped.
                        if (pair[0].Length == 0) continue;
                        // For "[Optional:Disable,Enable]", trimming the brackets leaves
                        // "Optional:Disable,Enable", and dropping the 9 characters of "Optional:"
                        // gives the choices Disable and Enable.
                        var choices = parts.Skip(1).FirstOrDefault(p => p.StartsWith("[Optional:", StringComparison.OrdinalIgnoreCase))?.Trim('[', ']')[9..].Split(',');
                        settings.Add(new OemWmiSetting(pair[0], pair.Length > 1 ? pair[1] : "", choices ?? []));
                    }
                    else
                    {
                        // Dell keeps the name in AttributeName, and HP in Name.
                        var name = (item[vendor == "Dell" ? "AttributeName" : "Name"] as string) ?? "";
                        // An array value is joined with commas, and a missing value becomes an
                        // empty string.
                        var current = item["CurrentValue"] switch { string[] values => string.Join(",", values), var value => value?.ToString() ?? "" };
                        settings.Add(new OemWmiSetting(name, current, item["PossibleValues"] as string[] ?? []));
                    }
                }
            return new OemWmiInterface(vendor, ns, className, true, $"{settings.Count} settings", settings);
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // An inaccessible or absent class is reported as unavailable with the exception
            // message and no settings.
            return new OemWmiInterface(vendor, ns, className, false, ex.Message, []);
        }
    }
}

public sealed record OemMatchOption(ulong Value, string ProviderValue);

public sealed record OemSetupMatch(string ProviderKey, string Prompt, FirmwareSetupVarStoreKind StoreKind, string? StoreName, Guid FormSetGuid, Guid StoreGuid,
    ushort VarStoreId, int Offset, int Width, int? BitOffset, int? BitWidth, ushort QuestionId, IReadOnlyList<OemMatchOption> Options);

public sealed record OemSetupRejection(string ProviderKey, string Reason);

public sealed record OemSetupMatchResult(IReadOnlyList<OemSetupMatch> Matches, IReadOnlyList<OemSetupRejection> Rejected);

/// <summary>
/// Pairs OEM name/value settings with stored IFR questions: the prompt must name exactly one question (letters and digits, case ignored), every
/// provider choice must name one option (a checkbox takes Disabled/Enabled), and where the question's value is known the provider's current
/// value must be that option.
/// </summary>
public static class OemSetupMatcher
{
    /// <summary>
    /// Index 0 holds the words read as a cleared checkbox, and index 1 the words read as a set one;
    /// Key-normalized choices are compared against them.
    /// </summary>
    private static readonly string[][] Booleans = [["DISABLED", "DISABLE", "OFF", "FALSE", "NO"], ["ENABLED", "ENABLE", "ON", "TRUE", "YES"]];

    /// <summary>
    /// Keeps letters and digits in uppercase, so "Wake on LAN" and "WakeOnLAN" both become
    /// "WAKEONLAN".
    /// </summary>
    private static string Key(string text) => new([.. text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);

    public static OemSetupMatchResult Match((FirmwareSetupFormSet FormSet, IFirmwareSetupQuestionValueSource Values)[] forms, IReadOnlyList<OemWmiInterface> providers)
    {
        // Only one-of and checkbox questions with a known value width and a non-name/value store
        // are eligible. A question that appears in several forms is counted once per form set GUID
        // and question id, and the first occurrence is kept.
        var questions = forms.SelectMany(f => f.FormSet.Forms.SelectMany(x => x.Questions).Where(q => q.Type is "OneOf" or "Checkbox")
            .Select(q => (f.FormSet, f.Values, Question: q, Store: f.FormSet.VarStores.FirstOrDefault(s => s.VarStoreId == q.VarStoreId)))
            .Where(x => x.Store is { Kind: not FirmwareSetupVarStoreKind.NameValue } && x.Question.ValueWidth is not null))
            .GroupBy(x => (x.FormSet.Guid, x.Question.QuestionId)).Select(x => x.First()).ToArray();
        var matches = new List<OemSetupMatch>();
        var rejected = new List<OemSetupRejection>();
        foreach (var setting in providers.Where(x => x.Available).SelectMany(x => x.Settings))
        {
            // A setting whose name has no letters or digits never finds a candidate.
            var candidates = questions.Where(x => Key(x.Question.Prompt) == Key(setting.Name) && Key(setting.Name).Length > 0).ToArray();
            if (candidates.Length == 0) { rejected.Add(new(setting.Name, "no question: no stored one-of or checkbox has this prompt")); continue; }
            if (candidates.Length > 1) { rejected.Add(new(setting.Name, $"ambiguous prompt: {candidates.Length} questions")); continue; }
            var (formSet, values, question, store) = candidates[0];
            var options = new List<OemMatchOption>();
            // A setting without choices is checked through its current value alone.
            foreach (var choice in setting.Choices.Count > 0 ? setting.Choices : [setting.Value])
            {
                // A checkbox choice maps to 0 or 1 through the boolean words. A one-of choice maps
                // to every option whose text has the same key, and an option value that Parse
                // cannot read gives null.
                var found = question.Type == "Checkbox"
                    ? Enumerable.Range(0, 2).Where(i => Booleans[i].Contains(Key(choice))).Select(i => (ulong?)(ulong)i).ToArray()
                    : question.Options.Where(o => Key(o.Text) == Key(choice)).Select(o => Parse(o.Value)).ToArray();
                // A choice is kept only when exactly one non-null value matches, so two options
                // with the same text, or an unparsable value, drop it.
                if (found.Length == 1 && found[0] is { } value) options.Add(new OemMatchOption(value, choice));
            }
            // Every choice must have been kept and all mapped values must differ. Choices Disable
            // and Enable mapping to 0 and 1 pass, while both mapping to 0, or one not mapping at
            // all, rejects the setting.
            if (options.Count != (setting.Choices.Count > 0 ? setting.Choices.Count : 1) || options.Select(x => x.Value).Distinct().Count() != options.Count)
            {
                rejected.Add(new(setting.Name, $"options differ: {string.Join("/", setting.Choices)} vs {question.Prompt.Trim()}"));
                continue;
            }
            // The current value is looked up among the kept options; it is null when the
            // provider's value is not one of its own choices.
            var current = options.FirstOrDefault(x => Key(x.ProviderValue) == Key(setting.Value));
            // The current value is checked only when the value source knows the question's value.
            // If it does not, the match is accepted unchecked.
            if (values.TryGetQuestionValue(question.QuestionId, out var known) && (current is null || current.Value != known))
            {
                rejected.Add(new(setting.Name, $"value disagrees: provider {setting.Value}, question 0x{question.QuestionId:X4} holds {known}"));
                continue;
            }
            // The store is non-null because of the filter above. For a bit field, the offset is
            // the byte derived from VarStoreInfo, and VarStoreInfo itself is kept as the bit
            // offset; otherwise VarStoreInfo is the byte offset.
            matches.Add(new OemSetupMatch(setting.Name, question.Prompt.Trim(), store!.Kind, store.Name, formSet.Guid, store.Guid, store.VarStoreId,
                question.IsBitField ? FirmwareBitFieldValue.ByteOffset(question.VarStoreInfo) : question.VarStoreInfo, question.ValueWidth ?? 0,
                question.IsBitField ? question.VarStoreInfo : null, question.BitWidth, question.QuestionId, options));
        }
        return new OemSetupMatchResult(matches, rejected);
    }

    /// <summary>
    /// "0x1F" is read as hex, giving 31, and other text as decimal. Anything unparsable gives null,
    /// which excludes that option.
    /// </summary>
    private static ulong? Parse(string value) => value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? ulong.TryParse(value.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out var hex) ? hex : null
        : ulong.TryParse(value, out var number) ? number : null;
}
