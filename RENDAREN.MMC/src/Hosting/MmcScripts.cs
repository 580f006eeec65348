/*
 * Turns script text whose leading "#" comment lines carry "rendaren." headers into an immutable
 * script description, then checks each context and each set of caller values against it. Parse
 * reads and validates the headers, picks a title for the UI language, hashes the whole text and
 * attaches the parameters found by ExtensionParameter.Read. Matches and ValidateParameters work
 * only on the record that Parse returns. The small records at the end describe the snap-in, the
 * selected items and the console that a context refers to.
 */
namespace RENDAREN.MMC.Hosting;

internal sealed record ExtensionScript(
    string Id, string FilePath, string Hash, string Title,
    string[] SnapIns, Guid? NodeType, string Selection, bool Admin, bool Confirm)
{
    public IReadOnlyList<ExtensionParameter> Parameters { get; init; } = Array.Empty<ExtensionParameter>();

    internal IReadOnlyDictionary<string, string> ValidateParameters(IReadOnlyDictionary<string, string> values)
    {
        // Keys are case-insensitive, so "Path" and "path" sent together make TryAdd fail and throw
        // rather than one overriding the other.
        var checkedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values ?? new Dictionary<string, string>())
        {
            if (!Parameters.Any(parameter => parameter.Name.Equals(value.Key, StringComparison.OrdinalIgnoreCase))
                || !checkedValues.TryAdd(value.Key, value.Value))
            {
                throw new InvalidDataException(Strings.Extensions_InvalidParameters);
            }
        }
        // Blank values count as absent: a required parameter throws, an optional one is removed,
        // so {"path":"  "} with an optional path returns an empty dictionary. Other values longer
        // than 4096 characters or holding a NUL also throw.
        foreach (var parameter in Parameters)
        {
            if (!checkedValues.TryGetValue(parameter.Name, out var checkedValue)
                || string.IsNullOrWhiteSpace(checkedValue))
            {
                if (parameter.Required) throw new InvalidDataException(string.Format(Strings.Extensions_ParameterRequired, parameter.Name));
                checkedValues.Remove(parameter.Name);
            }
            else if (checkedValue.Length > 4096 || checkedValue.Contains('\0'))
            {
                throw new InvalidDataException(Strings.Extensions_InvalidParameters);
            }
        }
        return checkedValues;
    }

    public bool Matches(ExtensionContext context)
    {
        // "FX:{guid}" or a bare GUID is compared with the snap-in CLSID, and any other target is
        // compared with the snap-in name, ignoring case.
        var snapInMatches = SnapIns.Any(target => Guid.TryParse(
            target.StartsWith("FX:", StringComparison.OrdinalIgnoreCase) ? target[3..] : target,
            out var clsid) ? clsid == context.SnapIn.Clsid : string.Equals(target, context.SnapIn.Name,
            StringComparison.OrdinalIgnoreCase));
        if (!snapInMatches) return false;
        // All is true for an empty selection, so a node type only rejects when some selected item
        // has another type.
        if (NodeType is not null && !context.Selection.All(item => item.NodeType == NodeType)) return false;
        // The comparison is case-sensitive, and Parse has already lowercased Selection.
        return Selection is "any" || Selection == context.SelectionKind;
    }

    /// <summary>
    /// Gives 64 uppercase hex characters of SHA-256 over the UTF-8 text.
    /// </summary>
    internal static string ContentHash(string text) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    internal static ExtensionScript Parse(string path, string text, System.Globalization.CultureInfo? culture = null)
    {
        if (text.Contains('\0')) throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Scanning skips blank lines and plain comments and stops at the first line not starting
        // with '#'. A comment starting "rendaren" plus a dot, space or colon must be a full
        // header, so "# rendaren: x" throws.
        foreach (var line in text.TrimStart('\uFEFF').Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            if (!trimmed.StartsWith('#')) break;
            if (!System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^#\s*rendaren[.\s:]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
            var match = System.Text.RegularExpressions.Regex.Match(
                trimmed, @"^#\s*rendaren\.([\w.]+)\s*:\s*(.*)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Keys are lowercased first, so duplicates that differ only in case throw.
            if (!match.Success || !headers.TryAdd(match.Groups[1].Value.ToLowerInvariant(), match.Groups[2].Value.Trim()))
            {
                throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
            }
        }
        foreach (var key in headers.Keys)
        {
            // "title.en" and "title.de" are the only localized title keys accepted.
            if (key is not ("id" or "snapin" or "node" or "title" or "admin" or "title.en" or "title.de"
                or "selection" or "confirm"))
            {
                throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
            }
        }
        string Required(string key)
        {
            if (!headers.TryGetValue(key, out var value) || value.Length == 0) throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
            return value;
        }
        bool Boolean(string key, bool fallback)
        {
            if (!headers.TryGetValue(key, out var value)) return fallback;
            if (!bool.TryParse(value, out var parsed)) throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
            return parsed;
        }
        var id = Required("id");
        // An id starts with a letter or digit and is at most 80 characters long.
        if (!System.Text.RegularExpressions.Regex.IsMatch(id, @"^[a-zA-Z0-9][a-zA-Z0-9._-]{0,79}$"))
            throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
        // "FX:{guid}; Services;" gives two targets, and the empty last piece is dropped.
        var snapIns = Required("snapin").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        if (snapIns.Length == 0 || snapIns.Any(s => s.Contains('*'))) throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
        // A German UI gives "de", so a non-empty title.de wins. Other languages keep "title",
        // because no other suffix passes the key check.
        var suffix = (culture ?? System.Globalization.CultureInfo.CurrentUICulture).TwoLetterISOLanguageName;
        var title = Required("title");
        if (headers.TryGetValue($"title.{suffix}", out var localized) && localized.Length > 0) title = localized;
        Guid? nodeType = null;
        // A missing node or "*" leaves nodeType null, which Matches treats as any type.
        if (headers.TryGetValue("node", out var node) && node != "*")
        {
            if (!Guid.TryParse(node, out var guid)) throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
            nodeType = guid;
        }
        var selection = headers.GetValueOrDefault("selection", "any").ToLowerInvariant();
        if (selection is not ("node" or "result" or "any")) throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
        var parameters = ExtensionParameter.Read(text);
        // The path is made absolute. admin defaults to false and confirm to true.
        return new ExtensionScript(
            id, System.IO.Path.GetFullPath(path), ContentHash(text), title, snapIns, nodeType, selection,
            Boolean("admin", false), Boolean("confirm", true)) { Parameters = parameters };
    }
}

internal sealed record ExtensionSnapIn(Guid Clsid, string Name);
internal sealed record ExtensionItem(string Name, string Path, Guid? NodeType,
    IReadOnlyDictionary<string, string> Properties, string? Id = null);
internal sealed record ExtensionConsole(string FilePath, string Name);
