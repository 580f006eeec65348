/*
 * Checks that a file is a kernel or user-mode dump, runs the debugger console host on it with a
 * fixed command script, and turns the captured text into a CrashReport. AnalyzeAsync moves the
 * work off the caller's thread. AnalyzeCoreAsync runs the debugger once with only the local cache.
 * When symbols are wanted, it asks a SymbolStore for each module that lmv listed and runs the
 * debugger a second time with the fetched folders. Each command's output is preceded by an echoed
 * "==name" marker, and Section cuts the text at these markers so that Requests and Parse each read
 * only their own command's part.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RENDAREN.Crash;

/// <summary>Analyses one dump with the Windows debugger engine (its console host, CDB) and reads the report out of its text.</summary>
internal static class CrashWorker
{
    /// <summary>
    /// Each command is preceded by an .echo of "==name" so Section can find where its output
    /// starts. The final q ends the debugger session after the script, so RunAsync's reads reach
    /// the end of output.
    /// </summary>
    const string Commands = ".echo ==exr; .exr -1; .echo ==bugcheck; .bugcheck; .echo ==ecxr; .ecxr; .echo ==stack; kn 64; .echo ==modules; lm; .echo ==code; u @$scopeip-0x10 L12; .echo ==lmv; lmv; q";

    /// <summary>
    /// Per-user symbol cache under local application data, shared by both debugger runs and the
    /// SymbolStore.
    /// </summary>
    static string Cache => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Symbols");

    /// <summary>
    /// Task.Run keeps file reads, process waits and parsing off the caller's thread. The token
    /// cancels the task before it starts and, through RunAsync, a running debugger.
    /// </summary>
    public static Task<CrashReport> AnalyzeAsync(string path, bool symbols, CancellationToken ct, IProgress<string>? progress = null) =>
        Task.Run(() => AnalyzeCoreAsync(path, symbols, ct, progress), ct);

    static async Task<CrashReport> AnalyzeCoreAsync(string path, bool symbols, CancellationToken ct, IProgress<string>? progress)
    {
        progress?.Report(Strings.Progress_OpenDump);
        // The first 8 bytes decide the kind: "PAGEDU64" or "PAGEDUMP" marks a kernel dump, and a
        // leading "MDMP" marks a user-mode minidump. A file shorter than 8 bytes leaves the rest
        // of the buffer zero, matches neither and is rejected.
        var head = new byte[8];
        using (var file = File.OpenRead(path)) file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        var signature = Encoding.ASCII.GetString(head);
        var kernel = signature is "PAGEDU64" or "PAGEDUMP";
        if (!kernel && !signature.StartsWith("MDMP", StringComparison.Ordinal)) throw new InvalidDataException(Strings.Engine_NotADump);
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(string.Format(Strings.Worker_Failed, Strings.NotAvailable));
        if (!Environment.Is64BitOperatingSystem) throw new PlatformNotSupportedException(Strings.Engine_Needs64Bit);
        // Looks for the x64 cdb.exe of the Windows 10 kit, trying the 32-bit Program Files folder
        // before the native one.
        var cdb = new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
            .Select(folder => Path.Combine(Environment.GetFolderPath(folder), "Windows Kits", "10", "Debuggers", "x64", "cdb.exe"))
            .FirstOrDefault(File.Exists) ?? throw new FileNotFoundException(Strings.Worker_NoPath);
        progress?.Report(Strings.Progress_Initialize);
        progress?.Report(string.Format(Strings.Progress_Cache, Cache));
        // The first pass uses only the local cache, and its lmv section names the modules to
        // fetch.
        var output = await RunAsync(cdb, path, "cache*" + Cache, ct);
        var warning = Strings.Warning_LocalSymbols;
        if (symbols)
        {
            progress?.Report(Strings.Progress_SymbolRound);
            using var store = new SymbolStore(Cache, progress: line => progress?.Report(line));
            // Cancellation is checked between fetches, since Fetch itself is not given the token.
            foreach (var request in Requests(output)) { ct.ThrowIfCancellationRequested(); store.Fetch(request); }
            // The second pass searches the cache first and then every folder the store filled; its
            // output replaces that of the first pass.
            output = await RunAsync(cdb, path, string.Join(";", store.Folders.Prepend(Cache)), ct);
            // A store failure wins over missing modules, which win over the success message.
            // Without the symbol round, the local-symbols warning stays.
            warning = store.Failure is { } failure ? string.Format(Strings.Warning_SymbolsFailed, failure)
                : store.Missing.Count > 0 ? string.Format(Strings.Warning_SymbolsMissing, string.Join(", ", store.Missing)) : Strings.Warning_SymbolsLoaded;
        }
        progress?.Report(Strings.Progress_Stack);
        return Parse(path, kernel, output, warning);
    }

    static async Task<string> RunAsync(string cdb, string dump, string symbolPath, CancellationToken ct)
    {
        // -z opens the dump, -y sets the symbol path and -c runs the command script; the dump path
        // and symbol path are quoted so spaces survive.
        var info = new ProcessStartInfo(cdb, $"-z \"{dump}\" -y \"{symbolPath}\" -c \"{Commands}\"")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        Process process;
        try { process = Process.Start(info) ?? throw new InvalidOperationException(Strings.Worker_NoReport); }
        catch (System.ComponentModel.Win32Exception error) { throw new InvalidOperationException(string.Format(Strings.Worker_Failed, error.Message), error); }
        using (process)
        using (ct.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
        {
            // Standard error is drained at the same time as standard output, so neither pipe can
            // fill and stall the debugger.
            var error = process.StandardError.ReadToEndAsync();
            var text = await process.StandardOutput.ReadToEndAsync();
            await error;
            process.WaitForExit();
            // Checked before the exit code so that a killed process surfaces as cancellation
            // rather than as a failed run.
            ct.ThrowIfCancellationRequested();
            if (process.ExitCode != 0) throw new InvalidOperationException(string.Format(Strings.Worker_Exited, process.ExitCode) + "\r\n" + error.Result);
            // Line endings are normalised to \n, which Section's markers rely on; empty output
            // counts as a failure.
            return text.Length > 0 ? text.Replace("\r\n", "\n") : throw new InvalidOperationException(Strings.Worker_NoReport);
        }
    }

    /// <summary>The modules <c>lmv</c> names, as symbol store requests for their image and PDB.</summary>
    internal static IEnumerable<SymbolRequest> Requests(string output)
    {
        // Splits the lmv output before each line that starts with an address of 8 or more hex
        // digits or backticks, giving one block per module.
        foreach (var block in Regex.Split(Section(output, "lmv"), @"\n(?=[0-9a-f`]{8,}\s)"))
        {
            var module = Regex.Match(block, @"^[0-9a-f`]{8,}\s+[0-9a-f`]{8,}\s+(\S+)").Groups[1].Value;
            var image = Regex.Match(block, @"Image name:\s*(.+?)\s*$", RegexOptions.Multiline).Groups[1].Value;
            // The timestamp may follow a readable date inside parentheses; only the 8 hex digits
            // are taken.
            var stamp = Regex.Match(block, @"Timestamp:\s*(?:.*\()?([0-9A-Fa-f]{8})\b").Groups[1].Value;
            var size = Regex.Match(block, @"ImageSize:\s*([0-9A-Fa-f]+)").Groups[1].Value;
            // A block missing any of the four values, such as leading text before the first
            // module, yields no request.
            if (module.Length > 0 && image.Length > 0 && stamp.Length > 0 && size.Length > 0)
                yield return new SymbolRequest(module, image, uint.Parse(stamp, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    uint.Parse(size, NumberStyles.HexNumber, CultureInfo.InvariantCulture), false, "", Guid.Empty, 0);
        }
    }

    static string Section(string output, string name)
    {
        // Example: for "exr" the marker is "==exr\n", so start moves 3 + 3 characters past the
        // marker's position. The section ends just after the newline before the next "==" marker,
        // or at the end of the text. A missing marker gives "", so every later match on it simply
        // finds nothing.
        var start = output.IndexOf("==" + name + "\n", StringComparison.Ordinal);
        if (start < 0) return "";
        start += name.Length + 3;
        var end = output.IndexOf("\n==", start, StringComparison.Ordinal);
        return output[start..(end < 0 ? output.Length : end + 1)];
    }

    /// <summary>
    /// Debugger addresses such as 00007ff6`12340000 carry a backtick between the halves, which is
    /// removed before hex parsing. Unparsable or empty text gives 0, which Parse treats as no
    /// address.
    /// </summary>
    static ulong Address(string text) => ulong.TryParse(text.Replace("`", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>Reads the report out of the debugger's text: <c>.exr</c>/<c>.bugcheck</c>, <c>.ecxr</c>, <c>kn</c>, <c>lm</c> and <c>u</c>.</summary>
    internal static CrashReport Parse(string path, bool kernel, string output, string warning)
    {
        // Normalised again because Parse is internal and may get text that did not pass through
        // RunAsync.
        output = output.Replace("\r\n", "\n");
        var warnings = new List<string> { warning };
        var exr = Section(output, "exr");
        var bugcheck = Regex.Match(Section(output, "bugcheck"), @"Bugcheck code ([0-9A-Fa-f]+)\s*\n\s*Arguments\s+(.+)");
        // For a kernel dump with a bugcheck, the code is reparsed and printed as uppercase hex
        // without leading zeros, e.g. "000000ab" becomes "0xAB". Otherwise it is the raw
        // ExceptionCode digits from .exr, or empty.
        var code = kernel && bugcheck.Success ? "0x" + uint.Parse(bugcheck.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture).ToString("X")
            : Regex.Match(exr, @"ExceptionCode:\s*([0-9a-fA-F]+)").Groups[1].Value;
        // Kernel dumps use the code as the title. User dumps use the name the debugger prints in
        // parentheses after the code, falling back to a generic title.
        var title = kernel ? code
            : Regex.Match(exr, @"ExceptionCode:\s*\S+\s*\((.+)\)").Groups[1].Value is { Length: > 0 } name ? name : Strings.Title_Application;
        var parameters = kernel ? bugcheck.Groups[2].Value.Trim() : string.Join(" ", Regex.Matches(exr, @"Parameter\[\d+\]:\s*(\S+)").Cast<Match>().Select(m => m.Groups[1].Value));
        var exceptionAddress = Regex.Match(exr, @"ExceptionAddress:\s*([0-9a-fA-F`]+)").Groups[1].Value;
        // Only user dumps warn here; kernel dumps rely on the bugcheck instead.
        if (!kernel && exceptionAddress.Length == 0) warnings.Add(Strings.Warning_NoException);
        // Keeps register=value pairs from .ecxr whose name has 2 or 3 lowercase characters and
        // whose value has 8 to 16 hex digits, joined by spaces.
        var context = string.Join(" ", Regex.Matches(Section(output, "ecxr"), @"\b([a-z0-9]{2,3})=([0-9a-f]{8,16})\b").Cast<Match>().Select(m => m.Value));
        var time = Regex.Match(output, @"Debug session time:\s*(.+?)\s*$", RegexOptions.Multiline).Groups[1].Value;
        // Takes kn lines made of a two-digit frame number, two address columns and the call site;
        // lines that don't fit, such as the header, are skipped.
        var stack = Regex.Matches(Section(output, "stack"), @"^([0-9a-f]{2})\s+([0-9a-f`]+)\s+([0-9a-f`]+)\s+(.+?)\s*$", RegexOptions.Multiline).Cast<Match>()
            .Select(m => new StackFrame(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value)).ToList();
        if (stack.Count == 0) warnings.Add(Strings.Warning_NoStack);
        // The return addresses of all frames, used below to mark modules that appear on the stack.
        var returns = stack.Select(frame => Address(frame.ReturnAddress)).ToList();
        var fault = Address(exceptionAddress);
        var modules = Regex.Matches(Section(output, "modules"), @"^([0-9a-f`]{8,})\s+([0-9a-f`]{8,})\s+(\S+)\s*(.*?)\s*$", RegexOptions.Multiline).Cast<Match>()
            .Select(m =>
            {
                // Ranges are half-open, so end itself is outside. Example: start 0x1000 and end
                // 0x2000 contain 0x1fff but not 0x2000.
                ulong start = Address(m.Groups[1].Value), end = Address(m.Groups[2].Value);
                bool Inside(ulong address) => address >= start && address < end;
                // A module holding the exception address is the trigger and wins over a stack
                // match. A fault of 0 means no address was read, so no module is matched by it.
                var (kind, evidence) = fault != 0 && Inside(fault) ? (ModuleEvidence.TriggerModule, Strings.Evidence_ExceptionAddress)
                    : returns.Any(Inside) ? (ModuleEvidence.StackAddress, Strings.Evidence_StackAddress) : (ModuleEvidence.Loaded, Strings.Evidence_Loaded);
                // Strips the parentheses of the symbol column, e.g. "(deferred)" becomes
                // "deferred"; an empty column becomes the no-symbols text.
                var symbols = m.Groups[4].Value.Trim('(', ')') is { Length: > 0 } s ? s : Strings.Symbols_None;
                return new CrashModule(m.Groups[3].Value, start, end, symbols, evidence, kind);
            }).ToList();
        // Disassembly lines from u: address, opcode bytes and instruction text.
        var instructions = Regex.Matches(Section(output, "code"), @"^([0-9a-f`]{8,})\s+([0-9a-f]+)\s+(.+?)\s*$", RegexOptions.Multiline).Cast<Match>()
            .Select(m => new Instruction(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value)).ToList();
        if (instructions.Count == 0) warnings.Add(Strings.Warning_NoCode);
        // Empty warning strings are dropped before the rest are joined with CRLF.
        return new CrashReport(path, kernel, code, title, parameters, time, exceptionAddress, context,
            string.Join("\r\n", warnings.Where(w => w.Length > 0)), stack, modules, instructions, output);
    }
}
