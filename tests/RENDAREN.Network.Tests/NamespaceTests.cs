using System.Diagnostics;
using Xunit;

namespace RENDAREN.Network.Tests;

/// <summary>
/// Discovery broadcasts run only inside network namespaces the test makes: `unshare -n` (with its own /sys) for the
/// searching program, a second one joined by a veth pair for the peer, whose UDP responders the test writes.
/// </summary>
public class NamespaceTests
{
    private const string Responder = """
        import socket, select, struct
        def tlv2(t, v): return struct.pack('>HH', t, len(v)) + v
        def tlv1(t, v): return struct.pack('>BH', t, len(v)) + v
        mndp = b'\0\0\0\0' + tlv2(1, bytes.fromhex('4ca9f0000002')) + tlv2(5, b'mt-peer') + tlv2(7, b'7.12') + tlv2(8, b'MikroTik') + tlv2(12, b'CRS326-24G') + tlv2(17, bytes([10, 77, 0, 3]))
        body = tlv1(1, bytes.fromhex('f09fc2000003')) + tlv1(2, bytes.fromhex('f09fc2000003') + bytes([10, 77, 0, 2])) + tlv1(3, b'US.qca956x.v6.6') + tlv1(11, b'usw-peer') + tlv1(12, b'USL8LP') + tlv1(20, b'USW-Lite-8')
        ubnt = bytes([1, 0]) + struct.pack('>H', len(body)) + body
        def bind(address, port):
            s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1); s.bind((address, port)); return s
        socks = {bind('0.0.0.0', 5678): 5678, bind('0.0.0.0', 10001): 10001}
        router = bind('10.77.0.3', 5678)  # the MikroTik answers from its own address
        while True:
            for s in select.select(list(socks), [], [])[0]:
                data, peer = s.recvfrom(2048)
                if socks[s] == 5678 and data == b'\0\0\0\0': router.sendto(mndp, peer)
                if socks[s] == 10001 and data == b'\1\0\0\0': s.sendto(ubnt, peer)
        """;

    private const string Search = """
        using System; using System.Linq; using RENDAREN.Network;
        class Search { static void Main() {
            var local = WindowsCapture.Local(new WindowsWifiLinks());
            var found = DiscoveryProtocols.All.Where(p => p.Id == "mndp" || p.Id == "ubiquiti")
                .SelectMany(p => DiscoveryProtocols.ListenAsync(p, local.Adapters, TimeSpan.FromSeconds(1.5), System.Threading.CancellationToken.None).Result).ToArray();
            foreach (var d in found) Console.WriteLine("device|" + d.Name + "|" + d.Address + "|" + d.Model + "|" + d.Kind);
            var map = NetworkMap.Build(new MapSnapshot(local, new NetworkPeer[0], new LinkNeighbor[0], new UpnpDevice[0], new SnmpDevice[0], null, found), "host");
            foreach (var n in map.SelectMany(r => r.DescendantsAndSelf())) Console.WriteLine("node|" + n.Name);
        } }
        """;

    private const string Network = """
        set -e
        mount -t sysfs sysfs /sys
        ip link set lo up
        ip link add rv0 type veth peer name rv1
        unshare -n sh -c 'while ! ip link show rv1 >/dev/null 2>&1; do sleep 0.05; done; ip link set lo up; ip addr add 10.77.0.2/24 dev rv1; ip addr add 10.77.0.3/24 dev rv1; ip link set rv1 up; exec python3 responder.py' &
        PEER=$!
        trap 'kill $PEER' EXIT
        until [ "$(readlink /proc/$PEER/ns/net)" != "$(readlink /proc/$$/ns/net)" ]; do sleep 0.05; done
        ip link set rv1 netns $PEER
        ip addr add 10.77.0.1/24 dev rv0
        ip link set rv0 up
        ip route add default dev rv0
        sleep 1
        mono search.exe || true
        """;

    [Fact]
    public void VendorDiscoveryFindsPeersAndMergesThemIntoTheMap()
    {
        var bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-ns-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "responder.py"), Responder);
        File.WriteAllText(Path.Combine(folder, "search.cs"), Search);
        File.WriteAllText(Path.Combine(folder, "run.sh"), Network);
        try
        {
            var compiled = Run("mcs", $"search.cs -r:{bin}/RENDAREN.Network.dll -r:/usr/lib/mono/4.5/Facades/System.Runtime.dll -r:/usr/lib/mono/4.5/Facades/netstandard.dll -out:search.exe", folder, null);
            Assert.True(File.Exists(Path.Combine(folder, "search.exe")), compiled);

            var lines = Run("unshare", "-n -m --propagation private sh run.sh", folder, bin).Split('\n');

            Assert.Contains("device|mt-peer|10.77.0.3|CRS326-24G|Switch", lines);
            Assert.Contains("device|usw-peer|10.77.0.2|USW-Lite-8|Switch", lines);
            Assert.Contains("node|mt-peer", lines);
            Assert.Contains("node|usw-peer", lines);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private static string Run(string program, string arguments, string folder, string? bin)
    {
        var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (bin is not null) start.EnvironmentVariables["MONO_PATH"] = bin;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return output;
    }
}
