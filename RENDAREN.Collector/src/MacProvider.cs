/*
 * Collects a Mac's inventory, capability entries and findings into a Collected object by running
 * command-line tools through an ICommandRunner and parsing their text, plist or JSON output.
 * CollectAsync runs fixed passes in order (system, hardware, security, network, software,
 * discovery) and reports each one through Progress. A single system_profiler JSON scan taken at
 * the start is shared by the system, hardware, Wi-Fi and install-history readers. The network pass
 * fills a UnixLocal with adapters, routes and neighbours and returns the wired live links. Those
 * links seed neighbour listening, which runs while the software pass works; the snapshot, the
 * neighbours and the active-discovery results, mDNS through dns-sd among them, are published last.
 * Filesystem paths are resolved under a configurable root.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RENDAREN.Network;
using RENDAREN.Server.Protocol;
using Array = System.Array;

namespace RENDAREN.Collector;

/// <summary>
/// macOS. The tools here print readable text, not JSON, so almost all of the effort
/// goes into getting something structured out of them: <c>ifconfig</c>,
/// <c>networksetup</c> and <c>netstat</c> for the wiring, and <c>system_profiler</c>
/// in JSON for everything about the machine itself.
/// </summary>
public sealed class MacProvider : IPlatformProvider, IReportsProgress
{
    /// <summary>
    /// The runner executes every external command. When interfaces is given it replaces
    /// LiveInterfaces as the source of live adapters. root is the directory that Local joins paths
    /// onto. When discovery is null, a UnixDiscovery is built on the same runner.
    /// </summary>
    public MacProvider(ICommandRunner runner, Func<IReadOnlyList<(string, string, bool, IReadOnlyList<(string Address, int Prefix)> Addresses)>>? interfaces = null,
                       string root = "/", UnixDiscovery? discovery = null)
    {
        this.run = runner;
        this.interfaces = interfaces;
        this.root = root;
        // discovery falls back to one built on this.run, so neighbour and active discovery run
        // their commands through the same runner as everything else.
        this.discovery = discovery ?? new(this.run);
    }

    /// <summary>
    /// Deadline for each quick command: Output, Said, ipconfig getpacket and the rest all pass this
    /// 45-second limit.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(45);
    /// <summary>
    /// The three-minute deadline is used only for the two system_profiler scans, which walk large
    /// hardware and application trees.
    /// </summary>
    private static readonly TimeSpan Long  = TimeSpan.FromMinutes(3);

    /// <summary>What the console names the pass in progress.</summary>
    public Action<string, int, int>? Progress { get; set; }

    /// <summary>
    /// The pass names in the order CollectAsync reports them. The index passed with each name runs
    /// from 0 to 5, and the total is always Steps.Length, which is 6.
    /// </summary>
    private static readonly string[] Steps = ["system", "hardware", "security", "network", "software", "discovery"];

    private readonly ICommandRunner run;
    private readonly Func<IReadOnlyList<(string Name, string Mac, bool Up, IReadOnlyList<(string Address, int Prefix)> Addresses)>>? interfaces;
    private readonly string root;
    private readonly UnixDiscovery discovery;

    /// <summary>
    /// Delegates to Unix.OutputAsync with the quick deadline. Most single-line readers and
    /// whole-listing parsers in this class go through here.
    /// </summary>
    private Task<string?> Output(string file, CancellationToken stop, params string[] arguments) =>
        Unix.OutputAsync(this.run, file, Limit, stop, arguments);

    /// <summary>
    /// Unlike Output, this reads the runner's result directly and ignores the exit code. Any
    /// non-empty output is returned trimmed, so tools that print their state while exiting non-zero
    /// are still read. Empty or missing output gives null.
    /// </summary>
    private async Task<string?> Said(string file, CancellationToken stop, params string[] arguments)
    {
        var result = await this.run.RunAsync(file, arguments, Limit, stop);
        // The property pattern matches only when the result exists and Output has at least one
        // character. A whitespace-only output still passes the pattern and is trimmed to an empty
        // string.
        return result is { Output: { Length: > 0 } output } ? output.Trim() : null;
    }

    /// <summary>A path under the given point. <see cref="Path.Combine(string,string)"/>
    /// would restart from a rooted argument, which is exactly what the fixtures are
    /// keeping away.</summary>
    private string Local(string path) => Path.Combine(this.root, path.TrimStart('/'));

    /// <summary>
    /// Collect what this Mac reports about itself.
    /// <para>One failing step never stops the rest: every command that has to run as
    /// an administrator, an unrecognised version, a setting this macOS does not have —
    /// each is its own try, and its absence is a capability entry rather than the
    /// snapshot.</para>
    /// </summary>
    public async Task CollectAsync(Collected into, AgentPolicy policy, CancellationToken stop)
    {
        // Every Progress call passes the step name, its index and the total. Progress may be
        // unset, so each call uses null-conditional invocation.
        Progress?.Invoke(Steps[0], 0, Steps.Length);

        // This single timestamp is shared by the hardware, security, software and publishing
        // steps. All findings from one collection therefore carry the same observation time.
        var now = DateTimeOffset.UtcNow;
        // A null version is kept as-is here. It later decides whether the "os" capability is
        // Collected or Unavailable and becomes "unknown" in the host record.
        var version = await Output("sw_vers", stop, "-productVersion");
        var hostname = await Output("scutil", stop, "--get", "LocalHostName");

        // The hardware command walks the main storage, memory and display hierarchies.
        // Keep it away from the interface checks: a deadline there would make adapter,
        // neighbour and listener evidence depend on unrelated slow storage discovery.
        var profile = Unix.Json(await Unix.OutputAsync(this.run, "system_profiler", Long, stop,
            ["-json", "-detailLevel", "full", .. ProfileTypes])) as JsonObject;

        // The first SPHardwareDataType item is used for the host's model and serial and again by
        // Hardware. It is null when the scan failed or returned no hardware items.
        var hardware = Items(profile, "SPHardwareDataType").FirstOrDefault();

        // Hostname falls back to the .NET machine name, and the OS name falls back to "macOS".
        // Model and serial come from system_profiler's machine_model and serial_number.
        // Architecture is the runtime's OS architecture in lower case, for example "arm64".
        into.Host = new(
            Hostname:      hostname ?? Environment.MachineName,
            Platform:      "macos",
            OsName:        await Output("sw_vers", stop, "-productName") ?? "macOS",
            OsVersion:     version ?? "unknown",
            Architecture:  RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Model:         Unix.Text(hardware?["machine_model"]),
            Manufacturer:  "Apple",
            Serial:        Unix.Text(hardware?["serial_number"]));

        // This "os" capability depends only on whether sw_vers returned a product version. The
        // guarded SystemAsync call below can still add its own entries under the same name.
        into.Capabilities.Add(new("os", version == null ? CapabilityState.Unavailable : CapabilityState.Collected, "sw_vers"));

        // Each pass goes through Unix.Guard together with a capability name and source label. This
        // gives every pass its own guarded scope rather than one shared try.
        await Unix.Guard(into, "os", "sw_vers", () => this.SystemAsync(into, profile, version, stop), stop);

        Progress?.Invoke(Steps[1], 1, Steps.Length);

        await Unix.Guard(into, "hardware", "system_profiler", () => { this.Hardware(into, profile, hardware, now); return Task.CompletedTask; }, stop);

        Progress?.Invoke(Steps[2], 2, Steps.Length);

        await Unix.Guard(into, "security", "macos", () => this.SecurityAsync(into, now, stop), stop);

        Progress?.Invoke(Steps[3], 3, Steps.Length);

        // local gathers adapters, DNS, Wi-Fi, routes and neighbours during NetworkAsync. It is
        // snapshotted only after the software pass, and that snapshot is what active discovery and
        // Publish see.
        var local = new UnixLocal();
        // Starts empty so that if NetworkAsync throws inside the guard, neighbour listening still
        // starts, with no wired links to listen on.
        IReadOnlyList<string> wired = [];

        // The lambda assigns wired from inside the guard. A failure leaves the empty list in
        // place.
        await Unix.Guard(into, "network.interfaces", "system", async () => wired = await this.NetworkAsync(into, profile, local, stop), stop);

        // Neighbour listening writes its capabilities into this separate Collected. They are
        // copied into the main one only after listening has finished, so the concurrent software
        // pass never shares the capability list with it.
        var heard = new Collected();
        // Started without being awaited, so passive listening on the wired links overlaps the
        // software pass. lldpd: false is passed to the discovery helper.
        var listening = this.discovery.NeighborsAsync(heard, wired, lldpd: false, stop);

        Progress?.Invoke(Steps[4], 4, Steps.Length);

        await this.SoftwareAsync(into, profile, now, stop);

        Progress?.Invoke(Steps[5], 5, Steps.Length);

        // Waits for the listening started before the software pass. By now that listening has had
        // the software pass's running time in which to hear neighbours.
        var neighbours = await listening;

        into.Capabilities.AddRange(heard.Capabilities);

        var wiring = local.Snapshot();
        // Active discovery gets the policy, the wiring snapshot and MdnsAsync as its mDNS source,
        // labelled "dns-sd".
        var found = await this.discovery.ActiveAsync(into, policy, wiring, this.MdnsAsync, "dns-sd", stop);

        // Publishing happens last, once the wiring snapshot, the heard neighbours and the
        // active-discovery results all exist. The policy's ActiveDiscovery setting is passed
        // along.
        UnixLocal.Publish(into, wiring, neighbours, found, now, policy.ActiveDiscovery);
    }

    /// <summary>The operating system: its versions and names, when it booted, and
    /// everything else system_profiler's software report says about it.</summary>
    private async Task SystemAsync(Collected into, JsonObject? profile, string? version, CancellationToken stop)
    {
        // The first software item is cleaned of system_profiler's key prefixes. If the scan or the
        // item is missing, an empty object is used, so the merge loop below simply adds nothing.
        var software = Clean(Items(profile, "SPSoftwareDataType").FirstOrDefault()) as JsonObject ?? [];

        // Values from sw_vers, uname and scutil are set first. Because the merge below skips keys
        // that already exist, these command readings win over any same-named key from
        // system_profiler.
        var os = new JsonObject
        {
            ["version"]      = version,
            ["build"]        = await Output("sw_vers", stop, "-buildVersion"),
            ["kernel"]       = await Output("uname", stop, "-r"),
            ["computerName"] = await Output("scutil", stop, "--get", "ComputerName"),
            ["hostName"]     = await Output("scutil", stop, "--get", "HostName"),
        };

        // kern.boottime prints a structure with a "sec = N" field, and the regex captures N. When
        // nothing matches, the group value is an empty string, and the block runs only if
        // Unix.Number still gives a value.
        if (Unix.Number(Regex.Match(await Output("sysctl", stop, "-n", "kern.boottime") ?? "", @"sec\s*=\s*(\d+)").Groups[1].Value) is { } boot)
        {
            // The captured seconds are Unix epoch seconds. For example, a boot 36 hours before now
            // gives uptimeDays 1.5 after rounding to one decimal.
            var at = DateTimeOffset.FromUnixTimeSeconds(boot);
            os["bootTime"]   = at.ToString("O", CultureInfo.InvariantCulture);
            os["uptimeDays"] = Math.Round((DateTimeOffset.UtcNow - at).TotalDays, 1);
        }

        foreach (var (key, value) in software)
        {
            if (!os.ContainsKey(key))
            {
                // Values are deep-cloned because a JsonNode can belong to only one parent, and the
                // cleaned software object still owns the originals.
                os[key] = value?.DeepClone();
            }
        }

        into.Inventory["os"] = os;
    }

    // ------------------------------------------------------------------
    // Hardware
    // ------------------------------------------------------------------

    /// <summary>The system_profiler categories read in the one long scan. Each one adds
    /// to that scan's running time, which has its own deadline while the quick
    /// commands keep theirs.</summary>
    private static readonly string[] ProfileTypes =
    [
        "SPHardwareDataType", "SPSoftwareDataType", "SPStorageDataType", "SPNVMeDataType",
        "SPSerialATADataType", "SPMemoryDataType", "SPPowerDataType", "SPDisplaysDataType",
        "SPNetworkDataType", "SPAirPortDataType", "SPBluetoothDataType", "SPUSBDataType",
        "SPUSBHostDataType", "SPThunderboltDataType", "SPEthernetDataType",
        // What is around and on, not what hardware there is: printers, the
        // configuration profiles and management that shape its behaviour, the
        // firewall, smart cards and what was installed.
        "SPPrintersDataType", "SPConfigurationProfileDataType", "SPFirewallDataType",
        "SPManagedClientDataType", "SPSmartCardsDataType", "SPInstallHistoryDataType",
    ];

    /// <summary>
    /// Maps each profiler category to an inventory key. Two pairs share a key: SPUSBDataType and
    /// SPUSBHostDataType both feed "usb", and SPNVMeDataType and SPSerialATADataType both feed
    /// "disks". Hardware concatenates those arrays rather than letting the later one overwrite the
    /// earlier.
    /// </summary>
    private static readonly (string Category, string Key)[] Sections =
    [
        ("SPMemoryDataType", "memory"), ("SPDisplaysDataType", "displays"),
        ("SPBluetoothDataType", "bluetooth"), ("SPUSBDataType", "usb"),
        ("SPUSBHostDataType", "usb"), ("SPThunderboltDataType", "thunderbolt"),
        ("SPEthernetDataType", "ethernet"), ("SPNetworkDataType", "network-services"),
        ("SPPrintersDataType", "printers"), ("SPConfigurationProfileDataType", "profiles"),
        ("SPManagedClientDataType", "managed-client"), ("SPSmartCardsDataType", "smart-cards"),
        ("SPNVMeDataType", "disks"), ("SPSerialATADataType", "disks"),
    ];

    /// <summary>
    /// Returns only the object elements of a category's top-level array. A missing profile, a
    /// missing category or a non-array value all give an empty sequence.
    /// </summary>
    private static IEnumerable<JsonObject> Items(JsonObject? profile, string type) =>
        profile?[type] is JsonArray array ? array.OfType<JsonObject>() : [];

    /// <summary>system_profiler's keys, made readable: <c>_name</c> → <c>name</c>,
    /// <c>spusb_vendor_id</c> → <c>vendor_id</c>. Where two keys come out the same,
    /// the first one wins.</summary>
    internal static JsonNode? Clean(JsonNode? node)
    {
        // Objects are rebuilt key by key. Arrays are rebuilt from recursively cleaned elements.
        // Scalars are deep-cloned so that the result never shares nodes with the input.
        if (node is JsonObject o)
        {
            var cleaned = new JsonObject();

            foreach (var (key, value) in o)
            {
                // "_name" and "_items" are special-cased. Any other key loses leading underscores
                // and then a leading "sp<letters/digits>_" prefix. For example,
                // "_spdisplays_vendor" becomes "spdisplays_vendor" and then "vendor", while
                // "serial_number" has no such prefix and is kept as-is.
                var name = key switch
                {
                    "_name"  => "name",
                    "_items" => "items",
                    var k    => Regex.Replace(k.TrimStart('_'), "^sp[a-z0-9]+_", ""),
                };

                // Two source keys can reduce to the same name, such as "_name" and "name". The
                // first one enumerated is kept and later ones are dropped, so no key collision
                // throws.
                if (!cleaned.ContainsKey(name))
                {
                    cleaned[name] = Clean(value);
                }
            }

            return cleaned;
        }

        return node is JsonArray a ? new JsonArray(a.Select(Clean).ToArray()) : node?.DeepClone();
    }

    private void Hardware(Collected into, JsonObject? profile, JsonObject? hardware, DateTimeOffset now)
    {
        // Without the hardware item there is no hardware inventory. Storage, sections, SMART and
        // power are still read from the rest of the profile below.
        if (hardware == null)
        {
            into.Capabilities.Add(new("hardware", CapabilityState.Unavailable, "system_profiler"));
        }
        else
        {
            into.Capabilities.Add(new("hardware", CapabilityState.Collected, "system_profiler"));

            // Values are copied from the raw, uncleaned item, so the original system_profiler keys
            // are used. The chip falls back from chip_type to cpu_type. The core count is
            // deep-cloned and keeps its JSON type, while everything else goes through Unix.Text.
            into.Inventory["hardware"] = new JsonObject
            {
                ["model"]         = Unix.Text(hardware["machine_name"]),
                ["identifier"]    = Unix.Text(hardware["machine_model"]),
                ["chip"]          = Unix.Text(hardware["chip_type"] ?? hardware["cpu_type"]),
                ["cores"]         = hardware["number_processors"]?.DeepClone(),
                ["memory"]        = Unix.Text(hardware["physical_memory"]),
                ["serial"]        = Unix.Text(hardware["serial_number"]),
                ["hardwareUuid"]  = Unix.Text(hardware["platform_UUID"]),
                ["firmware"]      = Unix.Text(hardware["boot_rom_version"]),
                ["osLoader"]      = Unix.Text(hardware["os_loader_version"]),
                ["activationLock"] = Unix.Text(hardware["activation_lock_status"]),
            };
        }

        // volumes is empty when the category is missing. The capability check below tests for the
        // array itself, so a present but empty storage list still counts as Collected.
        var volumes = Items(profile, "SPStorageDataType").ToArray();

        if (profile?["SPStorageDataType"] is JsonArray)
        {
            into.Capabilities.Add(new("storage", CapabilityState.Collected, "system_profiler"));

            into.Inventory["storage"] = new JsonObject
            {
                ["volumes"] = new JsonArray(volumes.Select(v => new JsonObject
                {
                    ["name"]       = Unix.Text(v["_name"]),
                    ["mountPoint"] = Unix.Text(v["mount_point"]),
                    ["bytes"]      = v["size_in_bytes"]?.DeepClone(),
                    ["freeBytes"]  = v["free_space_in_bytes"]?.DeepClone(),
                    ["fileSystem"] = Unix.Text(v["file_system"]),
                    ["writable"]   = Unix.Text(v["writable"]),
                    ["device"]     = Unix.Text(v["physical_drive"]?["device_name"]),
                    ["medium"]     = Unix.Text(v["physical_drive"]?["medium_type"]),
                    ["protocol"]   = Unix.Text(v["physical_drive"]?["protocol"]),
                    ["internal"]   = Unix.Text(v["physical_drive"]?["is_internal_disk"]),
                    ["smart"]      = Unix.Text(v["physical_drive"]?["smart_status"]),
                }).ToArray()),
            };

            var seen = new HashSet<string>();

            // Only the root, the Data volume and anything mounted under /Volumes/ is checked for
            // fullness. Other mounts appear in the inventory but raise no findings.
            foreach (var volume in volumes.Where(v =>
                Unix.Text(v["mount_point"]) is "/" or "/System/Volumes/Data" ||
                Unix.Text(v["mount_point"])?.StartsWith("/Volumes/", StringComparison.Ordinal) == true))
            {
                // The dedup key is "size|free". Two volumes reporting the same pair are treated as
                // one container. If both numbers are missing the key is "|", so all such volumes
                // collapse into the first one checked.
                if (!seen.Add($"{Unix.Number(volume["size_in_bytes"])}|{Unix.Number(volume["free_space_in_bytes"])}"))
                {
                    continue; // APFS reports the same container once for every volume in it.
                }

                // The finding id embeds the mount point, so each mount gets a distinct id. A
                // missing size is passed as 0 and a missing free space as -1, and Unix.Full
                // decides whether a finding results.
                if (Unix.Full($"macos.disk-full.{Unix.Text(volume["mount_point"])}",
                    Unix.Text(volume["_name"]) ?? "a volume",
                    Unix.Number(volume["size_in_bytes"]) ?? 0, Unix.Number(volume["free_space_in_bytes"]) ?? -1,
                    "system_profiler SPStorageDataType", "storage", now) is { } full)
                {
                    into.Findings.Add(full);
                }
            }
        }
        else
        {
            into.Capabilities.Add(new("storage", CapabilityState.Unavailable, "system_profiler"));
        }

        foreach (var (category, key) in Sections)
        {
            // Only non-empty category arrays are copied, and they are cleaned first. If an earlier
            // pair in Sections already stored an array under the same key, the new items are
            // appended after deep copies of the old ones. For example, two NVMe disks followed by
            // one SATA disk give a three-element "disks" array.
            if (profile?[category] is JsonArray { Count: > 0 } items && Clean(items) is JsonArray cleaned)
            {
                into.Inventory[key] = into.Inventory.TryGetValue(key, out var existing) && existing is JsonArray previous
                    ? new JsonArray([.. previous.Select(n => n?.DeepClone()), .. cleaned.Select(n => n?.DeepClone())])
                    : cleaned;
            }
        }

        // The NVMe and SATA reports carry each disk's own SMART status.
        foreach (var (name, status) in Walk(profile?["SPNVMeDataType"]).Concat(Walk(profile?["SPSerialATADataType"])))
        {
            if (status.Contains("fail", StringComparison.OrdinalIgnoreCase))
            {
                into.Findings.Add(Unix.Finding($"macos.smart-failing.{name}", $"The disk {name} reports a SMART failure",
                    "error", $"SMART status: {status}", "system_profiler SPNVMeDataType", "storage", now, "confirmed"));
            }
        }

        // The power items are copied into an array so that Power can test for emptiness and search
        // them more than once.
        Power(into, [.. Items(profile, "SPPowerDataType")], now);
    }

    /// <summary>Every SMART status in a disk report, with the name of the object
    /// that holds it.</summary>
    private static IEnumerable<(string Name, string Status)> Walk(JsonNode? node)
    {
        // Arrays recurse into each element. Because an array is not a JsonObject, the type test
        // below then ends the iteration, so array elements are never walked twice.
        if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                foreach (var found in Walk(child))
                {
                    yield return found;
                }
            }
        }

        if (node is not JsonObject obj)
        {
            yield break;
        }

        foreach (var (key, value) in obj)
        {
            // Any key ending in "smart_status", in any case, is a hit, and that object's own
            // "_name" (or "disk" when missing) is reported with it. Other values are walked
            // recursively, so statuses nested at any depth are found.
            if (key.EndsWith("smart_status", StringComparison.OrdinalIgnoreCase) && Unix.Text(value) is { } status)
            {
                yield return (Unix.Text(obj["_name"]) ?? "disk", status);
            }
            else
            {
                foreach (var found in Walk(value))
                {
                    yield return found;
                }
            }
        }
    }

    /// <summary>Battery and the charger: the battery's condition and how much of its
    /// original capacity it still holds.</summary>
    private static void Power(Collected into, JsonObject[] power, DateTimeOffset now)
    {
        // No power items means no "power" inventory and no battery capability at all.
        if (power.Length == 0)
        {
            return;
        }

        // The raw items are deep-copied into a new array before Clean, which returns a cleaned
        // copy in any case. The "power" inventory holds readable keys while the originals stay
        // untouched for the battery lookup below.
        into.Inventory["power"] = Clean(new JsonArray(power.Select(p => p.DeepClone()).ToArray()));

        // The raw keys are read here, not the cleaned ones. Only the first power item that carries
        // a battery-health object is used. Macs whose power items have none get no battery
        // capability.
        if (power.Select(p => p["sppower_battery_health_info"]).OfType<JsonObject>().FirstOrDefault() is not { } health)
        {
            return;
        }

        into.Capabilities.Add(new("power.battery", CapabilityState.Collected, "system_profiler"));

        var condition = Unix.Text(health["sppower_battery_health"]);
        var capacity = Unix.Number(Unix.Text(health["sppower_battery_health_maximum_capacity"]));

        // Any condition other than Good or Normal, in any letter case, raises a warning. The
        // worn-capacity check runs only when the condition is absent or healthy, so a Mac gets at
        // most one battery finding.
        if (condition != null && !condition.Equals("Good", StringComparison.OrdinalIgnoreCase)
            && !condition.Equals("Normal", StringComparison.OrdinalIgnoreCase))
        {
            into.Findings.Add(Unix.Finding("macos.battery-service", "The battery needs service", "warning",
                $"Condition: {condition}; {Unix.Number(health["sppower_battery_cycle_count"])} cycles.",
                "system_profiler SPPowerDataType", "power", now, "confirmed"));
        }
        else if (capacity is < 80)
        {
            into.Findings.Add(Unix.Finding("macos.battery-worn", $"The battery holds {capacity} % of its original capacity", "info",
                $"{Unix.Number(health["sppower_battery_cycle_count"])} cycles.", "system_profiler SPPowerDataType", "power", now, "confirmed"));
        }
    }

    // ------------------------------------------------------------------
    // Security
    // ------------------------------------------------------------------

    private async Task SecurityAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        // Said ignores exit codes, so a tool that prints its state while exiting non-zero still
        // gets parsed by Flag.
        var fileVault = await Said("fdesetup", stop, "status");
        var sip = await Said("csrutil", stop, "status");
        var gatekeeper = await Said("spctl", stop, "--status");
        var firewall = await Said("/usr/libexec/ApplicationFirewall/socketfilterfw", stop, "--getglobalstate");
        var stealth = await Said("/usr/libexec/ApplicationFirewall/socketfilterfw", stop, "--getstealthmode");

        // Each setting becomes true, false or null (unknown). Findings below fire only on an
        // explicit false, so a reading Flag cannot recognise never raises a finding.
        var fv = Flag(fileVault, "FileVault is On", "FileVault is Off");
        var inte = Flag(sip, "status: enabled", "status: disabled");
        var gk = Flag(gatekeeper, "assessments enabled", "assessments disabled");
        var fw = Flag(firewall, "enabled", "disabled");
        var st = Flag(stealth, " on", " off");

        // The stealth-mode reading is left out of this test. If none of the four main settings
        // could be read, the pass reports Unavailable with no inventory, even when stealth mode
        // was readable.
        if (fv == null && inte == null && gk == null && fw == null)
        {
            into.Capabilities.Add(new("security", CapabilityState.Unavailable, "macos",
                "No security setting could be read."));
            return;
        }

        var security = new JsonObject
        {
            ["fileVault"] = fv,
            ["systemIntegrityProtection"] = inte,
            ["gatekeeper"] = gk,
            ["firewall"] = fw,
            ["stealthMode"] = st,
        };

        if (fv == false)
        {
            into.Findings.Add(Unix.Finding("macos.filevault-off", "FileVault is off", "warning",
                "The startup disk is not encrypted: a lost or stolen Mac gives away its data.",
                "fdesetup status", "security", now, "confirmed"));
        }
        if (inte == false)
        {
            into.Findings.Add(Unix.Finding("macos.sip-disabled", "System Integrity Protection is disabled",
                "warning", sip, "csrutil status", "security", now, "confirmed"));
        }
        if (gk == false)
        {
            into.Findings.Add(Unix.Finding("macos.gatekeeper-off", "Gatekeeper is off", "warning",
                "Apps from anywhere start without a check.", "spctl --status", "security", now, "confirmed"));
        }
        if (fw == false)
        {
            into.Findings.Add(Unix.Finding("macos.firewall-off", "The firewall is off", "info",
                null, "socketfilterfw --getglobalstate", "security", now, "confirmed"));
        }

        // Management, and the directory this Mac is bound to.
        if (await Said("profiles", stop, "status", "-type", "enrollment") is { } enrollment)
        {
            // The enrollment text is turned into an object by splitting each line at ':'. The
            // directory binding below is kept only when its output contains '=', because that
            // output is split on '=' instead.
            security["management"] = Unix.Object(Unix.Pairs(enrollment, ':'));
        }

        if (await Said("dsconfigad", stop, "-show") is { } directory && directory.Contains('='))
        {
            security["directory"] = Unix.Object(Unix.Pairs(directory, '='));
        }

        var sharing = new JsonObject();

        if (await Said("systemsetup", stop, "-getremotelogin") is { } remote)
        {
            sharing["remoteLogin"] = Flag(remote, ": On", ": Off");
        }

        if (await Said("launchctl", stop, "print-disabled", "system") is { } disabled)
        {
            // Only the first line that mentions the quoted "com.apple.screensharing" label is
            // examined. If no line mentions it, screenSharing is false.
            var line = disabled.Split('\n').FirstOrDefault(l => l.Contains("\"com.apple.screensharing\"", StringComparison.Ordinal));
            // The flag is true when that line contains "enabled" or "false". The comparison is
            // ordinal, so letter case matters.
            sharing["screenSharing"] = line != null && (line.Contains("enabled", StringComparison.Ordinal) || line.Contains("false", StringComparison.Ordinal));
        }

        if (await Said("sharing", stop, "-l") is { } shares)
        {
            // Each line of the sharing listing that starts with "name:" gives one share-point
            // name, with surrounding whitespace trimmed.
            sharing["sharePoints"] = JsonArrays.ToJsonArray(Regex.Matches(shares, @"^name:\s*(.+)$", RegexOptions.Multiline).Cast<Match>().Select(m => (JsonNode?) m.Groups[1].Value.Trim()));
        }

        security["sharing"] = sharing;

        // Update settings are added into the same security object before it is stored, so
        // "updates" only appears when security as a whole was readable.
        await this.UpdatesAsync(security, into, now, stop);

        into.Inventory["security"] = security;
        into.Capabilities.Add(new("security", CapabilityState.Collected, "macos"));
    }

    private async Task UpdatesAsync(JsonObject security, Collected into, DateTimeOffset now, CancellationToken stop)
    {
        // The SoftwareUpdate preferences are exported to standard output ("-") as a plist and
        // parsed by Unix.Plist. If that yields no dictionary, neither the updates section nor any
        // update findings are produced.
        if (Unix.Plist(await Said("defaults", stop, "export", "/Library/Preferences/com.apple.SoftwareUpdate", "-")) is not JsonObject settings)
        {
            return;
        }

        // Each recommended update becomes its display name and display version joined by a single
        // space, with a missing or empty part dropped. An entry with neither part is removed
        // entirely.
        var waiting = (settings["RecommendedUpdates"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(u => string.Join(' ', new[] { Unix.Text(u["Display Name"]), Unix.Text(u["Display Version"]) }.Where(s => !string.IsNullOrEmpty(s))))
            .Where(s => s.Length > 0)
            .ToArray();

        // The automatic-update flags are deep-cloned so they keep their plist types, typically
        // booleans. lastCheck is kept as text.
        security["updates"] = new JsonObject
        {
            ["automaticCheck"]    = settings["AutomaticCheckEnabled"]?.DeepClone(),
            ["automaticDownload"] = settings["AutomaticDownload"]?.DeepClone(),
            ["installMacOSUpdates"] = settings["AutomaticallyInstallMacOSUpdates"]?.DeepClone(),
            ["criticalUpdates"]   = settings["CriticalUpdateInstall"]?.DeepClone(),
            ["lastCheck"]         = Unix.Text(settings["LastSuccessfulDate"]),
            ["waiting"]           = new JsonArray(waiting.Select<string, JsonNode?>(w => w).ToArray()),
        };

        if (waiting.Length != 0)
        {
            into.Findings.Add(Unix.Finding("macos.updates-waiting",
                waiting.Length == 1 ? "A software update is waiting" : $"{waiting.Length} software updates are waiting",
                "warning", string.Join(", ", waiting), "com.apple.SoftwareUpdate RecommendedUpdates", "updates", now, "confirmed"));
        }

        // The finding fires only when AutomaticCheckEnabled is a JSON value that reads as the
        // boolean false. A missing key or a value of another type raises nothing.
        if (settings["AutomaticCheckEnabled"] is JsonValue jv && jv.TryGetValue<bool>(out var checks) && !checks)
        {
            into.Findings.Add(Unix.Finding("macos.update-check-off", "Automatic update checks are off", "info",
                null, "com.apple.SoftwareUpdate AutomaticCheckEnabled", "updates", now, "confirmed"));
        }

        // The date is parsed with invariant culture and treated as UTC when it carries no offset.
        // The day count shown is TimeSpan.Days, which truncates: 45.8 days since the last check
        // reads "No update check for 45 days".
        if (DateTimeOffset.TryParse(Unix.Text(settings["LastSuccessfulDate"]), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var last) && now - last > TimeSpan.FromDays(30))
        {
            into.Findings.Add(Unix.Finding("macos.update-check-old", $"No update check for {(now - last).Days} days",
                "warning", null, "com.apple.SoftwareUpdate LastSuccessfulDate", "updates", now, "confirmed"));
        }
    }

    /// <summary>Software: every application on the Mac, what was installed lately,
    /// packages other than Apple's, Homebrew formulae, launch services, and the rest
    /// of what runs on it.</summary>
    private async Task SoftwareAsync(Collected into, JsonObject? profile, DateTimeOffset now, CancellationToken stop)
    {
        await Unix.Guard(into, "software.applications", "system_profiler", async () =>
        {
            // This second, separate system_profiler scan at "mini" detail uses the long deadline
            // and is guarded under its own capability, so a slow application scan does not touch
            // the main profile.
            var apps = Items(Unix.Json(await Unix.OutputAsync(this.run, "system_profiler", Long, stop, "-json", "-detailLevel", "mini", "SPApplicationsDataType"))
                as JsonObject, "SPApplicationsDataType").ToArray();

            if (apps.Length == 0)
            {
                into.Capabilities.Add(new("software.applications", CapabilityState.Unavailable, "system_profiler"));
                return;
            }

            into.Capabilities.Add(new("software.applications", CapabilityState.Collected, "system_profiler"));

            into.Inventory["applications"] = new JsonObject
            {
                ["count"] = apps.Length,
                ["items"] = new JsonArray(apps.OrderBy(a => Unix.Text(a["_name"]), StringComparer.OrdinalIgnoreCase).Select(a => (JsonNode?) new JsonObject
                {
                    ["name"]         = Unix.Text(a["_name"]),
                    ["version"]      = Unix.Text(a["version"]),
                    ["obtainedFrom"] = Unix.Text(a["obtained_from"]),
                    ["signedBy"]     = Unix.Text(a["signed_by"] as JsonArray is { } s ? s.FirstOrDefault() : null),
                    ["architecture"] = Unix.Text(a["arch_kind"]),
                    ["path"]         = Unix.Text(a["path"]),
                }).ToArray()),
            };
        }, stop);

        var installs = Items(profile, "SPInstallHistoryDataType").ToArray();

        if (installs.Length > 0)
        {
            // The 60 newest entries are chosen by ordering on the install_date text as a string,
            // not as a parsed date. The order is therefore only as good as the text's own sort
            // order.
            into.Inventory["install-history"] = new JsonArray(installs.OrderByDescending(i => Unix.Text(i["install_date"])).Take(60).Select(i => (JsonNode?) new JsonObject
            {
                ["name"]    = Unix.Text(i["_name"]),
                ["version"] = Unix.Text(i["install_version"]),
                ["date"]    = Unix.Text(i["install_date"]),
                ["source"]  = Unix.Text(i["package_source"]),
            }).ToArray());
        }

        await Unix.Guard(into, "software.packages", "pkgutil", async () =>
        {
            var inventory = new JsonObject();

            if (await this.Output("pkgutil", stop, "--pkgs") is { } pkgs)
            {
                // One receipt per non-empty, trimmed line. The count covers every receipt, while
                // thirdParty lists only ids outside the "com.apple." prefix, sorted.
                var receipts = pkgs.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                inventory["receipts"] = receipts.Length;
                inventory["thirdParty"] = JsonArrays.ToJsonArray(
                    receipts.Where(i => !i.StartsWith("com.apple.", StringComparison.Ordinal)).Order().Select(i => (JsonNode?) i));
            }

            // Homebrew's cellars are read directly: one formula and version per directory.
            var formulae = new[] { "opt/homebrew/Cellar", "usr/local/Cellar" }.Select(this.Local).Where(Directory.Exists)
                .SelectMany(cellar => Directory.GetDirectories(cellar)
                    .SelectMany(formula => Directory.GetDirectories(formula).Select(v => Path.GetFileName(formula) + " " + Path.GetFileName(v))))
                .Order().ToArray();

            if (formulae.Length > 0)
            {
                inventory["homebrew"] = JsonArrays.ToJsonArray(formulae.Select(f => (JsonNode?) f));
            }

            // Packages count as collected if either pkgutil or a Homebrew cellar gave anything.
            into.Capabilities.Add(new("software.packages", inventory.Count > 0 ? CapabilityState.Collected : CapabilityState.Unavailable, "pkgutil"));

            if (inventory.Count > 0)
            {
                into.Inventory["packages"] = inventory;
            }
        }, stop);

        // Services, listeners, users, backups and crash reports each run in their own guard with
        // their own capability name, one after another.
        await Unix.Guard(into, "services", "launchctl", () => this.ServicesAsync(into, stop), stop);
        await Unix.Guard(into, "network.listening", "lsof", () => this.ListeningAsync(into, stop), stop);
        await Unix.Guard(into, "users", "dscl", () => this.UsersAsync(into, stop), stop);
        await Unix.Guard(into, "backup", "tmutil", () => this.BackupAsync(into, now, stop), stop);
        await Unix.Guard(into, "crashes", "DiagnosticReports", () => { this.Crashes(into, now); return Task.CompletedTask; }, stop);

        if (await Output("lpstat", stop, "-p") is { } printers)
        {
            into.Inventory["print-queues"] = new JsonObject
            {
                ["queues"] = JsonArrays.ToJsonArray(printers.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(l => (JsonNode?) l)),
                ["default"] = (await Output("lpstat", stop, "-d"))?.Split(':', 2).ElementAtOrDefault(1)?.Trim(),
            };
        }

        // System and network extensions.
        if (await Output("systemextensionsctl", stop, "list") is { } extensions)
        {
            // Only lines containing a tab, or lines that look like an entry with a dotted
            // identifier, are kept. Separator lines starting with "---" and lines starting with
            // "enabled" are dropped. Runs of whitespace are collapsed to single spaces.
            into.Inventory["system-extensions"] = JsonArrays.ToJsonArray(extensions.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(l => l.Contains('\t') || Regex.IsMatch(l, @"^\*?\s*\*?\s*\S+\s+\S+\.\S+"))
                .Where(l => !l.StartsWith("---", StringComparison.Ordinal) && !l.StartsWith("enabled", StringComparison.Ordinal))
                .Select(l => (JsonNode?) Regex.Replace(l, @"\s+", " ")));
        }

        if (await Output("pmset", stop, "-g") is { } power)
        {
            // Each indented "name value" line becomes one pair, and lines that are not indented
            // are skipped. Unix.Object turns the pairs into a JSON object.
            into.Inventory["power-settings"] = Unix.Object(power.Split('\n')
                .Select(l => Regex.Match(l, @"^\s+(\S+)\s+(.+)$")).Where(m => m.Success)
                .Select(m => KeyValuePair.Create(m.Groups[1].Value, m.Groups[2].Value.Trim())));
        }
    }

    /// <summary>Local accounts, and who is signed in.</summary>
    private async Task UsersAsync(Collected into, CancellationToken stop)
    {
        // The listing prints one "name uid" pair per line. Without it the users capability is
        // Unavailable.
        if (await Output("dscl", stop, ".", "-list", "/Users", "UniqueID") is not { } accounts)
        {
            into.Capabilities.Add(new("users", CapabilityState.Unavailable, "dscl"));
            return;
        }

        // The admin group's membership is read from the text after the first colon and split on
        // spaces. If the read fails or has no colon, the set is empty and every account reports
        // admin false.
        var admins = await Output("dscl", stop, ".", "-read", "/Groups/admin", "GroupMembership") is { } group
            && group.Split(':', 2).ElementAtOrDefault(1) is { } members
            ? members.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet() : [];

        var users = accounts.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length == 2 && int.TryParse(p[1], out var uid) && uid >= 500 && !p[0].StartsWith('_'))
            .Select(p => (JsonNode?) new JsonObject
            {
                ["name"]  = p[0],
                ["uid"]   = int.Parse(p[1], CultureInfo.InvariantCulture),
                ["admin"] = admins.Contains(p[0]),
            }).ToArray();

        into.Capabilities.Add(new("users", CapabilityState.Collected, "dscl"));

        into.Inventory["users"] = new JsonObject
        {
            ["accounts"] = new JsonArray(users),
            ["signedIn"] = JsonArrays.ToJsonArray((await Output("who", stop) ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(l => (JsonNode?) Regex.Replace(l, @"\s+", " "))),
        };
    }

    /// <summary>Whether Time Machine is set up, and how old its newest backup is.</summary>
    private async Task BackupAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        if (await Said("tmutil", stop, "destinationinfo") is not { } info)
        {
            into.Capabilities.Add(new("backup", CapabilityState.Unavailable, "tmutil"));
            return;
        }

        // Time Machine counts as configured only when the text lacks "No destinations configured",
        // in any case, and contains "Name" with exactly that capitalisation.
        var configured = !info.Contains("No destinations configured", StringComparison.OrdinalIgnoreCase)
            && info.Contains("Name", StringComparison.Ordinal);

        var backup = new JsonObject
        {
            ["timeMachine"] = configured,
            ["destinations"] = JsonArrays.ToJsonArray(Regex.Matches(info, @"^Name\s*:\s*(.+)$", RegexOptions.Multiline).Cast<Match>().Select(m => (JsonNode?) m.Groups[1].Value.Trim())),
        };

        into.Capabilities.Add(new("backup", CapabilityState.Collected, "tmutil"));

        if (!configured)
        {
            // When nothing is configured, the inventory is still stored with timeMachine false.
            // The latest-backup lookup is skipped.
            into.Findings.Add(Unix.Finding("macos.no-backup", "No Time Machine backup is set up", "info",
                "Another backup may be in place; Time Machine has no destination.", "tmutil destinationinfo", "backup", now, "confirmed"));
            into.Inventory["backup"] = backup;
            return;
        }

        var latest = await Said("tmutil", stop, "latestbackup") is { } path ? path : null;

        // A YYYY-MM-DD-HHMMSS stamp anywhere in the latest backup's path is rebuilt as
        // YYYY-MM-DDTHH:MM:SS and read as local time. If there is no stamp, or it does not parse,
        // there is no latest value and no age finding.
        if (latest != null && Regex.Match(latest, @"(\d{4}-\d{2}-\d{2})-(\d{2})(\d{2})(\d{2})") is { Success: true } stamp
            && DateTimeOffset.TryParse($"{stamp.Groups[1].Value}T{stamp.Groups[2].Value}:{stamp.Groups[3].Value}:{stamp.Groups[4].Value}",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var when))
        {
            backup["latest"] = when.ToString("O", CultureInfo.InvariantCulture);

            // More than seven days since the stamp raises a warning. The day count shown is
            // truncated, so an age of 9.6 days reads "9 days old".
            if (now - when > TimeSpan.FromDays(7))
            {
                into.Findings.Add(Unix.Finding("macos.backup-old", $"The last Time Machine backup is {(now - when).Days} days old",
                    "warning", null, "tmutil latestbackup", "backup", now, "confirmed"));
            }
        }

        into.Inventory["backup"] = backup;
    }

    /// <summary>What the operating system recorded of its own failures this week.</summary>
    private void Crashes(Collected into, DateTimeOffset now)
    {
        // The reports folder is resolved under root, so a missing folder under a test root reports
        // Unavailable instead of reading the real system.
        var root = this.Local("Library/Logs/DiagnosticReports");

        if (!Directory.Exists(root))
        {
            into.Capabilities.Add(new("crashes", CapabilityState.Unavailable, "DiagnosticReports"));
            return;
        }

        // Every subfolder is searched. A file counts only if it has one of the four report
        // extensions and was last written less than seven days ago.
        var reports = new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => f.Extension is ".ips" or ".crash" or ".panic" or ".diag" && now - f.LastWriteTimeUtc < TimeSpan.FromDays(7)).ToArray();

        // Reports are grouped by ProgramOf and sorted by count, highest first. Each group records
        // the program, its count and the newest write time in round-trip format.
        var programs = reports
            .GroupBy(f => ProgramOf(f.Name)).OrderByDescending(g => g.Count())
            .Select(g => new JsonObject { ["program"] = g.Key, ["count"] = g.Count(), ["last"] = g.Max(f => f.LastWriteTimeUtc).ToString("O", CultureInfo.InvariantCulture) })
            .ToArray();

        into.Capabilities.Add(new("crashes", CapabilityState.Collected, "DiagnosticReports"));
        into.Inventory["crashes"] = new JsonArray(programs) as JsonNode;

        // A report counts as a panic if its extension is .panic, its name starts with "panic" in
        // any case, or its name starts with "Kernel" exactly.
        var panics = reports.Count(f => f.Extension == ".panic" || f.Name.StartsWith("panic", StringComparison.OrdinalIgnoreCase) || f.Name.StartsWith("Kernel", StringComparison.Ordinal));

        if (panics > 0)
        {
            into.Findings.Add(Unix.Finding("macos.kernel-panic", panics == 1 ? "The Mac restarted after a kernel panic this week" : $"{panics} kernel panics this week",
                "warning", null, "/Library/Logs/DiagnosticReports", "crashes", now, "confirmed"));
        }
    }

    /// <summary>A report file's program: everything before the date macOS stamps into
    /// the name, or the name without its extension where there is no such date.</summary>
    internal static string ProgramOf(string name)
    {
        // The lazy group stops at the first dash or underscore that is followed by a date. For
        // example, "some-app-YYYY-MM-DD-HHMMSS.ips" gives "some-app", and "report.diag" gives
        // "report".
        var match = Regex.Match(name, @"^(.+?)[-_]\d{4}-\d{2}-\d{2}");
        return match is { Success: true } ? match.Groups[1].Value : Path.GetFileNameWithoutExtension(name);
    }

    private async Task ServicesAsync(Collected into, CancellationToken stop)
    {
        if (await this.Output("launchctl", stop, "list") is not { } list)
        {
            into.Capabilities.Add(new("services", CapabilityState.Unavailable, "launchctl"));
            return;
        }

        // The header line is skipped. Each row splits into PID, last status and label, and rows
        // with fewer than three fields are dropped.
        var services = list.Split('\n').Skip(1).Select(l => l.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 3).ToArray();

        into.Capabilities.Add(new("services", CapabilityState.Collected, "launchctl"));

        into.Inventory["services"] = new JsonObject
        {
            ["loaded"]  = services.Length,
            ["running"] = services.Count(p => p[0] != "-"),
            ["thirdParty"] = new JsonArray(services.Where(p => !p[2].StartsWith("com.apple.", StringComparison.Ordinal))
                .OrderBy(p => p[2], StringComparer.Ordinal)
                .Select(p => new JsonObject { ["label"] = p[2], ["pid"] = p[0] == "-" ? null : p[0], ["lastExit"] = p[1] }).ToArray()),
        };
    }

    private async Task ListeningAsync(Collected into, CancellationToken stop)
    {
        // Without lsof output the listening capability is Unavailable and no inventory is written.
        if (await this.Output("lsof", stop, "-nP", "-iTCP", "-sTCP:LISTEN", "-iUDP") is not { } output)
        {
            into.Capabilities.Add(new("network.listening", CapabilityState.Unavailable, "lsof"));
            return;
        }

        var listeners = new List<JsonNode?>();
        var seen = new HashSet<string>();

        // The header row is skipped. Each remaining row is split on spaces, and fields are then
        // found by position relative to the protocol column.
        foreach (var row in output.Split('\n').Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
        {
            // The protocol column is located by content rather than by a fixed position. The field
            // after it is the local address and port.
            var proto = Array.FindIndex(row, p => p == "TCP" || p == "UDP");

            // A "->" in that field marks a socket with a remote end, which is skipped along with
            // rows that have no protocol column or nothing after it.
            if (proto < 0 || proto + 1 >= row.Length || row[proto + 1].Contains("->", StringComparison.Ordinal))
            {
                continue;
            }

            // The last colon: an IPv6 listener is written [fe80::1]:53.
            var at = row[proto + 1].LastIndexOf(':');

            // No colon, or a colon at the very start, leaves no address to split, so the row is
            // skipped.
            if (at <= 0)
            {
                continue;
            }

            // Splitting at the last colon turns "[fe80::1]:53" into "[fe80::1]" and "53", and
            // "*:5353" into "*" and "5353".
            var address = row[proto + 1][..at];
            var port = row[proto + 1][(at + 1)..];

            if (port == "*")
            {
                continue; // A wildcard port is a socket being assembled, not a listener.
            }

            if (!seen.Add($"{row[0]}|{row[proto]}|{address}|{port}"))
            {
                continue; // SO_REUSEPORT and a dual-stack v6-mapped listener both appear twice.
            }

            listeners.Add(new JsonObject
            {
                ["process"] = row[0],
                ["pid"] = row.ElementAtOrDefault(1),
                ["user"] = row.ElementAtOrDefault(2),
                ["protocol"] = row[proto],
                ["address"] = address,
                ["port"] = int.TryParse(port, out var number) ? number : null,
            });
        }

        into.Capabilities.Add(new("network.listening", CapabilityState.Collected, "lsof"));
        into.Inventory["listening"] = new JsonArray(listeners.ToArray());
    }

    /// <summary>The live interfaces other than loopback: name, hardware address, up,
    /// and the assigned addresses. One seam, so the fixtures can own the source.</summary>
    private static IReadOnlyList<(string Name, string Mac, bool Up, IReadOnlyList<(string Address, int Prefix)> Addresses)> LiveInterfaces() =>
    [
        .. NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => (n.Name,
                TopologyObservations.Mac(n.GetPhysicalAddress().ToString()),
                n.OperationalStatus == OperationalStatus.Up,
                (IReadOnlyList<(string Address, int Prefix)>) [.. n.GetIPProperties().UnicastAddresses.Select(a => (a.Address.ToString(), a.PrefixLength))])),
    ];

    /// <summary>Network wiring: the ports networksetup names, the interface addresses,
    /// the routes, the neighbours, DNS, proxies and Wi-Fi. Returns the wired
    /// interfaces that have a live link.</summary>
    private async Task<IReadOnlyList<string>> NetworkAsync(Collected into, JsonObject? profile, UnixLocal local, CancellationToken stop)
    {
        // The names networksetup gives each port, and the platform's own speed and
        // duplex readings, so a link the cable negotiated down is visible.
        var ports = new Dictionary<string, string>(StringComparer.Ordinal);

        (string Name, string Mac, bool Up, IReadOnlyList<(string Address, int Prefix)> Addresses)[] live =
            this.interfaces?.Invoke().ToArray() ?? LiveInterfaces().ToArray();

        Dictionary<string, Interface> details = new(StringComparer.Ordinal);

        // Without ifconfig output, details stays empty. Adapters are then recorded without MTU,
        // speed or duplex, and none of them qualify as wired links.
        if (await this.Output("ifconfig", stop, "-a") is { } ifconfig)
        {
            // One stanza per interface: its first line names it, the ones under it
            // carry what was assigned to it.
            details = IfConfig(ifconfig);
        }

        if (await this.Output("networksetup", stop, "-listallhardwareports") is { } hardware)
        {
            // Each "Hardware Port: X" followed by "Device: Y" gives ports[Y] = X. For example, a
            // Wi-Fi block for en0 maps "en0" to "Wi-Fi". If a device appears more than once, the
            // first port name is kept.
            ports = Regex.Matches(hardware ?? "", @"Hardware Port:\s*(.+?)\s*\n\s*Device:\s*(\S+)").Cast<Match>()
                .GroupBy(m => m.Groups[2].Value, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Groups[1].Value.Trim(), StringComparer.Ordinal);
        }

        // Wi-Fi is read before the adapter loop, because the loop uses its interface name to
        // classify wireless adapters and to take the Wi-Fi rate as their speed.
        var wifi = await this.WifiAsync(into, profile, ports, stop);
        var dns = await this.Output("scutil", stop, "--dns") ?? "";

        // Each "nameserver[n] : address" line contributes one server, duplicates removed, with the
        // first-seen order kept.
        local.DnsServers = [.. Regex.Matches(dns, @"nameserver\[\d+\]\s*:\s*(\S+)").Cast<Match>()
            .Select(m => m.Groups[1].Value).Distinct()];

        foreach (var (name, mac, up, addresses) in live)
        {
            details.TryGetValue(name, out var detail);
            // An adapter is wireless if it is the interface the Wi-Fi reading names or if
            // networksetup calls its port "Wi-Fi".
            var wireless = wifi?.Interface == name || (ports.TryGetValue(name, out var port) && port == "Wi-Fi");
            // Non-wireless adapters are Tunnel when their name starts with one of the listed
            // virtual prefixes or when their port is Thunderbolt Bridge or Bluetooth PAN. Every
            // other adapter is Ethernet.
            var family = wireless ? NetworkInterfaceType.Wireless80211
                : Regex.IsMatch(name, @"^(utun|ipsec|ppp|gif|stf|awdl|llw|anpi|ap\d|bridge)") || (ports.TryGetValue(name, out var p) && p is "Thunderbolt Bridge" or "Bluetooth PAN")
                    ? NetworkInterfaceType.Tunnel : NetworkInterfaceType.Ethernet;

            // DHCP is asked about only where an interface is up with an IPv4 address.
            var leased = up && addresses.Any(a => a.Address.Contains('.'));
            // A lease counts as present only when ipconfig getpacket exits 0 with output. The
            // command is not run for adapters that are down or have no IPv4 address.
            var dhcp = leased
                && await this.run.RunAsync("ipconfig", ["getpacket", name], Limit, stop) is { ExitCode: 0, Output.Length: > 0 };

            // Wireless adapters take the Wi-Fi transmit rate as their speed and report no duplex.
            // Wired ones take the ifconfig media readings. The label is the networksetup port
            // name, or the interface name when there is none.
            local.Adapter(name, mac, up, addresses, family, wireless ? wifi?.RateMbps : detail?.SpeedMbps,
                wireless ? (bool?) null : detail?.FullDuplex, detail?.Mtu,
                ports.GetValueOrDefault(name, name), dhcp);
        }

        // The interfaces capability depends only on whether any live adapter was found, not on
        // ifconfig or networksetup.
        into.Capabilities.Add(new("network.interfaces", live.Length > 0 ? CapabilityState.Collected : CapabilityState.Unavailable, "system"));

        if (wifi?.Interface is { } radio)
        {
            // Only a Wi-Fi reading that names an interface reaches UnixLocal. The channel is
            // passed through Unix.Frequency, and the security text comes from the Wi-Fi details
            // object.
            local.Wifi(radio, wifi.Ssid, wifi.Bssid, wifi.Rssi, wifi.RateMbps, Unix.Frequency(wifi.Channel), wifi.Phy, Unix.Text(wifi.Details["security"]));
        }

        // Routes and ARP before anything is published: the snapshot is read from what
        // they say.
        var routes = await this.Output("netstat", stop, "-rn", "-f", "inet");
        // Every route line is split on spaces, tabs and carriage returns. Empty lines become empty
        // arrays and are filtered out below by their length.
        var table = routes?.Split('\n').Select(l => l.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries)).ToArray() ?? [];
        // The column holding the interface is found from the header row that starts with
        // "Destination". If there is no such row or no "Netif" column, the index is -1 and routes
        // are Unavailable.
        var netif = Array.IndexOf(table.FirstOrDefault(r => r != null && r.Length >= 1 && r[0] == "Destination") ?? [], "Netif");

        if (netif < 0)
        {
            into.Capabilities.Add(new("network.routes", CapabilityState.Unavailable, "netstat"));
        }
        else
        {
            into.Capabilities.Add(new("network.routes", CapabilityState.Collected, "netstat"));
            // RoutesRead is called only once the table's layout is known, just before the gateway
            // routes are added.
            local.RoutesRead();

            foreach (var route in table.Where(r => r.Length > netif && r[2].Contains('G') && IPAddress.TryParse(r[1], out _)))
            {
                local.Route(route[netif], route[0] == "default" ? "0.0.0.0/0" : route[0], route[1], 0);
            }
        }

        if (await this.Output("arp", stop, "-an") is { } arp)
        {
            into.Capabilities.Add(new("network.neighbors", CapabilityState.Collected, "arp"));

            // Entries look like "? (ip) at mac on ifname …". Rows with fewer than six fields, or
            // without "at" and "on" in place, are skipped.
            foreach (var row in arp.Split('\n').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length >= 6 && p[2] == "at" && p[4] == "on"))
            {
                // Pad returns null for incomplete entries. Group (multicast or broadcast) hardware
                // addresses are skipped as well.
                if (Pad(row[3]) is not { } mac || TopologyObservations.IsGroupAddress(mac))
                {
                    continue;
                }

                // The parentheses are stripped from the IP field. The word "permanent" anywhere in
                // the row marks a static entry, and every other entry is recorded as Stale.
                local.Neighbor(row[5], row[1].Trim('(', ')'), mac,
                    row.Contains("permanent") ? NeighborState.Permanent : NeighborState.Stale, "arp");
            }
        }
        else
        {
            into.Capabilities.Add(new("network.neighbors", CapabilityState.Unavailable, "arp"));
        }

        // Unlike arp, a missing ndp output adds no capability entry. IPv6 neighbours are simply
        // absent then.
        if (await this.Output("ndp", stop, "-an") is { } ndp)
        {
            foreach (var row in ndp.Split('\n').Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 5))
            {
                // The columns are address, link-layer address, interface, expiry and state.
                // Entries in state "I" are skipped along with incomplete and group addresses.
                if (Pad(row[1]) is not { } mac || TopologyObservations.IsGroupAddress(mac) || row[4] == "I")
                {
                    continue;
                }

                // The zone suffix such as "%en0" is cut from the address. States R, D and P map to
                // Reachable, Delay and Probe, and any other state is recorded as Stale.
                local.Neighbor(row[2], row[0].Split('%', 2)[0], mac,
                    row[4] switch { "R" => NeighborState.Reachable, "D" => NeighborState.Delay, "P" => NeighborState.Probe, _ => NeighborState.Stale }, "ndp");
            }
        }

        into.Inventory["network"] = new JsonObject
        {
            ["interfaces"] = new JsonArray(live.Select(i => (JsonNode?) new JsonObject
            {
                // Each live adapter gets its port name, MAC, up flag, the ifconfig MTU, media,
                // speed and duplex where a stanza exists, and each address written as
                // "address/prefix".
                ["name"] = i.Name, ["port"] = ports.GetValueOrDefault(i.Name), ["mac"] = i.Mac, ["up"] = i.Up, ["mtu"] = details.GetValueOrDefault(i.Name)?.Mtu,
                ["media"] = details.GetValueOrDefault(i.Name)?.Media, ["speedMbps"] = details.GetValueOrDefault(i.Name)?.SpeedMbps, ["fullDuplex"] = details.GetValueOrDefault(i.Name)?.FullDuplex,
                ["addresses"] = new JsonArray(i.Addresses.Select(a => (JsonNode?) $"{a.Address}/{a.Prefix}").ToArray()),
            }).ToArray()),
            ["dnsServers"] = JsonArrays.ToJsonArray(local.DnsServers.Select(s => (JsonNode?) s)),
            ["searchDomains"] = JsonArrays.ToJsonArray(Regex.Matches(dns, @"search domain\[\d+\]\s*:\s*(\S+)").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().Select(s => (JsonNode?) s)),
            ["proxies"] = await this.Output("scutil", stop, "--proxy") is { } proxy ? Unix.Object(Unix.Pairs(proxy, ':')
                .Where(p => !p.Key.Contains('<') && !p.Key.Contains('}'))) : null,
            ["wifi"] = wifi?.Details,
        };

        // A wired link must be up, must not be the Wi-Fi interface, must have an ifconfig stanza
        // that is active with media containing "base" (such as an autoselect 1000baseT reading),
        // and must not be a Wi-Fi, Thunderbolt Bridge or Bluetooth PAN port.
        return live.Where(i => i.Up && wifi?.Interface != i.Name
                && details.GetValueOrDefault(i.Name) is { Active: true, Media: { } media } && media.Contains("base", StringComparison.OrdinalIgnoreCase)
                && ports.GetValueOrDefault(i.Name) is not ("Wi-Fi" or "Thunderbolt Bridge" or "Bluetooth PAN"))
            .Select(i => i.Name).ToArray();
    }

    /// <summary>One <c>ifconfig</c> stanza per interface, keyed by name. The block
    /// opener is the only flush-left line; everything under it is indented.</summary>
    private static Dictionary<string, Interface> IfConfig(string text)
    {
        var details = new Dictionary<string, Interface>(StringComparer.Ordinal);

        // The text is split before every line that starts with a non-space character, so each
        // piece is one interface's stanza. Empty pieces are skipped.
        foreach (var block in Regex.Split(text ?? "", @"\n(?=\S)").Where(b => b.Length > 0))
        {
            // The header gives the name before the colon, the flag list inside angle brackets and,
            // optionally, the MTU. For example, "en0: flags=8863<UP,BROADCAST,…> mtu 1500" gives
            // en0, up, 1500. Stanzas with no such header are skipped.
            if (Regex.Match(block, @"^(\S+?):\s+flags=\S*<([^>]*)>(?:.*?mtu\s+(\d+))?") is not { Success: true } head)
            {
                continue;
            }

            // Returns the trimmed first capture of the first line in the stanza that matches, or
            // null when nothing matches.
            string? Find(string pattern)
            {
                var match = Regex.Match(block, pattern, RegexOptions.Multiline);
                return match is { Success: true } ? match.Groups[1].Value.Trim() : null;
            }

            var medium = Find(@"^\s+media:\s*(.+)$");
            // Up is true only when "UP" is one of the comma-separated flags. A "status:" line sets
            // Active to true only for "active", a missing line leaves it null, and speed and
            // duplex are derived from the media text.
            details[head.Groups[1].Value] = new(head.Groups[1].Value, head.Groups[2].Value.Split(',').Contains("UP"),
                int.TryParse(head.Groups[3].Value, out var mtu) ? mtu : null, TopologyObservations.Mac(Find(@"^\s+ether\s+(\S+)")),
                medium, Find(@"^\s+status:\s*(\S+)") is { } state ? state == "active" : null, Unix.MediumSpeed(medium), Unix.MediumDuplex(medium));
        }

        return details;
    }

    private sealed record Interface(string Name, bool Up, int? Mtu, string? Mac, string? Media, bool? Active, long? SpeedMbps, bool? FullDuplex);
    private sealed record Wifi(string? Interface, string? Ssid, string? Bssid, int? Rssi, long? RateMbps, string? Phy, string? Channel, JsonObject Details);

    /// <summary>The Wi-Fi adapter, from what macOS knows about it.</summary>
    private async Task<Wifi?> WifiAsync(Collected into, JsonObject? profile, IReadOnlyDictionary<string, string> ports, CancellationToken stop)
    {
        // wdutil first; system_profiler where wdutil says nothing.
        var info = Unix.Pairs(await Output("wdutil", stop, "info"), ':');

        // The first AirPort interface that carries current-network information is taken as the
        // connected one.
        var network = Items(profile, "SPAirPortDataType").SelectMany(a => a["spairport_airport_interfaces"] as JsonArray ?? [])
            .OfType<JsonObject>().FirstOrDefault(i => i["spairport_current_network_information"] is JsonObject);
        var current = network?["spairport_current_network_information"] as JsonObject;

        // The interface name comes from wdutil, then from the profiler's interface name, then from
        // the first port networksetup calls "Wi-Fi". It is null when none exists.
        var name = Text(info.GetValueOrDefault("Interface Name")) ?? Unix.Text(network?["_name"]) ?? ports.FirstOrDefault(p => p.Value == "Wi-Fi").Key;
        var ssid = Text(info.GetValueOrDefault("SSID")) ?? Text(Unix.Text(current?["_name"]));

        // signal_noise is "-22 dBm / -95 dBm".
        var noise = Regex.Match(Unix.Text(current?["spairport_signal_noise"]) ?? "", @"(-?\d+)\s*dBm\s*/\s*(-?\d+)");
        // For example, a signal_noise of "-22 dBm / -95 dBm" gives rssi -22 when wdutil has no
        // RSSI, and noise -95 below.
        var rssi = Unix.Number(Text(info.GetValueOrDefault("RSSI"))) is { } r ? (int) r
            : noise.Success ? int.Parse(noise.Groups[1].Value, CultureInfo.InvariantCulture) : (int?) null;
        var rate = Unix.Number(Text(info.GetValueOrDefault("Tx Rate"))) ?? Unix.Number(current?["spairport_network_rate"]);

        // With no network name, signal or rate there is no connection to report. Unsupported is
        // used when no Wi-Fi interface was found at all, and Denied when one exists but reports
        // nothing.
        if (ssid == null && rssi == null && rate == null)
        {
            into.Capabilities.Add(new("network.wifi", name == null ? CapabilityState.Unsupported : CapabilityState.Denied,
                "wdutil", name == null ? "This Mac has no Wi-Fi." : "Not connected to a Wi-Fi network."));
            return null;
        }

        var details = new JsonObject
        {
            ["interface"] = name,
            ["ssid"] = ssid,
            ["bssid"] = TopologyObservations.Mac(Text(info.GetValueOrDefault("BSSID"))),
            ["rssiDbm"] = rssi,
            ["noiseDbm"] = Unix.Number(Text(info.GetValueOrDefault("Noise"))) ?? (noise.Success ? long.Parse(noise.Groups[2].Value, CultureInfo.InvariantCulture) : (long?) null),
            ["txRateMbps"] = rate,
            ["phyMode"] = Text(info.GetValueOrDefault("PHY Mode")) ?? Unix.Text(current?["spairport_network_phymode"]),
            ["channel"] = Text(info.GetValueOrDefault("Channel")) ?? Unix.Text(current?["spairport_network_channel"]),
            ["security"] = Text(info.GetValueOrDefault("Security")) ?? Unix.Text(current?["spairport_security_mode"]),
            ["countryCode"] = Text(info.GetValueOrDefault("Country Code")),
            ["mcsIndex"] = Unix.Number(Text(info.GetValueOrDefault("MCS Index"))),
            ["streams"] = Unix.Number(Text(info.GetValueOrDefault("NSS"))),
        };

        // The source is "wdutil" whenever wdutil returned any pairs, even if some fields came from
        // system_profiler. A missing SSID on an otherwise readable connection is noted as
        // withheld.
        into.Capabilities.Add(new("network.wifi", CapabilityState.Collected, info.Count > 0 ? "wdutil" : "system_profiler",
            ssid == null ? "The network's name is withheld by macOS." : null));

        // BSSID, PHY mode and channel are read back from the details object, so the record carries
        // the same values that were stored.
        return new(name, ssid, Unix.Text(details["bssid"]), rssi, rate, Unix.Text(details["phyMode"]), Unix.Text(details["channel"]), details);
    }

    /// <summary>The services announced over mDNS, browsed, looked up and resolved
    /// through <c>dns-sd</c>.</summary>
    private async Task<IReadOnlyList<AnnouncedService>?> MdnsAsync(CancellationToken stop)
    {
        // Returns the raw output of each dns-sd call under its own deadline, whatever the exit
        // code.
        async Task<string?> Dig(TimeSpan time, params string[] arguments)
        {
            var result = await this.run.RunAsync("dns-sd", arguments, time, stop);
            return result?.Output;
        }

        // The service-type browse gets three seconds. If it produces no output at all, mDNS
        // discovery returns null rather than an empty list.
        if (await Dig(TimeSpan.FromSeconds(3), "-B", "_services._dns-sd._udp", "local.") is not { } types)
        {
            return null;
        }

        // The service types announced here, at most 24 of them.
        var kinds = ParseArp(types).Select(p => p[6] + "." + p[5].Split('.')[0]).Distinct().Take(24).ToArray();

        // At most eight dns-sd queries run at once.
        using var gate = new SemaphoreSlim(8);
        // Every browse and lookup passes through the same gate of eight slots. The waits honour
        // the stop token, and a slot is released even when its work throws.
        async Task<T> Bounded<T>(Func<Task<T>> run) { await gate.WaitAsync(stop); try { return await run(); } finally { gate.Release(); } }
        Task<(string Type, string Name)[]> Browse(string kind) => Bounded(async () =>
            ParseArp(await Dig(TimeSpan.FromSeconds(2), "-B", kind, "local.") ?? "").Select(p => (kind, string.Join(' ', p.Skip(6)))).ToArray());

        // One browse per service type, and at most 64 services looked up.
        var services = (await Task.WhenAll(kinds.Select(Browse))).SelectMany(x => x).Distinct().Take(64).ToArray();

        var announced = await Task.WhenAll(services.Select(i => Bounded(async () =>
        {
            // The "can be reached at host:port" line gives the target host, with its trailing dot
            // dropped by the lazy capture, and the port. Without it the service is discarded.
            var reached = Regex.Match(await Dig(TimeSpan.FromSeconds(2), "-L", i.Name, i.Type, "local.") ?? "", @"can be reached at (\S+?)\.?:(\d+)");

            if (!reached.Success)
            {
                return null;
            }

            var host = reached.Groups[1].Value;
            // Address lines with at least six fields carry the address in field 5. An address is
            // kept if it parses once any "%zone" suffix is removed, but the stored text keeps the
            // suffix.
            var addresses = ParseArp(await Dig(TimeSpan.FromSeconds(2), "-G", "v4v6", host) ?? "").Where(p => p.Length >= 6)
                .Select(p => p[5]).Where(a => IPAddress.TryParse(a.Split('%')[0], out _)).Distinct().ToArray();

            return new AnnouncedService(i.Type, i.Name, host, int.Parse(reached.Groups[2].Value, CultureInfo.InvariantCulture), addresses, null);
        })));

        var found = new List<AnnouncedService>();
        // Services whose lookup failed come back as null and are dropped here.
        found.AddRange(announced.OfType<AnnouncedService>());
        return found;
    }

    /// <summary>
    /// Every colon-separated part is padded to two hex digits before formatting. For example,
    /// "0:1b:2:aa:bb:cc" becomes "00:1b:02:aa:bb:cc". Text containing "incomplete" gives null.
    /// </summary>
    private static string? Pad(string mac) => mac.Contains("incomplete", StringComparison.Ordinal) ? null : TopologyObservations.Mac(string.Join(':', mac.Split(':').Select(p => p.PadLeft(2, '0'))));

    /// <summary>
    /// Null text gives null. The on text is tested first, ignoring case, so text containing both
    /// markers reads true. Text containing neither gives null.
    /// </summary>
    internal static bool? Flag(string? text, string on, string off) =>
        text is null ? null : text.Contains(on, StringComparison.OrdinalIgnoreCase) ? true
            : text.Contains(off, StringComparison.OrdinalIgnoreCase) ? false : null;

    /// <summary>
    /// Blank values, values containing "redacted" in any case, and the exact word "None" all become
    /// null, so fallbacks can take over.
    /// </summary>
    internal static string? Text(string? value) => string.IsNullOrWhiteSpace(value) || value.Contains("redacted", StringComparison.OrdinalIgnoreCase) || value == "None" ? null : value;

    /// <summary>
    /// Keeps lines with at least seven space-separated fields whose second field is "Add". dns-sd
    /// browse and resolve output is read through this filter.
    /// </summary>
    internal static IEnumerable<string[]> ParseArp(string output) =>
        (output ?? "").Split('\n').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 7 && p[1] == "Add");
}
