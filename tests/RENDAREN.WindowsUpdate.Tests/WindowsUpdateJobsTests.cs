/*
 * Tests the update service's job store, the command line and the update view against a system with
 * no Windows Update Agent, so every search, history read or job run ends as unavailable or failed.
 * The service tests start a generic host with AddWindowsUpdateJobs, talk to it through
 * UpdateServiceClient, and read the result straight from the HKLM Jobs key as JSON. The command
 * line tests launch the executable under mono with --cli. The window tests run on the shared STA
 * thread and pump messages until the view has finished loading. The constructor and Dispose clear
 * the Jobs key and the settings path variable around every test.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using RENDAREN.App;
using RENDAREN.Core;
using RENDAREN.WindowsUpdate;
using RENDAREN.WindowsUpdate.Service;
using RENDAREN.WindowsUpdate.ServiceApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.WindowsUpdate.Tests;

public sealed class WindowsUpdateJobsTests : IDisposable
{
    const string Jobs = @"SOFTWARE\RENDAREN\WindowsUpdate\Service\Jobs";
    /// <summary>
    /// A single selection, so a job scheduled with it has an UpdateCount of 1.
    /// </summary>
    static readonly UpdateSelection[] Selection = [new("9b1e4a3c-6a53-4c38-8c9a-1b2d3e4f5a6b", 201)];
    /// <summary>
    /// A unique temp folder per test instance, removed with its contents in Dispose.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-wu-" + Guid.NewGuid().ToString("N"))).FullName;

    public WindowsUpdateJobsTests()
    {
        // Passing false makes the delete a no-op when the key is absent, so each test starts with
        // no stored jobs.
        Registry.LocalMachine.DeleteSubKeyTree(Jobs, false);
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(dir, "settings.json"));
    }

    public void Dispose()
    {
        Registry.LocalMachine.DeleteSubKeyTree(Jobs, false);
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null);
        Directory.Delete(dir, true);
    }

    // The service as its Main builds it.
    static async Task<IHost> StartServiceAsync()
    {
        var host = Host.CreateDefaultBuilder().ConfigureServices(services => services.AddWindowsUpdateJobs()).Build();
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// Reads a job's JSON from the Jobs key, where each value is named by the job id in "N" format,
    /// and deserializes it with the protocol's own options.
    /// </summary>
    static UpdateServiceJob Stored(Guid id)
    {
        using var key = Registry.LocalMachine.OpenSubKey(Jobs)!;
        return JsonSerializer.Deserialize<UpdateServiceJob>((string)key.GetValue(id.ToString("N"))!, UpdateServiceProtocol.Json)!;
    }

    [Fact]
    public async Task AJobIsScheduledListedAndCancelledThroughThePipeAndKeptInTheRegistry()
    {
        using var host = await StartServiceAsync();
        var due = DateTimeOffset.Now.AddHours(2);
        var job = await UpdateServiceClient.ScheduleAsync(due, Selection);
        // The stored due time is kept in UTC, so the local due time from the client is compared
        // after ToUniversalTime.
        Assert.Equal(("Pending", 1, due.ToUniversalTime()), (Stored(job.Id).State, Stored(job.Id).UpdateCount, Stored(job.Id).DueUtc));

        var listed = Assert.Single(await UpdateServiceClient.ListAsync());
        Assert.Equal((job.Id, Selection[0]), (listed.Id, listed.Updates.Single()));

        await UpdateServiceClient.CancelAsync(job.Id);
        Assert.Equal("Cancelled", Stored(job.Id).State);
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateServiceClient.CancelAsync(job.Id));
        Assert.StartsWith("Only pending update jobs can be cancelled", again.Message);
        // An id that was never scheduled is rejected with the same exception type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateServiceClient.CancelAsync(Guid.NewGuid()));

        // These 12 succeed although a cancelled job is still stored, so the cancelled job does not
        // count toward the limit; the 13th pending job is refused.
        for (var i = 0; i < 12; i++) await UpdateServiceClient.ScheduleAsync(due, Selection);
        var full = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateServiceClient.ScheduleAsync(due, Selection));
        Assert.Contains("At most 12", full.Message);
        await host.StopAsync();
    }

    [Fact]
    public async Task TheServiceRunsDueJobsMarksMissedAndInterruptedOnesAndRecordsTheOutcome()
    {
        // The second argument is now minus ago, so a negative span such as minus one hour puts
        // that time in the future.
        UpdateServiceJob Job(TimeSpan ago, string state) => new(Guid.NewGuid(), DateTimeOffset.UtcNow - ago, Selection, state, null, DateTimeOffset.UtcNow.AddHours(-1), null, 1);
        var due = Job(TimeSpan.FromMinutes(1), "Pending");
        var missed = Job(TimeSpan.FromMinutes(30), "Pending");
        var later = Job(TimeSpan.FromHours(-1), "Pending");
        var interrupted = Job(TimeSpan.FromMinutes(40), "Running");
        // Jobs are written before the host starts, so the service finds them in the key when it
        // starts.
        using (var key = Registry.LocalMachine.CreateSubKey(Jobs))
            foreach (var job in new[] { due, missed, later, interrupted })
                key.SetValue(job.Id.ToString("N"), JsonSerializer.Serialize(job, UpdateServiceProtocol.Json));

        using var host = await StartServiceAsync();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Stored(due.Id).State is "Pending" or "Running" && DateTime.UtcNow < deadline) await Task.Delay(100);
        await host.StopAsync();

        var ran = Stored(due.Id);
        Assert.Equal("Failed", ran.State);
        // A job due one minute ago is run and fails because the agent is missing, while one due
        // thirty minutes ago is only marked Missed and a Running job from before the start becomes
        // Interrupted.
        Assert.Contains("not available", ran.Message);
        Assert.NotNull(ran.CompletedUtc);
        Assert.Equal("Missed", Stored(missed.Id).State);
        Assert.Equal("Pending", Stored(later.Id).State);
        Assert.Equal("Interrupted", Stored(interrupted.Id).State);
    }

    /// <summary>
    /// The arguments are joined with spaces into one command line for mono.
    /// </summary>
    static (int Code, string Output, string Error) Cli(params string[] args)
    {
        var start = new ProcessStartInfo("mono", string.Join(" ", ["RENDAREN.WindowsUpdate.exe", "--cli", .. args]))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither pipe can fill and block the child while the other is being read.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void CliStatusAndHistorySayTheAgentIsNotAvailableAsTextAndJson()
    {
        foreach (var command in new[] { "status", "history" })
        {
            var text = Cli(command);
            Assert.NotEqual(0, text.Code);
            Assert.Contains("Windows Update Agent (Microsoft.Update.Session) is not available", text.Error);

            // The JSON form must keep the same exit code as the text form and name the command, a
            // failed status and the error.
            var json = Cli(command, "--format", "json");
            Assert.Equal(text.Code, json.Code);
            using var document = JsonDocument.Parse(json.Output);
            Assert.Equal(command, document.RootElement.GetProperty("command").GetString());
            Assert.Equal("failed", document.RootElement.GetProperty("status").GetString());
            Assert.Contains("not available", document.RootElement.GetProperty("error").GetRawText());
        }
    }

    static void OnSta(Action work) => StaThread.Run(work);

    /// <summary>
    /// Flattens the control tree depth first, putting each control before its own descendants.
    /// </summary>
    static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>
    /// Pumps Windows messages every 20 ms for up to 20 seconds; it returns quietly on timeout and
    /// leaves the failure to the assertions that follow.
    /// </summary>
    static void Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done() && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void TheViewOpensAndShowsThatTheSearchAndHistoryAreUnavailable() => OnSta(() =>
    {
        using var form = new Form();
        var view = new UpdateView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        // The History tab only gets this caption once the view has finished loading, so the test
        // waits for it before reading any other control.
        Until(() => All(view).OfType<TabPage>().Any(p => p.Text == "History (unavailable)"));
        Assert.Equal("The search for updates failed.", All(view).Single(c => c.Name == "summary").Text);
        Assert.Contains("not available", All(view).OfType<TextBox>().Single(c => c.Name == "description").Text);
        // With the search failed, the view lists no update rows and the prepare-restart button
        // stays disabled.
        Assert.Empty(view.Rows);
        Assert.False(All(view).OfType<Button>().Single(b => b.Name == "prepareRestart").Enabled);
    });

    [Fact]
    public void TheAppsCardOpensTheView() => OnSta(() =>
    {
        using var form = new MainForm(UserSettings.Load());
        // Reading Handle forces the window handle to be created before the form is registered and
        // shown.
        _ = form.Handle;
        RENDAREN.App.Program.Register(form);
        form.Show();
        form.OpenTool(ToolCatalog.All.Single(t => t.Kind == ToolKind.WindowsUpdate));
        // Processes the messages queued by OpenTool, so the new tab is in place before it is
        // inspected.
        Application.DoEvents();
        var tabs = (TabControl)form.Controls.Find("tabs", true).Single();
        Assert.Single(All(tabs.SelectedTab).OfType<UpdateView>());
    });
}
