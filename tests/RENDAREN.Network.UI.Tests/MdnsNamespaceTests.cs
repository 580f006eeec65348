/*
 * Checks the mDNS browse against a real avahi-daemon in a separate Linux network namespace, with
 * no traffic reaching the host's own network. The test writes an avahi config, a published HTTP
 * service, a small C# client and a shell script into a temp folder. It compiles the client with
 * mcs, then runs the script under `unshare` so the daemon and the client sit on the two ends of a
 * veth pair. It then looks for the client's "service|…" line in the combined output.
 */
using System.Diagnostics;
using Xunit;

namespace RENDAREN.Network.UI.Tests;

// mDNS browse against Debian's avahi-daemon, inside network namespaces the test makes (`unshare -n -m`, a veth pair).
public sealed class MdnsNamespaceTests
{
    /// <summary>
    /// Compiled by mcs and run under mono inside the namespace. It prints one line per service
    /// found in 3 seconds, as instance, type, port and comma-joined addresses, separated by '|'.
    /// </summary>
    private const string Search = """
        using System; using System.Linq; using RENDAREN.Network;
        class Search { static void Main() {
            var local = WindowsCapture.Local(new WindowsWifiLinks());
            foreach (var s in MdnsDiscovery.SearchAsync(local.Adapters, TimeSpan.FromSeconds(3), System.Threading.CancellationToken.None).Result)
                Console.WriteLine("service|" + s.Instance + "|" + s.Type + "|" + s.Port + "|" + string.Join(",", s.Addresses));
        } }
        """;

    private const string Network = """
        set -e
        mount -t sysfs sysfs /sys
        mkdir -p services run
        mount --bind services /etc/avahi/services
        mount -t tmpfs tmpfs /run
        ip link set lo up
        ip link add rv0 type veth peer name rv1
        unshare -n sh -c 'while ! ip link show rv1 >/dev/null 2>&1; do sleep 0.05; done; ip link set lo up; ip addr add 10.78.0.2/24 dev rv1; ip link set rv1 up; exec avahi-daemon -f avahi.conf --no-drop-root --no-chroot --no-rlimits' &
        PEER=$!
        trap 'kill $PEER' EXIT
        until [ "$(readlink /proc/$PEER/ns/net)" != "$(readlink /proc/$$/ns/net)" ]; do sleep 0.05; done
        ip link set rv1 netns $PEER
        ip addr add 10.78.0.1/24 dev rv0
        ip link set rv0 up
        ip route add 224.0.0.0/4 dev rv0
        sleep 3
        mono search.exe || true
        """;

    [Fact]
    public void MdnsBrowseFindsTheServicesOfAnAvahiPeer()
    {
        // The folder holding the test's assemblies, which has RENDAREN.Network.dll for both
        // compiling and running the client.
        var bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-mdns-" + Guid.NewGuid().ToString("N"))).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "services"));
        // Avahi uses only rv1, skips IPv6 and D-Bus and publishes no workstation record, so the
        // browse should see just the one service.
        File.WriteAllText(Path.Combine(folder, "avahi.conf"), "[server]\nhost-name=mdns-peer\nuse-ipv6=no\nenable-dbus=no\nallow-interfaces=rv1\n[publish]\npublish-workstation=no\n");
        File.WriteAllText(Path.Combine(folder, "services", "web.service"), """<service-group><name>peer-web</name><service><type>_http._tcp</type><port>8080</port><txt-record>path=/</txt-record></service></service-group>""");
        File.WriteAllText(Path.Combine(folder, "search.cs"), Search);
        File.WriteAllText(Path.Combine(folder, "run.sh"), Network);
        try
        {
            // Compiler output is kept so that, if search.exe was not produced, it becomes the
            // assertion message.
            var compiled = Run("mcs", $"search.cs -r:{bin}/RENDAREN.Network.dll -r:/usr/lib/mono/4.5/Facades/System.Runtime.dll -r:/usr/lib/mono/4.5/Facades/netstandard.dll -out:search.exe", folder, null);
            Assert.True(File.Exists(Path.Combine(folder, "search.exe")), compiled);
            // Passing bin sets MONO_PATH so mono finds RENDAREN.Network.dll when loading
            // search.exe from the temp folder.
            var output = Run("unshare", "-n -m --propagation private sh run.sh", folder, bin);
            // The browse reports the type fully qualified with ".local." and the address avahi's
            // end was given in the script.
            Assert.Contains("service|peer-web|_http._tcp.local.|8080|10.78.0.2", output);
        }
        finally { Directory.Delete(folder, true); }
    }

    private static string Run(string program, string arguments, string folder, string? bin)
    {
        // Both streams are redirected and joined so that the script's errors appear in an
        // assertion failure.
        var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        if (bin is not null) start.EnvironmentVariables["MONO_PATH"] = bin;
        using var process = Process.Start(start)!;
        // Reading stderr in the background while stdout is read keeps a full stderr pipe from
        // stalling the child before stdout ends.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return output;
    }
}
