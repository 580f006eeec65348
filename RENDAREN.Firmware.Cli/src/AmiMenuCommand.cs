/*
 * Runs the ami-menu command: it unpacks the image into a work directory, passes the resulting
 * segments folder to AmiMenuExtraction, and writes the result and the image's SHA-256 as indented
 * JSON. It prints the top-level menu tabs and the counts when a report exists. The exit code tells
 * how far the analysis got.
 */
namespace RENDAREN.Firmware.Cli;

using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.Firmware.Core.Sources;

internal static class AmiMenuCommand
{
    public static int Run(string[] args)
    {
        // The image path is the first argument after the command name that is not an option, so in
        // "ami-menu fw.bin --output=x.json" it is fw.bin wherever the options appear.
        var input = args.Skip(1).FirstOrDefault(x => !x.StartsWith("--", StringComparison.Ordinal));
        if (input is null)
        {
            Console.Error.WriteLine(
                "Usage: RENDAREN.Firmware.Cli ami-menu <firmware-image> [--output=ami-menu.json] [--work-dir=dir]");
            return 1;
        }

        var imagePath = Path.GetFullPath(input);
        if (!File.Exists(imagePath))
        {
            Console.Error.WriteLine("Missing input: " + imagePath);
            return 2;
        }

        // A GUID-named temp folder is used only when --work-dir is absent, and that same null
        // check decides whether the finally block deletes the folder.
        var explicitWorkDir = Option(args, "--work-dir");
        var workDir = Path.GetFullPath(explicitWorkDir ??
                                       Path.Combine(Path.GetTempPath(), "rendaren-ami-menu-" + Guid.NewGuid().ToString("N")));
        var outputPath = Path.GetFullPath(Option(args, "--output") ?? "ami-menu.json");
        try
        {
            FirmwareImageEvidence.Analyze(imagePath, workDir);
            var extracted = AmiMenuExtraction.Analyze(Path.Combine(workDir, "segments"));
            var imageSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(imagePath)));
            Write(outputPath, new
            {
                image = imagePath,
                image_sha256 = imageSha256,
                status = extracted.Status,
                setup_data = extracted.SetupData is null
                    ? null
                    : new { path = extracted.SetupData.Value.Path, sha256 = extracted.SetupData.Value.Sha256 },
                menu_sources = extracted.MenuSources
                    .Select(x => new { path = x.Path, sha256 = x.Sha256 }),
                coincidental = extracted.Coincidental,
                rejected = extracted.Rejected,
                report = extracted.Report
            });
            if (extracted.Report is null)
            {
                Console.WriteLine("setupdata status: " + extracted.Status + "; no association report. " + outputPath);
                // A null report means setup-data selection did not find exactly one candidate:
                // exit 3 when there were none, and 4 when there were several (Ambiguous).
                return extracted.Status is "NotObserved" ? 3 : 4;
            }

            foreach (var tab in extracted.Report.TopLevelMenu)
                Console.WriteLine($"{tab.Association,-11} 0x{tab.FormId:X4} {tab.Title} ({tab.Detail})");
            Console.WriteLine(string.Join("; ", extracted.Report.Counts.Select(x => $"{x.Key}={x.Value}")));
            Console.WriteLine("AMI menu association report: " + outputPath);
            return 0;
        }
        finally
        {
            if (explicitWorkDir is null && Directory.Exists(workDir))
                Directory.Delete(workDir, true);
        }
    }

    private static void Write(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Null properties are left out, so a missing setup_data is dropped from the file instead
        // of being written as null; the property names already start in lowercase, so the
        // camelCase policy leaves them unchanged.
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }));
    }

    /// <summary>
    /// This matches name= case-insensitively, takes the first match and keeps everything after the
    /// first '=', so --output=a=b gives a=b. It returns null when the option is absent.
    /// </summary>
    private static string? Option(string[] args, string name) =>
        args.FirstOrDefault(x => x.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1];
}
