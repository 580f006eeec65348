using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Xunit;

namespace RENDAREN.Admin.Tests;

// The checks run in pwsh (PowerShell 7.6.10 as a dotnet tool on PATH), as the program runs them.
public class CheckTests
{
    [Fact]
    public async Task StorageCheckReportsEachVolumeAndDiskHealthAsNotAvailable()
    {
        var findings = await DiagnosticRunner.RunAsync("storage", CancellationToken.None);

        // Exactly one volume-space finding must name the root volume. Facts hold strings, so the
        // total size from DriveInfo is compared as text.
        var root = Assert.Single(findings, f => f.Code == "volume-space" && f.Facts!["Volume"] == "/");
        Assert.Equal(new DriveInfo("/").TotalSize.ToString(), root.Facts!["TotalBytes"]);
        Assert.Equal("storage", root.RecipeId);
        Assert.NotNull(root.CollectedAt);
        var health = Assert.Single(findings, f => f.Code == "not-available");
        Assert.Equal(FindingStates.NotChecked, health.State);
        Assert.Equal("Disk health", health.Check);
    }

    [Fact]
    public async Task HealthRunsEveryReportCheckAndAddsTheSmbSigningPolicy()
    {
        var findings = await DiagnosticRunner.RunAsync("health", CancellationToken.None);

        // Several findings can share a recipe, so ids are made distinct, and both sides are sorted
        // so order does not matter. The smb findings are left out here and checked on their own
        // below.
        Assert.Equal(ScriptCatalog.All.Where(r => r.Health).Select(r => r.Id).OrderBy(id => id),
            findings.Select(f => f.RecipeId!).Where(id => id != "smb").Distinct().OrderBy(id => id));
        // The smb recipe adds exactly these two checks, server before client.
        Assert.Equal(["SMB signing (server)", "SMB signing (client)"], findings.Where(f => f.RecipeId == "smb").Select(f => f.Check));
    }

    [Fact]
    public async Task ActionRunsTheCheckFunctionInPowerShellWithTheCredential()
    {
        var action = new CheckAction("repair", "Repair secure channel", "Repair-SecureChannel", Inputs: ["Credential"]);
        var credentials = new Dictionary<string, NetworkCredential> { ["Credential"] = new("admin", "secret", "EXAMPLE") };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DiagnosticRunner.RunActionAsync("domain", action, credentials, CancellationToken.None));

        // The function ran with its PSCredential bound and reached the Windows-only cmdlet.
        Assert.Contains("Test-ComputerSecureChannel", error.Message);
        // Swapping in a function name such as Get-Process must be refused with ArgumentException
        // rather than run.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            DiagnosticRunner.RunActionAsync("domain", action with { Function = "Get-Process" }, credentials, CancellationToken.None));
    }

    [Fact]
    public void ExternalCheckFolderIsRefusedWhereItCannotBeValidated()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Scratch.Folder, "Checks")).FullName;
        // The file carries only an id and a name header line.
        File.WriteAllText(Path.Combine(folder, "extra.ps1"), "# rendaren.id: extra\n# rendaren.name: Extra\n");

        var catalog = ScriptCatalog.Load([folder]);

        Assert.DoesNotContain(catalog.Recipes, r => r.Id == "extra");
        // The folder's path starts a catalog problem, while the built-in recipes still load beside
        // it.
        Assert.Contains(catalog.Problems, p => p.StartsWith(folder));
        Assert.Contains(catalog.Recipes, r => r.Id == "events" && r.BuiltIn);
    }

    [Fact]
    public void CliListsChecksAndRunsOneAsTextOrJson()
    {
        Assert.Contains("health", Cli("checks").Output);

        var text = Cli("run", "storage");
        Assert.Equal(0, text.Code);
        Assert.Contains("Free space on /", text.Output);

        // The JSON form wraps the findings in a "data" array with camelCase fields, and the state
        // is written as its name.
        var json = Cli("run", "storage", "--format=json");
        using var envelope = JsonDocument.Parse(json.Output);
        Assert.Contains(envelope.RootElement.GetProperty("data").EnumerateArray(),
            f => f.GetProperty("code").GetString() == "volume-space" && f.GetProperty("state").GetString() == "Ok");

        var unknown = Cli("run", "nope");
        // An unknown recipe exits with code 2 and names the known ids, such as storage, on
        // standard error.
        Assert.Equal(2, unknown.Code);
        Assert.Contains("storage", unknown.Error);
    }

    private static (int Code, string Output, string Error) Cli(params string[] args)
    {
        // The executable and its arguments form one command line joined by spaces. It is run from
        // the test output folder.
        var start = new ProcessStartInfo("mono", string.Join(" ", ["RENDAREN.Admin.exe", "--cli", .. args]))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        using var process = Process.Start(start)!;
        // Standard error is read in the background while standard output is read to its end, so
        // neither redirected pipe can fill and stall the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}
