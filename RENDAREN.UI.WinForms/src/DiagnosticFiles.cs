/*
 * Reads a JSON file and returns JSON text for the requested format. Text that is not a recognised
 * report comes back unchanged. A report must pass a version check, and then its Snapshots array
 * must hold exactly one Data object whose Format equals the requested format; that object's raw
 * text is returned. When none matches, the error recorded for the requested source is appended to
 * the missing-snapshot message.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RENDAREN.UI.WinForms;

public static class DiagnosticFiles
{
    public static string ReadJson(string path, string format)
    {
        string text = File.ReadAllText(path);
        using var document = JsonDocument.Parse(text);
        JsonElement root = document.RootElement;
        // Because && binds tighter than ||, the text passes through when the root is not an
        // object, or when it has neither a "RENDAREN.MSInfo" Format nor a Categories array.
        if (root.ValueKind != JsonValueKind.Object ||
            (!root.TryGetProperty("Format", out JsonElement document_format) ||
             document_format.ValueKind != JsonValueKind.String ||
             document_format.GetString() != "RENDAREN.MSInfo") &&
            !(root.TryGetProperty("Categories", out JsonElement categories) &&
              categories.ValueKind == JsonValueKind.Array))
        {
            // A native snapshot is already the document the UI imports.
            return text;
        }

        // A missing FormatVersion is accepted; a present one must be the integer 1.
        if (root.TryGetProperty("FormatVersion", out JsonElement version) &&
            (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int number) || number != 1))
        {
            throw new InvalidDataException(UiStrings.Diagnostics_InvalidReport);
        }

        JsonElement? selected = null;
        string? rejected_reason = null;
        if (root.TryGetProperty("Snapshots", out JsonElement snapshots) &&
            snapshots.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement snapshot in snapshots.EnumerateArray())
            {
                if (snapshot.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException(UiStrings.Diagnostics_InvalidReport);
                }

                // The Id is compared, ignoring case, with format minus its first four characters;
                // a format shorter than four characters makes that slice throw. A later matching
                // error overwrites an earlier one.
                if (snapshot.TryGetProperty("Id", out JsonElement id) &&
                    id.ValueKind == JsonValueKind.String &&
                    string.Equals(id.GetString(), format[4..], StringComparison.OrdinalIgnoreCase) &&
                    snapshot.TryGetProperty("Error", out JsonElement error) &&
                    error.ValueKind == JsonValueKind.String)
                {
                    // Remember the error the requested source reported.
                    rejected_reason = error.GetString();
                }

                if (!(snapshot.TryGetProperty("Data", out JsonElement data) &&
                      data.ValueKind == JsonValueKind.Object &&
                      data.TryGetProperty("Format", out JsonElement data_format) &&
                      data_format.ValueKind == JsonValueKind.String) ||
                    data_format.GetString() != format)
                {
                    continue;
                }

                // A second snapshot whose data carries the same format makes the report ambiguous,
                // so it is rejected.
                if (selected is not null)
                {
                    throw new InvalidDataException(UiStrings.Diagnostics_InvalidReport);
                }

                selected = data;
            }
        }

        if (selected is JsonElement element)
        {
            return element.GetRawText();
        }

        // Also reached when there is no Snapshots array.
        throw new IOException($"{string.Format(UiStrings.Diagnostics_MissingSnapshot, format[4..])}" +
            (string.IsNullOrWhiteSpace(rejected_reason) ? "" : $"\n\n{rejected_reason}"));
    }
}
