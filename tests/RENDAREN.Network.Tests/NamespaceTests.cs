/*
 * Runs the network discovery code against scripted peers inside throwaway Linux network
 * namespaces. The test writes a Python responder, a small C# search program and a shell script
 * into a temporary folder, compiles the search program with mcs against the built
 * RENDAREN.Network.dll, and runs the script under unshare. The script joins two namespaces with a
 * veth pair and starts the responder in the peer one. It then runs the search program in the
 * other, whose output lines (device, upnp and node, with fields split by "|") the test matches
 * exactly.
 */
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
        import socket, select, struct, threading, http.server
        def tlv2(t, v): return struct.pack('>HH', t, len(v)) + v
        def tlv1(t, v): return struct.pack('>BH', t, len(v)) + v
        mndp = b'\0\0\0\0' + tlv2(1, bytes.fromhex('4ca9f0000002')) + tlv2(5, b'mt-peer') + tlv2(7, b'7.12') + tlv2(8, b'MikroTik') + tlv2(12, b'CRS326-24G') + tlv2(17, bytes([10, 77, 0, 3]))
        body = tlv1(1, bytes.fromhex('f09fc2000003')) + tlv1(2, bytes.fromhex('f09fc2000003') + bytes([10, 77, 0, 2])) + tlv1(3, b'US.qca956x.v6.6') + tlv1(11, b'usw-peer') + tlv1(12, b'USL8LP') + tlv1(20, b'USW-Lite-8')
        ubnt = bytes([1, 0]) + struct.pack('>H', len(body)) + body
        nsdp = bytes([1, 2]) + bytes(12) + bytes.fromhex('a0040000000a') + bytes(4) + b'NSDP' + bytes(4) + tlv2(1, b'GS108Ev3') + tlv2(3, b'ng-peer') + tlv2(6, bytes([10, 77, 0, 6])) + b'\xff\xff\0\0'
        probe = '<Envelope><Header><RelatesTo>%s</RelatesTo></Header><Body><ProbeMatches><ProbeMatch><EndpointReference><Address>urn:uuid:cam</Address></EndpointReference><Types>dn:NetworkVideoTransmitter</Types><Scopes>onvif://www.onvif.org/name/cam-peer onvif://www.onvif.org/hardware/IPC-4</Scopes></ProbeMatch></ProbeMatches></Body></Envelope>'
        ssdp = b'HTTP/1.1 200 OK\r\nLOCATION: http://10.77.0.5:8080/d.xml\r\nSERVER: Linux UPnP/1.0\r\nST: upnp:rootdevice\r\n\r\n'
        ssdp_ftp = b'HTTP/1.1 200 OK\r\nLOCATION: ftp://10.77.0.7/d.xml\r\nSERVER: NAS UPnP/1.0\r\nST: upnp:rootdevice\r\n\r\n'
        class H(http.server.BaseHTTPRequestHandler):
            def do_GET(self): self.send_response(200); self.end_headers(); self.wfile.write(b'<root><device><friendlyName>igd-peer</friendlyName><modelName>IGD-9</modelName></device></root>')
        def bind(address, port, group=None):
            s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1); s.bind((address, port))
            if group: s.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton(group) + socket.inet_aton('10.77.0.2'))
            return s
        server = http.server.HTTPServer(('10.77.0.5', 8080), H)
        threading.Thread(target=server.serve_forever, daemon=True).start()
        socks = {bind('0.0.0.0', p, g): p for p, g in [(5678, None), (10001, None), (63322, None), (63324, None), (3702, '239.255.255.250'), (1900, '239.255.255.250')]}
        router, camera, igd, netgear, nas = bind('10.77.0.3', 5678), bind('10.77.0.4', 0), bind('10.77.0.5', 0), bind('10.77.0.6', 0), bind('10.77.0.7', 0)  # each answers from its own address
        while True:
            for s in select.select(list(socks), [], [])[0]:
                data, peer = s.recvfrom(4096)
                if socks[s] == 5678 and data == b'\0\0\0\0': router.sendto(mndp, peer)
                if socks[s] == 10001 and data == b'\1\0\0\0': s.sendto(ubnt, peer)
                if socks[s] in (63322, 63324) and data[:2] == b'\1\1': netgear.sendto(nsdp, peer)
                if socks[s] == 3702 and b'<wsa:MessageID>' in data: camera.sendto((probe % data.split(b'<wsa:MessageID>')[1].split(b'<')[0].decode()).encode(), peer)
                if socks[s] == 1900 and data.startswith(b'M-SEARCH'): igd.sendto(ssdp, peer); nas.sendto(ssdp_ftp, peer)
        """;

    /// <summary>
    /// Listens with every discovery protocol for 1.5 seconds on the local adapters and sends a UPnP
    /// search from 10.77.0.1. It prints one line per result and builds the network map from both,
    /// printing every node name in it.
    /// </summary>
    private const string Search = """
        using System; using System.Linq; using RENDAREN.Network;
        class Search { static void Main() {
            var local = WindowsCapture.Local(new WindowsWifiLinks());
            var found = System.Threading.Tasks.Task.WhenAll(DiscoveryProtocols.All.Select(p => DiscoveryProtocols.ListenAsync(p, local.Adapters, TimeSpan.FromSeconds(1.5), System.Threading.CancellationToken.None))).Result.SelectMany(d => d).ToArray();
            var upnp = UpnpDiscovery.SearchAsync(new[] { System.Net.IPAddress.Parse("10.77.0.1") }, TimeSpan.FromSeconds(1.5), System.Threading.CancellationToken.None).Result.ToArray();
            foreach (var u in upnp) Console.WriteLine("upnp|" + u.Name + "|" + u.Address + "|" + u.Model);
            foreach (var d in found) Console.WriteLine("device|" + d.Name + "|" + d.Address + "|" + d.Model + "|" + d.Kind);
            var map = NetworkMap.Build(new MapSnapshot(local, new NetworkPeer[0], new LinkNeighbor[0], upnp, new SnmpDevice[0], null, found), "host");
            foreach (var n in map.SelectMany(r => r.DescendantsAndSelf())) Console.WriteLine("node|" + n.Name);
        } }
        """;

    private const string Network = """
        set -e
        mount -t sysfs sysfs /sys
        ip link set lo up
        ip link add rv0 type veth peer name rv1
        unshare -n sh -c 'while ! ip link show rv1 >/dev/null 2>&1; do sleep 0.05; done; ip link set lo up; ip addr add 10.77.0.2/24 dev rv1; ip addr add 10.77.0.3/24 dev rv1; for i in 4 5 6 7; do ip addr add 10.77.0.$i/24 dev rv1; done; ip link set rv1 up; exec python3 responder.py' &
        PEER=$!
        trap 'kill $PEER' EXIT
        until [ "$(readlink /proc/$PEER/ns/net)" != "$(readlink /proc/$$/ns/net)" ]; do sleep 0.05; done
        ip link set rv1 netns $PEER
        ip addr add 10.77.0.1/24 dev rv0
        ip link set rv0 up
        ip route add default via 10.77.0.5 dev rv0
        sleep 1
        mono search.exe || true
        """;

    [Fact]
    public void EachProtocolFindsItsPeerAndAllMergeIntoTheMap()
    {
        // Trimming the trailing slash keeps the reference paths built from bin free of a double
        // slash.
        var bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-ns-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "responder.py"), Responder);
        File.WriteAllText(Path.Combine(folder, "search.cs"), Search);
        File.WriteAllText(Path.Combine(folder, "run.sh"), Network);
        try
        {
            // The compiler output becomes the assertion message, so a failed compile shows why.
            var compiled = Run("mcs", $"search.cs -r:{bin}/RENDAREN.Network.dll -r:/usr/lib/mono/4.5/Facades/System.Runtime.dll -r:/usr/lib/mono/4.5/Facades/netstandard.dll -out:search.exe", folder, null);
            Assert.True(File.Exists(Path.Combine(folder, "search.exe")), compiled);

            // The outer unshare also makes a private mount namespace, so the sysfs mount made by
            // the script stays inside it.
            var lines = Run("unshare", "-n -m --propagation private sh run.sh", folder, bin).Split('\n');

            Assert.Contains("device|mt-peer|10.77.0.3|CRS326-24G|Switch", lines);
            Assert.Contains("device|usw-peer|10.77.0.2|USW-Lite-8|Switch", lines);
            Assert.Contains("device|ng-peer|10.77.0.6|GS108Ev3|Switch", lines);
            Assert.Contains("device|cam-peer|10.77.0.4|IPC-4|Camera", lines);
            Assert.Contains("upnp|igd-peer|10.77.0.5|IGD-9", lines);
            Assert.Contains("upnp||10.77.0.7|", lines); // a LOCATION that is not http: listed without a name, the search goes on
            Assert.All(new[] { "mt-peer", "usw-peer", "ng-peer", "cam-peer", "igd-peer" }, name => Assert.Contains("node|" + name, lines));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Returns stdout followed by stderr, so a failing command's messages appear in the output.
    /// MONO_PATH points at the build folder so search.exe can load RENDAREN.Network.dll when it
    /// runs.
    /// </summary>
    private static string Run(string program, string arguments, string folder, string? bin)
    {
        var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (bin is not null) start.EnvironmentVariables["MONO_PATH"] = bin;
        using var process = Process.Start(start)!;
        // Stderr is read in the background while stdout is read to the end, so neither pipe can
        // fill up and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return output;
    }
}
