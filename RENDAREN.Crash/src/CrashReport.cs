using System.Globalization;
using System.Text.Json.Serialization;

namespace RENDAREN.Crash;

/// <summary>How a dump was captured: the process, the capturing tool's version, the capture
/// time and the kind of capture.</summary>
public sealed record ProcessDumpCapture(int ProcessId, string ToolVersion, DateTimeOffset CapturedAtUtc, string Kind = "triage")
{
    public ProcessDumpCategory Category { get; init; }
    public string Confidence { get; init; } = "";
    public double ConfidenceScore { get; init; }
    public string Summary { get; init; } = "";
    public IReadOnlyList<string> Evidence { get; init; } = [];
    public string SessionId { get; init; } = "";
    public List<string> Confirmation { get; init; } = [];
}

/// <summary>What kind of process a dump was captured from.</summary>
public enum ProcessDumpCategory { Unknown }

/// <summary>The persisted crash report as shown by the viewer.</summary>
public sealed record CrashReport(string DumpPath, bool Kernel, string Code, string Title,
    string Parameters, string CrashTime, string ExceptionAddress, string Context, string Warning,
    IReadOnlyList<StackFrame> Stack, IReadOnlyList<CrashModule> Modules,
    IReadOnlyList<Instruction> Instructions, string RawOutput)
{
    /// <summary>The report's self-description format and version.</summary>
    public string Format => "RENDAREN.Crash";
    public int FormatVersion => 1;

    /// <summary>The analysis log captured while the report was produced.</summary>
    public string AnalysisLog { get; init; } = "";

    /// <summary>The capture that produced this report; null when none was recorded.</summary>
    public ProcessDumpCapture? Capture { get; init; }

    /// <summary>The canned guidance for a kernel report's stop code; empty for User Mode.</summary>
    public string Explanation => Kernel ? BugcheckExplanation(Code) : "";

    /// <summary>The canned guidance for a kernel stop code — the resource entry written for its
    /// hex value, with a generic fallback for codes not catalogued — followed by the general
    /// guidance text.</summary>
    public static string BugcheckExplanation(string code)
    {
        var hex = code.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? code[2..] : code;
        string? guidance = uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            ? Strings.ResourceManager.GetString($"Bugcheck_{value:X}")
            : null;
        guidance ??= Strings.Bugcheck_Unknown;
        return guidance + "\r\n\r\n" + Strings.Bugcheck_Guidance;
    }
}

/// <summary>A dump file on disk, as offered by the selection list.</summary>
public sealed record DumpEntry(string Path, long Bytes, DateTime Modified)
{
    /// <summary>The capture this dump came from, when known.</summary>
    public ProcessDumpCapture? Capture { get; set; }

    public ProcessDumpCategory ProcessCategory => Capture?.Category ?? ProcessDumpCategory.Unknown;
    public string ProcessConfidence => Capture?.Confidence ?? "";
    public double ProcessConfidenceScore => Capture?.ConfidenceScore ?? 0;
    public string ProcessClassification => Capture?.Summary ?? "";
    public IReadOnlyList<string> ProcessEvidence => Capture?.Evidence ?? [];

    public string Name => System.IO.Path.GetFileName(Path);
    public string Size => $"{Bytes / 1_048_576.0:N1} MiB";
    public string Date => Modified.ToString("g");
}
