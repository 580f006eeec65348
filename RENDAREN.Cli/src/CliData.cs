using System.Text.Json;

namespace RENDAREN.Cli;

/// <summary>The one way a module's command data travels to the envelope.</summary>
public static class CliData
{
    /// <summary>
    /// Obtains a command's <b>data body</b> that its host can only deliver as a file:
    /// the host writes the file, and the parsed document is what travels.
    /// </summary>
    /// <returns>A *clone* of the document’s root: the document is disposed.</returns>
    /// <exception cref="JsonException">
    /// The host wrote no valid JSON — the command failed. The caller reports that
    /// and discards the file: this seam has no opinion on the command.
    /// </exception>
    public static JsonElement FromFile(Action<string> save)
    {
        // An unpredictable name, so no other process can have prepared the path before
        // the host writes there.
        var path = Path.Combine(Path.GetTempPath(), $"RENDAREN-cli-{Guid.NewGuid():N}.json");
        try
        {
            save(path);

            // The only acceptance rule there is: a parseable document. A partial file
            // cannot promote the command to success.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.Clone();
        }
        finally
        {
            File.Delete(path);
        }
    }
}
