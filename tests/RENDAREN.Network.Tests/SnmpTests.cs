using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using RENDAREN.Network;
using Xunit;

namespace RENDAREN.Network.Tests;

/// <summary>Debian's snmpd on a loopback port, with a configuration the test writes; stopped by its process.</summary>
public sealed class Snmpd : IDisposable
{
    private readonly Process process;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "rendaren-snmpd-" + Guid.NewGuid().ToString("N"));

    public Snmpd()
    {
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "snmpd.conf"),
            $"agentaddress udp:127.0.0.1:{Port}\nrocommunity public 127.0.0.1\nsysName rendaren-test\nsysLocation lab\n" +
            "createUser v3aes SHA authpass123 AES privpass123\ncreateUser v3des SHA-256 authpass123 DES privpass123\nrouser v3aes priv\nrouser v3des priv\n");
        var start = new ProcessStartInfo("snmpd", $"-f -Lo -C -c {folder}/snmpd.conf -p {folder}/pid")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = folder;
        process = Process.Start(start)!;
        var ready = new TaskCompletionSource<bool>();
        process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("NET-SNMP version") == true) ready.TrySetResult(true); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!ready.Task.Wait(10000)) throw new InvalidOperationException("snmpd did not start");
    }

    public int Port { get; }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit(5000);
        Directory.Delete(folder, true);
    }
}

public class SnmpTests(Snmpd agent) : IClassFixture<Snmpd>
{
    [Fact]
    public async Task CrawlReadsSystemAndInterfaces()
    {
        var devices = await SnmpInventory.CrawlAsync([IPAddress.Loopback], new AutoSnmpClient(AutoSnmpClient.Defaults([]), port: agent.Port));

        var device = Assert.Single(devices);
        Assert.True(device.Answered, device.Error);
        Assert.Equal("rendaren-test", device.Name);
        Assert.Equal("lab", device.Location);
        Assert.StartsWith("1.3.6.1.4.1.8072", device.ObjectId);
        var lo = Assert.Single(device.Interfaces, i => i.Name == "lo");
        Assert.True(lo.Up && lo.IsLoopback);
        Assert.Contains(device.Steps, s => s.Contains("SNMPv2c"));
    }

    [Fact]
    public async Task SilentAddressComesBackFailed()
    {
        int port;
        using (var idle = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)idle.Client.LocalEndPoint).Port;
        var client = new AutoSnmpClient(AutoSnmpClient.Defaults([]), TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300), port);

        var device = Assert.Single(await SnmpInventory.CrawlAsync([IPAddress.Loopback], client));

        Assert.False(device.Answered);
    }

    [Fact]
    public async Task V1WalkMatchesV2cBulkWalk()
    {
        const string ifDescr = "1.3.6.1.2.1.2.2.1.2";
        var v1 = await new SharpSnmpClient(new SnmpCredentials(SnmpVersion.V1), port: agent.Port).WalkAsync(IPAddress.Loopback, ifDescr, CancellationToken.None);
        var v2 = await new SharpSnmpClient(new SnmpCredentials(SnmpVersion.V2c), port: agent.Port).WalkAsync(IPAddress.Loopback, ifDescr, CancellationToken.None);

        Assert.Contains(v1, v => v.Text == "lo");
        Assert.Equal(v1.Select(v => v.Oid + "=" + v.Text), v2.Select(v => v.Oid + "=" + v.Text));
        Assert.All(v1, v => Assert.StartsWith(ifDescr + ".", v.Oid));
    }

    [Theory]
    [InlineData("v3aes", SnmpAuth.Sha1, SnmpPrivacy.Aes128)]
    [InlineData("v3des", SnmpAuth.Sha256, SnmpPrivacy.Des)]
    public async Task V3UserReadsWithAuthenticationAndPrivacy(string user, SnmpAuth auth, SnmpPrivacy privacy)
    {
        var client = new SharpSnmpClient(new SnmpCredentials(SnmpVersion.V3, "", user, auth, "authpass123", privacy, "privpass123"), port: agent.Port);

        var name = await client.GetAsync(IPAddress.Loopback, ["1.3.6.1.2.1.1.5.0"], CancellationToken.None);
        var walk = await client.WalkAsync(IPAddress.Loopback, "1.3.6.1.2.1.2.2.1.2", CancellationToken.None);

        Assert.Equal("rendaren-test", Assert.Single(name).Text);
        Assert.Contains(walk, v => v.Text == "lo");
    }

    [Fact]
    public async Task V3WrongPasswordIsRefused()
    {
        var client = new SharpSnmpClient(new SnmpCredentials(SnmpVersion.V3, "", "v3aes", SnmpAuth.Sha1, "wrongpass99", SnmpPrivacy.Aes128, "privpass123"),
            TimeSpan.FromSeconds(1), agent.Port);

        await Assert.ThrowsAnyAsync<Exception>(() => client.GetAsync(IPAddress.Loopback, ["1.3.6.1.2.1.1.5.0"], CancellationToken.None));
    }
}
