/*
 * Turns the captured output of a Sysinternals tool run into a DiagnosticData record of typed
 * columns, rows and a status string. Read is the entry point: ReadCore decodes the bytes, returns
 * a "failed" record for a nonzero exit code, and otherwise sends the text to the CSV, Coreinfo or
 * PipeList parser by tool id. Parse errors become an "invalid-format" record rather than escaping.
 * Read then optionally keeps only rows for one process id and always attaches the raw stdout and
 * stderr bytes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace RENDAREN.ExternalTools;

/// <summary>Converts Sysinternals text into validated diagnostic evidence.</summary>
public static class DiagnosticDataAdapters
{
    public static DiagnosticData Read(ExternalToolRunResult result, int? expectedProcessId = null)
    {
        DiagnosticData data;
        // Decode uses a UTF-8 decoder that throws on invalid bytes, so undecodable output arrives
        // here with an empty text body and the decoder's message.
        try { data = ReadCore(result); }
        catch (DecoderFallbackException failure) { data = new DiagnosticData(result.ToolId, "Microsoft Sysinternals", result.ExecutableVersion, result.CapturedAtUtc, "invalid-format", [], [], "", failure.Message); }
        if (expectedProcessId is not null && (result.ToolId == "handle" || result.ToolId == "dbgviewcli"))
        {
            // A row with neither key converts null to 0, so it only survives when the expected id
            // is 0.
            var rows = data.Records.Where(row => Convert.ToInt64(row.Values.GetValueOrDefault("pid") ?? row.Values.GetValueOrDefault("processid"), CultureInfo.InvariantCulture) == expectedProcessId.Value).ToArray();
            // Coverage drops to "partial" only when filtering actually removed a row.
            if (rows.Length != data.Records.Count) data = data with { Records = rows, Coverage = "partial" };
        }
        return data with { SourceBytes = result.StandardOutput, SourceStandardError = result.StandardError };
    }
    private static DiagnosticData ReadCore(ExternalToolRunResult result)
    {
        // Decoding runs before the exit-code check, so even failed runs keep readable text when
        // the bytes decode.
        var raw = result.ToolId == "coreinfo" ? DecodeCoreinfo(result.StandardOutput) : Decode(result.StandardOutput);
        if (result.ExitCode != 0) return new DiagnosticData(result.ToolId, "Microsoft Sysinternals", result.ExecutableVersion, result.CapturedAtUtc, "failed", [], [], raw, result.StandardError);
        try
        {
            return result.ToolId switch
            {
                "sigcheck" or "handle" or "dbgviewcli" => Csv(result, raw),
                "coreinfo" => Coreinfo(result, raw),
                "pipelists" => Pipes(result, raw),
                _ => new DiagnosticData(result.ToolId, "Microsoft Sysinternals", result.ExecutableVersion, result.CapturedAtUtc, "unsupported-format", [], [], raw, result.StandardError)
            };
        }
        catch (Exception failure) when (failure is MalformedLineException or InvalidDataException or FormatException or OverflowException)
        {
            return new DiagnosticData(result.ToolId, "Microsoft Sysinternals", result.ExecutableVersion, result.CapturedAtUtc, "invalid-format", [], [], raw, failure.Message);
        }
    }
    /// <summary>
    /// Byte-order marks pick UTF-16 little- or big-endian and are skipped; everything else must be
    /// strict UTF-8, with any leading BOM character trimmed.
    /// </summary>
    public static string Decode(byte[] bytes)
    {
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
    }
    private static string DecodeCoreinfo(byte[] bytes)
    {
        // Examines up to the first 128 byte pairs, and only when at least 4 pairs exist.
        var sample = Math.Min(bytes.Length / 2, 128);
        if (sample >= 4)
        {
            var zeroHigh = 0; var zeroLow = 0;
            for (var i = 0; i < sample; i++) { if (bytes[i * 2] == 0) zeroLow++; if (bytes[i * 2 + 1] == 0) zeroHigh++; }
            // Mostly ASCII UTF-16LE text without a BOM, such as 41 00 42 00, has zero odd-index
            // bytes and nonzero even ones: at least three quarters of pairs need a zero high byte
            // and under a quarter a zero low byte.
            if (zeroHigh * 4 >= sample * 3 && zeroLow * 4 < sample) return new UnicodeEncoding(false, false, true).GetString(bytes).TrimStart('\uFEFF').TrimEnd('\0');
        }
        return Decode(bytes);
    }
    private static DiagnosticData Csv(ExternalToolRunResult result, string raw)
    {
        // Header keys keep only ASCII letters and digits, lowercased, so "Process ID" becomes
        // "processid".
        string Key(string value) => Regex.Replace(value, "[^A-Za-z0-9]", "").ToLowerInvariant();
        using var parser = new TextFieldParser(new StringReader(raw)) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
        parser.SetDelimiters(",");
        var rawHeaders = parser.ReadFields() ?? [];
        // For dbgviewcli a "time" or "timestamp" header is renamed to "elapsed" so it is read as
        // seconds below.
        var keys = rawHeaders.Select(Key).Select(key => result.ToolId == "dbgviewcli" && key is "time" or "timestamp" ? "elapsed" : key).ToArray();
        // Duplicate keys, such as "Pid" and "PID", would collide in the row dictionary, so the
        // whole input is rejected.
        if (keys.Length == 0 || keys.Distinct().Count() != keys.Length) throw new InvalidDataException("The source did not supply unique CSV columns.");
        bool requiredCsv = result.ToolId switch
        {
            "handle" => keys.Contains("pid") && keys.Contains("type") && keys.Contains("handle") && keys.Contains("name"),
            "sigcheck" => keys.Contains("path") && keys.Contains("verified"),
            "dbgviewcli" => keys.Any(k => k is "pid" or "processid") && keys.Any(k => k is "message" or "text"),
            _ => false
        };
        if (!requiredCsv) throw new InvalidDataException("The CSV columns do not match the requested diagnostic source.");
        // The kind chosen for each column drives how every field in that position is parsed in the
        // row loop.
        var columns = rawHeaders.Select((header, i) => new DiagnosticColumn(keys[i], header, keys[i] is "pid" or "processid" or "index" or "sequence" ? DiagnosticValueKind.Number : result.ToolId == "dbgviewcli" && keys[i] == "elapsed" ? DiagnosticValueKind.Milliseconds : DiagnosticValueKind.Text)).ToArray();
        var records = new List<DiagnosticRecord>();
        while (!parser.EndOfData)
        {
            var fields = parser.ReadFields() ?? [];
            // Rows must have exactly as many fields as the header.
            if (fields.Length != rawHeaders.Length) throw new InvalidDataException("The source returned an incomplete CSV row.");
            // The check runs before a row is added, so at most 50,000 rows are kept and the next
            // row fails the whole parse.
            if (records.Count >= 50_000) throw new InvalidDataException("Too many diagnostic records.");
            var values = new Dictionary<string, object>();
            for (var i = 0; i < keys.Length; i++)
            {
                // NumberStyles.None permits digits only, so a sign or thousands separator throws
                // FormatException after trimming.
                if (columns[i].Kind == DiagnosticValueKind.Number) values[keys[i]] = long.Parse(fields[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
                else if (columns[i].Kind == DiagnosticValueKind.Milliseconds)
                {
                    var seconds = double.Parse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture);
                    // Elapsed values must be finite seconds from 0 to 45; for example 1.5 is
                    // stored as 1500 milliseconds.
                    if (!double.IsFinite(seconds) || seconds is < 0 or > 45) throw new InvalidDataException("Invalid elapsed debug time.");
                    values[keys[i]] = seconds * 1000;
                }
                else values[keys[i]] = fields[i];
            }
            // Without a sequence column, dbgviewcli rows get a 1-based counter in read order.
            if (result.ToolId == "dbgviewcli" && !keys.Contains("sequence")) values["sequence"] = records.Count + 1L;
            DiagnosticObject? target = null;
            // Only handle rows of type "File" with a fully qualified path name a target object.
            if (result.ToolId == "handle" && values["type"] is "File" && values["name"] is string file && Path.IsPathFullyQualified(file)) target = new("file", file, Path.GetFileName(file));
            if (result.ToolId == "sigcheck" && values["path"] is string binary) target = new("file", binary, Path.GetFileName(binary));
            records.Add(new(values, target));
        }
        // The synthetic column is prepended only after the loop, because the loop indexes columns
        // by header position.
        if (result.ToolId == "dbgviewcli" && !keys.Contains("sequence")) columns = [new("sequence", "#", DiagnosticValueKind.Number), ..columns];
        // A dbgviewcli capture of 2000 or more rows is marked "partial".
        return new DiagnosticData(result.ToolId, "Microsoft Sysinternals", result.ExecutableVersion, result.CapturedAtUtc, result.ToolId == "dbgviewcli" && records.Count >= 2000 ? "partial" : "captured", columns, records, raw, result.StandardError);
    }
    private static DiagnosticData Coreinfo(ExternalToolRunResult result, string raw)
    {
        var rows = new List<DiagnosticRecord>();
        foreach (var line in raw.Split('\n'))
        {
            // The Sysinternals banner line is skipped so it is not read as a feature or map row.
            if (Regex.IsMatch(line.TrimEnd('\r'), @"^\s*Sysinternals\s+-\s+(?:https?://)?(?:www\.)?sysinternals\.com/?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) continue;
            var feature = Regex.Match(line.TrimEnd('\r'), @"^([A-Za-z][A-Za-z0-9_.-]*)\s+([*\-])\s+(.+)$", RegexOptions.CultureInvariant);
            // A line like "NAME * text" becomes a feature row; "*" means supported and "-" not
            // supported.
            if (feature.Success) { rows.Add(new(new Dictionary<string, object> { ["feature"] = feature.Groups[1].Value, ["supported"] = feature.Groups[2].Value == "*", ["description"] = feature.Groups[3].Value }, null)); continue; }
            var map = Regex.Match(line.TrimEnd('\r'), @"^\s*([*\-]+)\s+((?:Core|Socket|NUMA|Group|Cache|L[123]).*)$", RegexOptions.CultureInvariant);
            if (map.Success)
            {
                // Each '*' in the mask marks one logical processor by position, so "*-*-" gives
                // processors 0 and 2 with a count of 2.
                var logical = map.Groups[1].Value.Select((bit, i) => (bit, i)).Where(item => item.bit == '*').Select(item => item.i).ToArray();
                rows.Add(new(new Dictionary<string, object> { ["feature"] = map.Groups[2].Value, ["description"] = "Processor affinity", ["logicalprocessors"] = string.Join(", ", logical), ["logicalcount"] = (long)logical.Length }, null));
            }
        }
        // Any recognised row yields "partial" and none yields "unsupported-format"; lines matching
        // neither pattern are dropped.
        return new DiagnosticData("cpu-features", "Microsoft Sysinternals Coreinfo", result.ExecutableVersion, result.CapturedAtUtc, rows.Count == 0 ? "unsupported-format" : "partial", [new("feature", "Feature / resource", DiagnosticValueKind.Text), new("supported", "Supported", DiagnosticValueKind.Boolean), new("description", "Description", DiagnosticValueKind.Text), new("logicalprocessors", "Logical processors", DiagnosticValueKind.Text), new("logicalcount", "Processor count", DiagnosticValueKind.Number)], rows, raw, result.StandardError);
    }
    private static DiagnosticData Pipes(ExternalToolRunResult result, string raw)
    {
        var rows = new List<DiagnosticRecord>();
        foreach (var line in raw.Split('\n'))
        {
            // The lazy name group takes everything before the last two numbers, so names may
            // contain spaces; the maximum may be negative.
            var item = Regex.Match(line.TrimEnd('\r'), @"^(.+?)\s+(\d+)\s+(-?\d+)\s*$", RegexOptions.CultureInvariant);
            if (item.Success)
            {
                var name = item.Groups[1].Value.Trim();
                // Values too large for a long throw OverflowException, which ReadCore turns into
                // "invalid-format".
                rows.Add(new(new Dictionary<string, object> { ["name"] = name, ["instances"] = long.Parse(item.Groups[2].Value, CultureInfo.InvariantCulture), ["maxinstances"] = long.Parse(item.Groups[3].Value, CultureInfo.InvariantCulture) }, null));
            }
        }
        return new DiagnosticData("named-pipes", "Microsoft Sysinternals PipeList", result.ExecutableVersion, result.CapturedAtUtc, rows.Count > 0 ? "partial" : "unsupported-format", [new("name", "Named pipe", DiagnosticValueKind.Text), new("instances", "Instances", DiagnosticValueKind.Number), new("maxinstances", "Maximum instances", DiagnosticValueKind.Number)], rows, raw, result.StandardError);
    }
}
