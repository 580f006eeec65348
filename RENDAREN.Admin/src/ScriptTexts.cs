/*
 * Loads localized text tables from PowerShell-style .psd1 data, either embedded as assembly
 * resources or stored beside a script, and writes a merged table back out as a PowerShell
 * hashtable assignment. Load reads the neutral file and then each culture from general to
 * specific, so entries for the current UI culture override earlier ones by case-insensitive key.
 * Parse accepts one Key = 'text' or Key = "text" entry per line and throws a FormatException
 * naming the line for anything else.
 */
using System.Globalization;
using System.Text;

namespace RENDAREN.Admin;

public static class ScriptTexts
{
    /// <summary>
    /// Resource names use dots where the built path uses backslashes, so
    /// "RENDAREN.Admin.Scripts\de\X.psd1" is looked up as "RENDAREN.Admin.Scripts.de.X.psd1"; a
    /// missing resource yields null and that culture is skipped.
    /// </summary>
    public static Dictionary<string, string> BuiltIn(string name)
        => Load(path => Resource(path.Replace('\\', '.')), "RENDAREN.Admin.Scripts\\", name);

    public static Dictionary<string, string> External(string scriptPath)
        => Load(path => File.Exists(path) ? File.ReadAllText(path) : null,
            Path.GetDirectoryName(scriptPath) + Path.DirectorySeparatorChar,
            Path.GetFileNameWithoutExtension(scriptPath));

    /// <summary>
    /// Works like the overload above, but read must return null for a file that does not exist so
    /// Load skips it.
    /// </summary>
    public static Dictionary<string, string> External(string scriptPath, Func<string, string> read)
        => Load(read, Path.GetDirectoryName(scriptPath) +
            Path.DirectorySeparatorChar,
            Path.GetFileNameWithoutExtension(scriptPath));

    /// <summary>
    /// Returns the .psd1 paths that exist, neutral first and then from the current UI culture
    /// outward, e.g. X.psd1, de-DE\X.psd1, de\X.psd1.
    /// </summary>
    public static IEnumerable<string> ExternalFiles(string scriptPath)
    {
        var directory = Path.GetDirectoryName(scriptPath);
        var name = Path.GetFileNameWithoutExtension(scriptPath) + ".psd1";
        return Cultures().Select(culture => Path.Combine(directory, culture, name))
            .Prepend(Path.Combine(directory, name))
            .Where(File.Exists);
    }

    private static Dictionary<string, string> Load(
        Func<string, string?> read, string directory, string name)
    {
        var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // null stands for the neutral file; for de-DE the order is neutral, de, de-DE, so the
        // indexer assignment below lets the most specific culture win.
        foreach (var culture in Cultures().Reverse().Prepend(null))
        {
            var data = read(directory + (culture == null ? "" : culture + "\\") + name +
                ".psd1");
            if (data == null)
                continue;

            foreach (var (key, value) in Parse(data))
                texts[key] = value;
        }

        return texts;
    }

    private static IEnumerable<string> Cultures()
    {
        // Stops at the invariant culture, whose name is empty, so it is never yielded.
        for (var culture = CultureInfo.CurrentUICulture; culture.Name.Length > 0;
            culture = culture.Parent)
            yield return culture.Name;
    }

    private static string Resource(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(name);
        if (stream == null)
            return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static bool IsQuote(char c) => c is '\'' or '‘' or '’' or '‚' or '‛';

    public static IEnumerable<KeyValuePair<string, string>> Parse(string data)
    {
        var number = 0;
        // Lines split on \n keep a trailing \r, which Trim removes; number counts every line,
        // skipped ones included, so error messages match the file.
        foreach (var raw in data.TrimStart('\uFEFF').Split('\n'))
        {
            number++;
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line == "@{" || line == "}")
                continue;

            var split = line.IndexOf('=');
            var key = split > 0 ? line[..split].Trim() : "";
            // split > 0 rejects a line that starts with '='; a line with no '=' gives -1, an empty
            // key and this error.
            if (key.Length == 0 || !key.All(c => char.IsLetterOrDigit(c) || c == '_'))
                throw new FormatException($"Line {number}: expected Key = 'text'.");

            var value = line[(split + 1)..].Trim();
            var text = value.Length > 0 && IsQuote(value[0])
                ? SingleQuoted(value, number)
                : value.StartsWith('"')
                    ? DoubleQuoted(value, number)
                    : throw new FormatException(
                        $"Line {number}: {key} needs a quoted text.");

            yield return new KeyValuePair<string, string>(key, text);
        }
    }

    /// <summary>
    /// Any apostrophe-like character from IsQuote closes the text, and a doubled pair adds one
    /// quote: 'It''s' gives It's. Only whitespace may follow the closing quote.
    /// </summary>
    private static string SingleQuoted(string value, int number)
    {
        var text = new StringBuilder();
        for (var i = 1; i < value.Length; i++)
        {
            if (!IsQuote(value[i]))
            {
                text.Append(value[i]);
            }
            else if (i + 1 < value.Length && IsQuote(value[i + 1]))
            {
                text.Append(value[i]);
                i++;
            }
            else if (value[(i + 1)..].Trim().Length > 0)
            {
                break;
            }
            else
            {
                return text.ToString();
            }
        }

        throw new FormatException(
            $"Line {number}: unterminated or followed by more than the text.");
    }

    /// <summary>
    /// Backtick escapes map `n, `t and `r to control characters and keep any other escaped
    /// character, so `$ and `" stay literal; "" also adds one quote. An unescaped $ is rejected
    /// rather than expanded: "a`tb""c" gives a, tab, b"c.
    /// </summary>
    private static string DoubleQuoted(string value, int number)
    {
        var text = new StringBuilder();
        for (var i = 1; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '`' && i + 1 < value.Length)
            {
                i++;
                text.Append(value[i] switch
                {
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    var escaped => escaped,
                });
            }
            else if (c == '$')
            {
                throw new FormatException(
                    $"Line {number}: data files cannot expand $variables.");
            }
            else if (c == '"' && i + 1 < value.Length && value[i + 1] == '"')
            {
                text.Append('"');
                i++;
            }
            else if (c == '"')
            {
                if (value[(i + 1)..].Trim().Length > 0)
                    break;
                return text.ToString();
            }
            else
            {
                text.Append(c);
            }
        }

        throw new FormatException(
            $"Line {number}: unterminated or followed by more than the text.");
    }

    public static string Assignment(IReadOnlyDictionary<string, string> texts)
    {
        // Each quote character in a value is doubled so the PowerShell single-quoted literal reads
        // back as the same text; keys from Parse hold only letters, digits and underscores.
        var assignment = new StringBuilder("$RendarenText = @{\n");
        foreach (var (key, value) in texts)
        {
            assignment.Append("    '").Append(key).Append("' = '");
            foreach (var c in value)
                assignment.Append(c).Append(IsQuote(c) ? c.ToString() : "");
            assignment.Append("'\n");
        }
        return assignment.Append("}\n").ToString();
    }
}
