/*
 * Compares this tool's own parse of a firmware image with the parse produced by one or two
 * external parsers, UEFIExtract and/or a Python uefi-firmware-parser adapter. It hashes the image
 * with SHA-256 and builds the neutral tree once. It then runs each configured external parser as a
 * child process and writes one JSON comparison per parser. Exit codes are 1 for usage, 2 for a
 * missing image, 3 if any external parser yielded no result, and 0 otherwise. A temporary work
 * directory is created and deleted unless --work-dir names one to keep.
 */
namespace RENDAREN.Firmware.Cli;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using RENDAREN.Firmware.Core.Sources;

internal static class ParserDifferentialCommand
{
    /// <summary>
    /// Applies to each child process separately. On expiry Execute kills the process tree and
    /// throws; nothing here catches it, so Run ends before the work directory is deleted.
    /// </summary>
    private static readonly TimeSpan ExternalTimeout = TimeSpan.FromMinutes(10);
    private const string Usage = "Usage: RENDAREN.Firmware.Cli compare-parsers <firmware-image> [--uefiextract=<UEFIExtract.exe>] [--uefi-firmware-parser=<python.exe> [--adapter=scripts/parser-differential/uefi_firmware_tree.py]] [--output=parser-differential.json] [--work-dir=dir]";
    public static int Run(string[] args)
    {
        var image = args.Skip(1).FirstOrDefault(x => !x.StartsWith("--", StringComparison.Ordinal));
        var uefiExtract = Option(args, "--uefiextract");
        var python = Option(args, "--uefi-firmware-parser");
        if (image is null || (uefiExtract is null && python is null)) { Console.Error.WriteLine(Usage); return 1; }
        var imagePath = Path.GetFullPath(image);
        if (!File.Exists(imagePath)) { Console.Error.WriteLine("Missing input: " + imagePath); return 2; }
        var explicitWorkDir = Option(args, "--work-dir");
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own directory.
        var work = Path.GetFullPath(explicitWorkDir ?? Path.Combine(Path.GetTempPath(), "rendaren-parser-differential-" + Guid.NewGuid().ToString("N")));
        var output = Path.GetFullPath(Option(args, "--output") ?? "parser-differential.json");
        Directory.CreateDirectory(work);
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(imagePath)));
        // The internal analysis writes under work/rendaren and is reused for every external
        // comparison.
        var neutral = ParserDifferential.FromRendaren(FirmwareImageEvidence.Analyze(imagePath, Path.Combine(work, "rendaren")));
        // Runners are stored as delegates, so each external tool runs only inside the loop below.
        var reports = new List<(string Suffix, Func<(string Version, IReadOnlyList<ParserNode> Parser, IReadOnlyList<string> Valid)?> Run)>();
        if (uefiExtract is not null) reports.Add(("", () => RunUefiExtract(Path.GetFullPath(uefiExtract), imagePath, work)));
        // With both tools configured, UEFIExtract writes to the output path itself and this parser
        // gets a suffixed file; alone, it uses the output path.
        if (python is not null) reports.Add((uefiExtract is null ? "" : ".uefi-firmware-parser", () => RunUefiFirmwareParser(Path.GetFullPath(python), Path.GetFullPath(Option(args, "--adapter") ?? Path.Combine("scripts", "parser-differential", "uefi_firmware_tree.py")), imagePath, work)));
        int status = 0;
        foreach (var (suffix, runner) in reports)
        {
            // A missing result marks status 3 but still lets the other parser run.
            var execution = runner(); if (execution is null) { status = 3; continue; }
            var comparison = ParserDifferential.Compare(neutral, execution.Value.Parser, sha, execution.Value.Version, execution.Value.Valid);
            // For example, "C:\r\parser-differential.json" becomes
            // "C:\r\parser-differential.uefi-firmware-parser.json".
            var destination = suffix.Length == 0 ? output : Path.ChangeExtension(output, null) + suffix + ".json";
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllText(destination, JsonSerializer.Serialize(comparison, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }));
            Console.WriteLine("Image SHA256: " + sha);
            Console.WriteLine("External parser: " + comparison.ExternalParser);
            Console.WriteLine(string.Join("; ", comparison.Counts.Select(x => $"{x.Key}={x.Value}")));
            Console.WriteLine("Parser differential: " + destination);
        }
        if (explicitWorkDir is null) Directory.Delete(work, true);
        return status;
    }

    private static (string Version, IReadOnlyList<ParserNode> Parser, IReadOnlyList<string> Valid)? RunUefiExtract(string tool, string imagePath, string work)
    {
        if (!File.Exists(tool)) { Console.Error.WriteLine("Missing UEFIExtract: " + tool); return null; }
        var directory = Path.Combine(work, "uefiextract"); Directory.CreateDirectory(directory);
        // The report is read from this copy's path plus ".report.txt", so copying keeps that
        // output inside the work directory.
        var copy = Path.Combine(directory, "image.bin"); File.Copy(imagePath, copy, true);
        var version = "UEFIExtract " + Execute(tool, ["--version"], directory).Trim();
        // The exit code is not examined; success is judged by whether the report file exists.
        Execute(tool, [copy, "report"], directory);
        var report = copy + ".report.txt";
        if (!File.Exists(report)) { Console.Error.WriteLine("UEFIExtract produced no report: " + report); return null; }
        var parser = UefiExtractReport.Parse(File.ReadAllText(report), out var valid);
        return (version, parser, valid);
    }

    private static (string Version, IReadOnlyList<ParserNode> Parser, IReadOnlyList<string> Valid)? RunUefiFirmwareParser(string python, string adapter, string imagePath, string work)
    {
        if (!File.Exists(python) || !File.Exists(adapter)) { Console.Error.WriteLine("Missing uefi-firmware-parser runtime: " + (!File.Exists(python) ? python : adapter)); return null; }
        var directory = Path.Combine(work, "uefi-firmware-parser"); Directory.CreateDirectory(directory);
        var tree = Path.Combine(directory, "tree.json");
        // "-I" runs Python in isolated mode, ignoring PYTHON* environment variables and the user
        // site directory. The combined output of this run becomes the valid list below.
        var output = Execute(python, ["-I", adapter, imagePath, tree], directory);
        if (!File.Exists(tree)) { Console.Error.WriteLine("uefi-firmware-parser produced no tree: " + output.Trim()); return null; }
        // Queries the installed distribution version through importlib.metadata rather than
        // through the adapter.
        var version = "uefi-firmware-parser " + Execute(python, ["-I", "-c", "import importlib.metadata as m; print(m.version('uefi_firmware'))"], directory).Trim();
        // Every non-empty trimmed output line, from stdout or stderr, counts as an entry.
        var valid = output.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        return (version, ExternalParserTree.Parse(File.ReadAllText(tree)), valid);
    }
    /// <summary>
    /// Matches "name=" case-insensitively; the first match wins, and the value is everything after
    /// the first '='.
    /// </summary>
    private static string? Option(string[] args, string name) => args.FirstOrDefault(x => x.StartsWith(name + '=', StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1];
    private static string Execute(string file, string[] arguments, string directory)
    {
        var info = new ProcessStartInfo(file) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Cannot start " + file);
        // Both streams are drained asynchronously before waiting, so a child blocked on a full
        // pipe cannot stall the wait.
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(ExternalTimeout)) { process.Kill(entireProcessTree: true); throw new TimeoutException(Path.GetFileName(file) + " exceeded " + ExternalTimeout + "."); }
        // Returns stdout followed by stderr; the exit code is ignored.
        return output.Result + error.Result;
    }
}
