using System.Diagnostics;

namespace RENDAREN.MMC.Hosting;

/// <summary>The console's trace log: written to the debugger, and to a file when RENDAREN_MMC_TRACE names one.</summary>
internal static class SnapInDiagnostics
{
    private static readonly object Gate = new();
    private static string? _file = Environment.GetEnvironmentVariable("RENDAREN_MMC_TRACE");

    public static bool IsTracing => _file != null || Debugger.IsAttached;

    public static void Trace(string message)
    {
        if (!IsTracing) return;
        string line = $"{DateTime.Now:HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}";
        Debug.WriteLine(line);
        if (_file == null) return;
        lock (Gate) { try { File.AppendAllText(_file, line + Environment.NewLine); } catch (IOException) { } }
    }

    /// <summary><c>--trace</c> on the command line (or in the <paramref name="arguments"/> a host forwards) writes the log into the temp folder.</summary>
    public static void EnableInteractiveTracingIfRequested(IEnumerable<string>? arguments = null)
    {
        if (_file == null && (arguments ?? Environment.GetCommandLineArgs()).Contains("--trace"))
            _file = Path.Combine(Path.GetTempPath(), "RENDAREN.MMC.trace.log");
    }

    private static int _wpfTraced;

    /// <summary>Logs once which WPF assemblies hosted snap-ins pulled in.</summary>
    public static void TraceLoadedWpfAssembliesOnce()
    {
        if (!IsTracing || Interlocked.Exchange(ref _wpfTraced, 1) != 0) return;
        Trace("WPF assemblies: " + string.Join(", ", AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name)
            .Where(n => n is "PresentationFramework" or "PresentationCore" or "WindowsBase" or "WindowsFormsIntegration")));
    }

    /// <summary><c>--diag-load-snapin</c>: loads one snap-in without a window and writes what happened.</summary>
    public static void RunLoadDiagnostic(string nameOrClsid, string? outputFile)
    {
        var all = SnapInRegistry.All();
        // A CLSID the registry does not list is still tried, as a console file naming it would be.
        var info = Guid.TryParse(nameOrClsid, out var clsid) ? all.FirstOrDefault(s => s.Clsid == clsid) ?? new SnapInInfo { Clsid = clsid, Name = nameOrClsid, Standalone = true }
            : all.FirstOrDefault(s => string.Equals(s.Name, nameOrClsid, StringComparison.OrdinalIgnoreCase));
        string report;
        if (info == null) report = $"{nameOrClsid}: not registered";
        else
        {
            using var console = new MmcConsole();
            var session = SnapInSession.Create(console, info, null);
            report = session.UnavailableReason is { } reason ? $"{info.Name} ({info.Clsid:B}): not available: {reason}" : $"{info.Name} ({info.Clsid:B}): loaded as '{session.DisplayName}'";
        }
        if (outputFile != null) File.WriteAllText(outputFile, report + Environment.NewLine);
        else Console.WriteLine(report);
    }
}
