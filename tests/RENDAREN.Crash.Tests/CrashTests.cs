/*
 * Exercises the crash dump tool in four ways: the WinForms CrashView on an STA thread,
 * CrashWorker's parsing of debugger text, SymbolStore's downloads through a fake
 * HttpMessageHandler, and the built executable run under mono with --cli. Each test instance
 * points RENDAREN_SETTINGS_PATH into its own temporary folder and removes it in Dispose. Dump
 * writes a tiny file that starts with a chosen signature, so a test gets a file the tool either
 * accepts or rejects as a dump.
 */
using System.Net;
using System.Net.Http;
using RENDAREN.Core;
using Xunit;

namespace RENDAREN.Crash.Tests;

public sealed class CrashTests : IDisposable
{
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-crash-" + Guid.NewGuid().ToString("N"))).FullName;

    public CrashTests() => Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(dir, "settings.json"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
        Directory.Delete(dir, true);
    }

    string Dump(string signature)
    {
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".dmp");
        // The signature's ASCII bytes are followed by four fixed bytes.
        File.WriteAllBytes(path, [.. System.Text.Encoding.ASCII.GetBytes(signature), 0x93, 0xA7, 0, 0]);
        return path;
    }

    [Fact]
    public void OpeningADumpAndAnalysingItShowsThatTheDebuggerIsMissing() => Sta(() =>
    {
        // The view sits on a form that is shown; after one dump is added, the status label shows
        // the count format with 1.
        using var form = new Form();
        var view = new CrashView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        view.AddDump(Dump("MDMP"));
        Assert.Equal(string.Format(Strings.Status_Dumps, 1), Find<Label>(view, "status").Text);

        // Analysis can open a modal dialog, so a timer closes every modal form other than the
        // test's own every 1.5 seconds.
        using var closer = new System.Windows.Forms.Timer { Interval = 1500 };
        closer.Tick += (_, _) => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Modal).ToArray()) f.Close(); };
        closer.Start();
        // Until keeps pumping messages instead of blocking on the task, because a blocked thread
        // would also stop the Forms timer.
        var analysis = view.AnalyzeSelectedAsync();
        Until(() => analysis.IsCompleted);

        // The test expects the analysis to fail because the debugger is not available: the status
        // shows failure, the evidence box gives the reason, and Analyze is enabled again.
        Assert.Equal(Strings.Status_Failed, Find<Label>(view, "status").Text);
        Assert.Contains(string.Format(Strings.Worker_Failed, Strings.NotAvailable), Find<TextBox>(view, "evidence").Text);
        Assert.True(Find<Button>(view, "analyze").Enabled);
    });

    /// <summary>
    /// Each section begins with a line starting with ==, and Parse reads the exception record,
    /// context, stack, modules and code lines from these sections.
    /// </summary>
    const string UserOutput = """
        Debug session time: Thu Dec 17 10:00:00.000 2026 (UTC + 1:00)
        ==exr
        ExceptionAddress: 00007ff6`12341010 (app!main+0x10)
           ExceptionCode: c0000005 (Access violation)
          NumberParameters: 2
           Parameter[0]: 0000000000000001
           Parameter[1]: 0000000000000000
        ==bugcheck
        ==ecxr
        rax=0000000000000000 rbx=0000000000000001 rip=00007ff612341010
        ==stack
         # Child-SP          RetAddr               Call Site
        00 00000012`3456f000 00007ffb`00021234     app!main+0x10
        01 00000012`3456f040 00000000`00000000     kernel32!BaseThreadInitThunk+0x14
        ==modules
        start             end                 module name
        00007ff6`12340000 00007ff6`12360000   app        (deferred)
        00007ffb`00010000 00007ffb`00030000   kernel32   (pdb symbols)
        00007ffb`10000000 00007ffb`10100000   ntdll
        ==code
        app!main+0x10:
        00007ff6`12341010 c70001000000    mov     dword ptr [rax],1
        ==lmv
        """;

    [Fact]
    public void TheDebuggerTextBecomesTheReportWithItsModuleEvidence()
    {
        // The fourth argument becomes the warning here; in the kernel case below, the parse adds
        // warnings of its own.
        var report = CrashWorker.Parse("app.dmp", false, UserOutput, Strings.Warning_LocalSymbols);
        Assert.Equal(("c0000005", "Access violation", "00007ff6`12341010"), (report.Code, report.Title, report.ExceptionAddress));
        Assert.Equal("0000000000000001 0000000000000000", report.Parameters);
        Assert.Contains("rip=00007ff612341010", report.Context);
        Assert.StartsWith("Thu Dec 17", report.CrashTime);
        Assert.Equal(new StackFrame("00", "00000012`3456f000", "00007ffb`00021234", "app!main+0x10"), report.Stack[0]);
        // The exception address 12341010 lies inside app's range, so app is the trigger module;
        // the return address 00021234 lies in kernel32's range; ntdll is only loaded, and having
        // no symbols column it gets Symbols_None.
        Assert.Equal([ModuleEvidence.TriggerModule, ModuleEvidence.StackAddress, ModuleEvidence.Loaded], report.Modules.Select(m => m.Kind));
        Assert.Equal(["deferred", "pdb symbols", Strings.Symbols_None], report.Modules.Select(m => m.Symbols));
        Assert.Equal(new Instruction("00007ff6`12341010", "c70001000000", "mov     dword ptr [rax],1"), Assert.Single(report.Instructions));
        Assert.Equal(Strings.Warning_LocalSymbols, report.Warning);
        Assert.Equal("", report.Explanation);

        // A kernel dump with bugcheck 0000001E gives 0x1E as both code and title and the matching
        // explanation, and its empty stack and absent code section give two warnings joined with
        // CRLF.
        var kernel = CrashWorker.Parse("MEMORY.DMP", true, "==bugcheck\nBugcheck code 0000001E\nArguments ffffffff`c0000005 fffff800`12345678 00000000`00000000 00000000`00000000\n==stack\n", "");
        Assert.Equal(("0x1E", "0x1E"), (kernel.Code, kernel.Title));
        Assert.StartsWith(Strings.Bugcheck_1E, kernel.Explanation);
        Assert.Equal(string.Join("\r\n", Strings.Warning_NoStack, Strings.Warning_NoCode), kernel.Warning);
        // An unknown bugcheck gets the generic explanation, which ends with the guidance text.
        Assert.StartsWith(Strings.Bugcheck_Unknown, CrashReport.BugcheckExplanation("0xDEAD"));
        Assert.EndsWith(Strings.Bugcheck_Guidance, CrashReport.BugcheckExplanation("0xDEAD"));

        // Requests reads the lmv section: the module name, the image name, the timestamp in
        // parentheses and the ImageSize become one request, here 0x5F3A1B2C and 0x20000.
        var request = Assert.Single(CrashWorker.Requests("==lmv\nstart             end                 module name\n00007ff6`12340000 00007ff6`12360000   app        (deferred)\n    Image name: app.exe\n    Timestamp:        Mon Aug 17 07:55:56 2020 (5F3A1B2C)\n    ImageSize:        00020000\n"));
        Assert.Equal(("app", "app.exe", 0x5F3A1B2Cu, 0x20000u), (request.Module, request.Image, request.Timestamp, request.Size));
    }

    /// <summary>
    /// Records the path of each request and answers from the given function, so a test sees exactly
    /// which files were asked for and in what order.
    /// </summary>
    sealed class Server(Func<Uri, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<string> Asked = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(answer(request.RequestUri));
        }
    }

    [Fact]
    public void SymbolStoreFetchesImageThenItsPdbIntoTheFileKeyFileLayout()
    {
        var image = typeof(CrashView).Assembly.Location;
        // The test assembly's own image gives the pdb name and key that the store is expected to
        // ask for.
        var (pdb, pdbKey) = SymbolStore.PdbOf(image);
        Assert.Equal("RENDAREN.Crash.pdb", pdb);
        var pdbBytes = System.Text.Encoding.ASCII.GetBytes("Microsoft C/C++ MSF 7.00\r\n");
        var server = new Server(uri => uri.AbsolutePath.EndsWith(".pdb")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(pdbBytes) }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(File.ReadAllBytes(image)) });
        var store = Path.Combine(dir, "store");
        var log = new List<string>();
        // Fetch asks for the image first and then for its pdb, storing each as name/key/name under
        // store; Folders holds the two folders.
        using (var symbols = new SymbolStore(store, server, log.Add))
        {
            symbols.Fetch(new SymbolRequest("crash", "RENDAREN.Crash.dll", 0x5F3A1B2C, 0x20000, false, "", Guid.Empty, 0));
            Assert.Empty(symbols.Missing);
            Assert.Null(symbols.Failure);
            Assert.Equal(2, symbols.Folders.Count);
        }
        // The image key is the timestamp followed by the size in hex: 5F3A1B2C and 20000 give
        // 5F3A1B2C20000.
        Assert.Equal(["/download/symbols/RENDAREN.Crash.dll/5F3A1B2C20000/RENDAREN.Crash.dll", $"/download/symbols/RENDAREN.Crash.pdb/{pdbKey}/RENDAREN.Crash.pdb"], server.Asked);
        Assert.True(File.Exists(Path.Combine(store, "RENDAREN.Crash.dll", "5F3A1B2C20000", "RENDAREN.Crash.dll")));
        Assert.Equal(pdbBytes, File.ReadAllBytes(Path.Combine(store, "RENDAREN.Crash.pdb", pdbKey!, "RENDAREN.Crash.pdb")));
        // The pdb key is the GUID's 32 hex digits in upper case with the age in hex appended, so
        // 42 adds 2A.
        Assert.Equal("1234567890ABCDEF1234567890ABCDEF2A", SymbolStore.PdbKey(new Guid("12345678-90ab-cdef-1234-567890abcdef"), 42));

        // Files already in the store are not asked for again; a PDB named by the request is fetched under its own key.
        using (var again = new SymbolStore(store, server, log.Add))
        {
            again.Fetch(new SymbolRequest("crash", "RENDAREN.Crash.dll", 0x5F3A1B2C, 0x20000, false, "RENDAREN.Crash.pdb", Guid.Empty, 1));
            // The image is already in the store, so only the pdb is asked for, bringing the total
            // to 3.
            Assert.Equal(3, server.Asked.Count);
        }
    }

    [Fact]
    public void SymbolStoreRecordsWhatTheServerLacksAndKeepsNoForeignFile()
    {
        var store = Path.Combine(dir, "store");
        // A 404 for the files marks the module as missing without setting Failure.
        var notFound = new Server(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        using (var symbols = new SymbolStore(store, notFound))
        {
            symbols.Fetch(new SymbolRequest("app", "app.exe", 1, 2, false, "app.pdb", Guid.Empty, 1));
            Assert.Equal(["app"], symbols.Missing);
            Assert.Null(symbols.Failure);
        }
        // A 200 that carries HTML is not kept as the file, and the module counts as missing too.
        var html = new Server(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>login</html>") });
        using (var symbols = new SymbolStore(store, html))
        {
            symbols.Fetch(new SymbolRequest("app", "app.exe", 1, 2, true, "app.pdb", Guid.Empty, 1));
            Assert.Equal(["app"], symbols.Missing);
        }
        // A thrown HttpRequestException sets Failure and stops further requests: the second Fetch
        // asks for nothing, so only one path is recorded and nothing is listed as missing.
        var broken = new Server(_ => throw new HttpRequestException("refused"));
        using (var symbols = new SymbolStore(store, broken))
        {
            symbols.Fetch(new SymbolRequest("a", "a.exe", 1, 2, false, "a.pdb", Guid.Empty, 1));
            symbols.Fetch(new SymbolRequest("b", "b.exe", 1, 2, false, "b.pdb", Guid.Empty, 1));
            Assert.Equal("refused", symbols.Failure);
            Assert.Single(broken.Asked);
            Assert.Empty(symbols.Missing);
        }
        // None of the three stores kept a file.
        Assert.Empty(Directory.EnumerateFiles(store, "*", SearchOption.AllDirectories));
    }

    // The program as a person runs it: its standard output and error, and its exit code.
    static (int Code, string Output) Cli(params string[] args)
    {
        // Starts the built executable under mono with --cli and each argument quoted. Standard
        // error is read asynchronously while standard output is read to the end, so neither pipe
        // can fill up and stall the child, and the two texts are joined.
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RENDAREN.Crash.exe");
        var info = new System.Diagnostics.ProcessStartInfo("mono", string.Join(" ", new[] { exe, "--cli" }.Concat(args).Select(a => $"\"{a}\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = System.Diagnostics.Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void CliAnalyzeAnswersUsageErrorsAndTheFailureInItsEnvelope()
    {
        // No path, a file that does not exist, and two dumps are all usage errors with exit 2; a
        // file with the XXXXXXXX signature is reported as not a dump.
        Assert.Equal((2, Strings.Cli_NoDump), Cli("analyze") is var (c, o) ? (c, o.Trim()) : default);
        Assert.Equal((2, string.Format(Strings.Cli_DumpMissing, "none.dmp")), Cli("analyze", "none.dmp") is var (c2, o2) ? (c2, o2.Trim()) : default);
        Assert.Equal(2, Cli("analyze", "a.dmp", "b.dmp").Code);
        Assert.Contains(Strings.Engine_NotADump, Cli("analyze", Dump("XXXXXXXX")).Output);

        // A dump analysed with --symbols in json mode fails with exit 1. Only the first line is
        // parsed, because the error text is appended after the envelope.
        var (code, json) = Cli("analyze", Dump("PAGEDU64"), "--symbols", "--format", "json");
        Assert.Equal(1, code);
        using var envelope = System.Text.Json.JsonDocument.Parse(json.Substring(0, json.IndexOf('\n')));
        Assert.Equal("RENDAREN.Crash", envelope.RootElement.GetProperty("tool").GetString());
        Assert.Equal("analyze", envelope.RootElement.GetProperty("command").GetString());
        Assert.Equal("failed", envelope.RootElement.GetProperty("status").GetString());
        Assert.Contains(Strings.NotAvailable, envelope.RootElement.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public void TheAppsCrashCardOpensTheView() => Sta(() =>
    {
        // The handle is created before Register and Show; opening the crash entry selects a tab
        // whose first control must be a CrashView.
        using var form = new RENDAREN.App.MainForm(UserSettings.Load());
        _ = form.Handle;
        RENDAREN.App.Program.Register(form);
        form.Show();
        form.OpenTool(ToolCatalog.All.Single(t => t.Id == "crash"));
        var tab = Find<TabControl>(form, "tabs").SelectedTab;
        Assert.IsType<CrashView>(tab.Controls[0]);
    });

    static void Sta(Action test) => StaThread.Run(test);

    static void Until(Func<bool> done)
    {
        // Pumps messages every 20 ms for up to 30 seconds and then returns even if the condition
        // never became true, leaving the failure to the caller's assertions.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
    }

    /// <summary>
    /// Searches all descendants by name and casts the first match; First throws if the name is not
    /// found.
    /// </summary>
    static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).First();
}
