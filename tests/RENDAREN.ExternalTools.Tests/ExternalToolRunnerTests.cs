/*
 * Tests ExternalToolRunner against shell scripts written into a per-test temporary folder: the
 * arguments and output of a run, refusal before start, cancellation, a missing tool, and the
 * argument builders' checks on paths, hosts, ports and process ids.
 */
using System.Diagnostics;
using RENDAREN.ExternalTools;
using Xunit;

namespace RENDAREN.ExternalTools.Tests;

public sealed class ExternalToolRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, created in the
    /// constructor and removed in Dispose.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "rendaren-tools-" + Guid.NewGuid().ToString("N"));
    static ExternalTool Tool(string id) => SysinternalsCatalog.Find(id)!;

    public ExternalToolRunnerTests() => Directory.CreateDirectory(root);
    public void Dispose() => Directory.Delete(root, true);

    // A stand-in executable: a shell script that the runner starts like the real tool.
    ExternalToolInstallation Script(string body, bool trusted = true)
    {
        var path = Path.Combine(root, "tool.sh");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // chmod +x lets the runner start the script directly.
        Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
        return new(path, "1.0", trusted);
    }

    [Fact]
    public async Task RunsTheToolAndCapturesItsOutputForTheAdapter()
    {
        // The script echoes its arguments to stderr so the test sees what the runner passed, then
        // prints two records.
        var installation = Script("echo \"$@\" >&2; printf 'InitShutdown 3 -1\\nlsass 4 -1\\n'; exit 0");
        var result = await ExternalToolRunner.RunReadOnlyAsync(Tool("pipelists"), installation, trustedPublisher: true, userAcceptedLicense: true);
        Assert.Equal(0, result.ExitCode);
        // For a read-only run the runner adds -accepteula -nobanner and nothing else.
        Assert.Equal("-accepteula -nobanner", result.StandardError.Trim());
        var data = DiagnosticDataAdapters.Read(result);
        // Each output line becomes a record whose name is its first word.
        Assert.Equal(["InitShutdown", "lsass"], data.Records.Select(row => (string)row.Values["name"]!));
    }

    [Fact]
    public async Task RefusesUntrustedOrUnlicensedRunsBeforeStarting()
    {
        // The script creates this file only if it is started.
        var marker = Path.Combine(root, "started");
        var untrusted = Script($"touch \"{marker}\"", trusted: false);
        // With trusted: false the run fails with UnauthorizedAccessException; without license
        // acceptance it fails with InvalidOperationException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ExternalToolRunner.RunReadOnlyAsync(Tool("coreinfo"), untrusted, true, true));
        var trusted = Script($"touch \"{marker}\"");
        await Assert.ThrowsAsync<InvalidOperationException>(() => ExternalToolRunner.RunReadOnlyAsync(Tool("coreinfo"), trusted, true, userAcceptedLicense: false));
        // No marker file shows neither refusal started the script.
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task CancellationStopsARunningTool()
    {
        var installation = Script("sleep 30");
        // The token fires after 300 ms while the script sleeps for 30 seconds.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ExternalToolRunner.RunReadOnlyAsync(Tool("coreinfo"), installation, true, true, cancel.Token));
        // Finishing well under 10 seconds shows the process was stopped rather than awaited.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ToolNotFoundOnThisMachineIsReportedAsNotInstalled()
    {
        if (OperatingSystem.IsWindows()) return;
        // A request by id alone, with no installation found here, fails with
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => ExternalToolRunner.RunAsync(new ExternalToolRequest("coreinfo", "-c")));
    }

    [Fact]
    public void ArgumentBuildersRejectUnsafeInput()
    {
        // A path with a space is wrapped in quotes after the fixed switches.
        Assert.Equal("-accepteula -nobanner -a -h -c \"/var/log/a b.exe\"", ExternalToolRunner.FileEvidenceArguments(Tool("sigcheck"), "/var/log/a b.exe"));
        // An IPv6 host is bracketed before the port; 3 is the count after -n.
        Assert.Equal("-accepteula -nobanner -n 3 [::1]:443", ExternalToolRunner.TcpPingArguments(Tool("psping"), "::1", 443, 3));
        // Tools with no read-only argument set, and tools without process evidence, raise
        // NotSupportedException; process id 0 is out of range.
        Assert.Throws<NotSupportedException>(() => ExternalToolRunner.ReadOnlyArguments(Tool("procdump")));
        Assert.Throws<NotSupportedException>(() => ExternalToolRunner.ProcessEvidenceArguments(Tool("sigcheck"), 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => ExternalToolRunner.ProcessEvidenceArguments(Tool("handle"), 0));
        // Relative paths, embedded quotes that would add switches, hosts with spaces or
        // semicolons, and port 0 are refused.
        Assert.Throws<ArgumentException>(() => ExternalToolRunner.FileEvidenceArguments(Tool("sigcheck"), "relative.exe"));
        Assert.Throws<ArgumentException>(() => ExternalToolRunner.NtfsFileArguments(Tool("streams"), "/tmp/a\" -d \"b"));
        Assert.Throws<ArgumentException>(() => ExternalToolRunner.ServicePermissionArguments(Tool("accesschk"), "svc\" -w \""));
        Assert.Throws<ArgumentException>(() => ExternalToolRunner.TcpPingArguments(Tool("psping"), "bad host;rm", 80, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => ExternalToolRunner.TcpPingArguments(Tool("psping"), "localhost", 0, 1));
    }
}
