/*
 * Runs the collector agent end to end against a StandInServer on a free loopback port with a fixed
 * token. Each test has its own temporary root, split into a server folder and an agent folder.
 * Enrolment decodes the server's join code and stores the settings in AgentState. Collection
 * cycles, the report queue, the task exchange and the service's pipe worker all read that state.
 * Providers reach tools through ICommandRunner, so tests either answer tool calls with fixed
 * results or run real commands on the host. Dispose stops the current server and deletes the root.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using RENDAREN.Collector;
using RENDAREN.Core;
using RENDAREN.Network;
using RENDAREN.Server.Protocol;
using RENDAREN.Server.StandIn;
using RENDAREN.Service;
using Xunit;

namespace RENDAREN.Collector.Tests;

public sealed class CollectorTests : IDisposable
{
    readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-collector-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// The port is chosen once per instance; a restarted server reuses it, so the address the agent
    /// saved still points at it.
    /// </summary>
    readonly int port = FreePort();
    /// <summary>
    /// This is not readonly because the queue test disposes the server and starts a new one on the
    /// same port and folder.
    /// </summary>
    StandInServer server;
    readonly AgentState state;

    public CollectorTests()
    {
        server = Serve();
        state = new AgentState(Path.Combine(root, "agent"));
    }

    StandInServer Serve()
    {
        var started = new StandInServer(Path.Combine(root, "server"), port, "secret-token");
        started.Start();
        return started;
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused port; the probe is stopped so the
    /// server can bind that port.
    /// </summary>
    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Without a code it uses the server's own join code. Decode returns null for an unreadable
    /// code, and Value then throws. JoinAsync saves the settings into state, and the agent id is
    /// returned.
    /// </summary>
    async Task<string> EnrolAsync(string? code = null)
    {
        var (endpoint, pin, token) = JoinCode.Decode(code ?? server.JoinCode)!.Value;
        return (await Enrollment.JoinAsync(state, endpoint, token, pin, Collection.Host(), default)).AgentId;
    }

    /// <summary>Collects nothing but one capability: the queue test is about sending, not collecting.</summary>
    sealed class Little : IPlatformProvider
    {
        public Task CollectAsync(Collected into, AgentPolicy policy, CancellationToken stop)
        {
            into.Capabilities.Add(new Capability("os", CapabilityState.Ok));
            return Task.CompletedTask;
        }
    }

    /// <summary>Answers the named tools with a fixed result; every other tool is absent.</summary>
    sealed class Answers(Dictionary<string, CommandResult> results) : ICommandRunner
    {
        /// <summary>
        /// A tool that is not in the dictionary yields a null result instead of an exception.
        /// </summary>
        public Task<CommandResult> RunAsync(string file, IReadOnlyList<string> arguments, TimeSpan limit, CancellationToken stop) =>
            Task.FromResult(results.TryGetValue(file, out var result) ? result : null!);
    }

    [Fact]
    public async Task A_dnf_host_with_every_package_current_reports_no_waiting_updates()
    {
        // dnf exits 0 with empty output, and the test expects the updates capability to be Ok with
        // an empty waiting list.
        var runner = new Answers(new() { ["dnf"] = new CommandResult(0, "", false) });
        var into = new Collected();

        await new LinuxProvider(runner, root, new UnixDiscovery(runner)).CollectAsync(into, new AgentPolicy(ActiveDiscovery: false), default);

        Assert.Contains(into.Capabilities, c => c.Id == "updates" && c.State == CapabilityState.Ok);
        Assert.Empty(into.Inventory["updates"]!["waiting"]!.AsArray());
    }

    [Fact]
    public async Task An_lldpd_neighbor_keeps_the_capabilities_it_supports_but_has_not_enabled()
    {
        // Bridge is listed as enabled and Router as disabled: Capabilities keeps both, while
        // EnabledCapabilities keeps only Bridge.
        var runner = new Answers(new()
        {
            ["lldpctl"] = new CommandResult(0, """
                {"lldp":[{"interface":[{"name":"eth0","via":"LLDP","chassis":[{"id":[{"type":"mac","value":"00:11:22:33:44:55"}],"name":[{"value":"switch"}],
                "capability":[{"type":"Bridge","enabled":true},{"type":"Router","enabled":false}]}],"port":[{"id":[{"type":"ifname","value":"gi1"}]}]}]}]}
                """, false),
        });

        var neighbor = Assert.Single(await new UnixDiscovery(runner).NeighborsAsync(new Collected(), [], true, default));

        Assert.Equal(LinkCapabilities.Bridge | LinkCapabilities.Router, neighbor.Capabilities);
        Assert.Equal(LinkCapabilities.Bridge, neighbor.EnabledCapabilities);
    }

    [Fact]
    public async Task Enrols_with_the_join_code_and_refuses_a_wrong_token()
    {
        // A code with the right server but a wrong token is refused with 403 and nothing is saved,
        // so Settings stays null.
        var refused = await Assert.ThrowsAsync<ServerRefused>(() => EnrolAsync(JoinCode.Encode(server.Url, "", "wrong")));
        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
        Assert.Null(state.Settings);

        var agentId = await EnrolAsync();

        Assert.Equal(server.Url, state.Settings!.Server);
        Assert.Equal(agentId, state.Settings.AgentId);
        // A new enrolment comes back with active discovery turned off in its policy.
        Assert.False(state.Settings.Policy.ActiveDiscovery);
        // The server records the agent as a JSON file named by the agent id.
        Assert.True(File.Exists(Path.Combine(root, "server", "agents", agentId + ".json")));
    }

    [Fact]
    public async Task A_collection_cycle_on_this_machine_sends_a_signed_report_the_server_accepts()
    {
        var agentId = await EnrolAsync();
        var runner = new SystemCommandRunner();
        // Runs the real Linux provider on the host's root with real commands; the discovery listen
        // time is cut to one second to keep the cycle short.
        var linux = new LinuxProvider(runner, "/", new UnixDiscovery(runner) { Listen = TimeSpan.FromSeconds(1) });

        // CycleAsync returns the number of reports sent, and one cycle on a new enrolment sends
        // exactly one.
        Assert.Equal(1, await CollectorService.CycleAsync(state, new Collection(linux), default));

        var stored = Directory.GetFiles(server.ReportDirectory(agentId)).Single();
        var report = JsonSerializer.Deserialize<Report>(File.ReadAllText(stored), Ingest.Json)!;
        Assert.Equal("linux", report.Host.Platform);
        Assert.Contains(report.Capabilities, c => c.Id == "packages" && c.State == CapabilityState.Ok);
        Assert.NotNull(state.LastSent);
        Assert.Equal(0, new ReportQueue(state.QueueDirectory).Count);

        // Signed with a key the server does not know: refused.
        using var stranger = System.Security.Cryptography.BouncyECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        // The agent id and the report bytes are the same as before and only the key differs, so
        // the 401 can come only from the signature.
        using var client = new ServerClient(server.Url, null, agentId, stranger);
        var refused = await Assert.ThrowsAsync<ServerRefused>(() => client.SendAsync(File.ReadAllBytes(stored), default));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
    }

    [Fact]
    public async Task A_task_from_the_server_runs_and_its_outcome_returns_once_the_device_allows_it()
    {
        var agentId = await EnrolAsync();
        var winget = Path.Combine(root, "winget");
        // A shell script named winget: with --version it prints a version and exits 0, and
        // otherwise it prints installed followed by its third argument, which the test expects to
        // be the package id.
        File.WriteAllText(winget, "#!/bin/sh\n[ \"$1\" = --version ] && echo v1.9 && exit 0\necho \"installed $3\"\n");
        File.SetUnixFileMode(winget, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The runner gets the script's path from the delegate instead of searching for winget.
        var runner = new WingetTasks(new SystemCommandRunner(), () => winget);

        string Give()
        {
            // A task is offered by writing its JSON into the server's task folder, and the next
            // exchange picks it up.
            var task = new AgentTask(Guid.NewGuid().ToString("N"), "winget-install", DateTimeOffset.UtcNow, "admin", [new WingetPackage("Vendor.App")]);
            File.WriteAllBytes(Path.Combine(server.TaskDirectory, task.Id + ".json"), JsonSerializer.SerializeToUtf8Bytes(task, Ingest.Json));
            return task.Id;
        }
        TaskOutcome Outcome(string id) =>
            JsonSerializer.Deserialize<TaskOutcome>(File.ReadAllText(Path.Combine(server.OutcomeDirectory(agentId), id + ".json")), Ingest.Json)!;

        var first = Give();
        // Until the device allows winget-install, the task is answered as refused without running.
        await AgentTasks.ExchangeAsync(state, runner, default);
        Assert.Equal("refused", Outcome(first).State);

        // Allow stores the consent in the agent state, so the next exchange runs the script and
        // its output becomes the package output.
        state.Allow("winget-install", true);
        var second = Give();
        await AgentTasks.ExchangeAsync(state, runner, default);
        var outcome = Outcome(second);
        Assert.Equal("succeeded", outcome.State);
        Assert.Equal("installed Vendor.App", outcome.Packages.Single().Output);
    }

    [Fact]
    public async Task The_queue_keeps_reports_while_the_server_is_down_and_sends_them_later()
    {
        var agentId = await EnrolAsync();
        var collection = new Collection(new Little());
        // With the server stopped, the cycle throws after the report has been queued, so one
        // report is left waiting.
        server.Dispose();

        await Assert.ThrowsAnyAsync<HttpRequestException>(() => CollectorService.CycleAsync(state, collection, default));
        Assert.Equal(1, new ReportQueue(state.QueueDirectory).Count);

        server = Serve();
        // After a restart on the same port and folder, the cycle sends the queued report plus its
        // new one, 2 in all, and empties the queue.
        Assert.Equal(2, await CollectorService.CycleAsync(state, collection, default));
        Assert.Equal(0, new ReportQueue(state.QueueDirectory).Count);
        Assert.Equal(2, Directory.GetFiles(server.ReportDirectory(agentId)).Length);
    }

    [Fact]
    public async Task The_service_answers_the_apps_status_and_enrol_requests_over_the_pipe()
    {
        // The worker serves the App's pipe; ListenAsync runs unawaited until the token is
        // cancelled.
        var worker = new ServerConnectionWorker(NullLogger<ServerConnectionWorker>.Instance, state, new Collection(new Little()));
        using var stop = new CancellationTokenSource();
        _ = worker.ListenAsync(stop.Token);

        var status = await Ask("status", null);
        Assert.Null(status.Error);
        // Before enrolment the status names no server.
        Assert.Null(status.Status.Server);

        // A code that Decode cannot read is answered with invalid-code, not with an exception.
        Assert.Equal("invalid-code", (await Ask("enroll", "not a code")).Error);

        var enrolled = await Ask("enroll", server.JoinCode);
        Assert.Null(enrolled.Error);
        Assert.Equal(server.Url, enrolled.Status.Server);
        Assert.Equal(state.Settings!.AgentId, enrolled.Status.AgentId);
        // Sending software with on sets the consent, and the returned status shows it.
        Assert.True((await Ask("software", "on")).Status.SoftwareAllowed);

        // Mono ends a pending WaitForConnectionAsync late; the listener is not waited for.
        stop.Cancel();
    }

    [Fact]
    public void A_request_to_the_service_waits_its_turn_for_the_saved_enrolment()
    {
        var worker = new ServerConnectionWorker(NullLogger<ServerConnectionWorker>.Instance, state, new Collection(new Little()));
        var folder = Directory.CreateDirectory(Path.Combine(state.Directory, "connection")).FullName;
        var send = new ServerConnectionRequest(ServerConnection.Version, "send");
        // A first send with the lock free shows that the request succeeds on its own.
        Assert.Null(worker.HandleAsync(send, default).Result.Error);
        ServerConnectionResponse? answer = null;
        var asking = new Thread(() => answer = worker.HandleAsync(send, default).Result);

        // The report loop holds the lock while the App's request arrives; it lets go once the request waits.
        using (new FileStream(Path.Combine(folder, "configuration.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            // The loop yields until the thread is blocked in a wait, so the lock is released only
            // after the request has started waiting; a thread that has already finished also ends
            // the loop.
            asking.Start();
            while (asking.IsAlive && (asking.ThreadState & ThreadState.WaitSleepJoin) == 0) Thread.Yield();
        }
        // Joining makes sure answer has been set before it is read.
        asking.Join();

        Assert.Null(answer!.Error);
    }

    /// <summary>The App's request. Under Mono a client that connects while the service replaces its pipe
    /// instance lands on the old one and is cut off; it asks again, as the App's next poll would.</summary>
    static async Task<ServerConnectionResponse> Ask(string operation, string? code)
    {
        // Only an IOException leads to one retry after 300 ms; a second failure propagates to the
        // test.
        try { return await ServerConnection.AskAsync(operation, code, default); }
        catch (IOException)
        {
            await Task.Delay(300);
            return await ServerConnection.AskAsync(operation, code, default);
        }
    }

    public void Dispose()
    {
        // Disposes whichever server is current, which is the restarted one in the queue test.
        server.Dispose();
        Directory.Delete(root, recursive: true);
    }
}
