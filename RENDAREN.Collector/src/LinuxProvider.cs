/*
 * Builds an inventory of a Linux host by reading files under a configurable root and running
 * commands through an injected runner, filling a Collected object with inventory sections,
 * findings and one or more capability entries per area. CollectAsync runs a fixed sequence of
 * areas and reports each one through Progress; most areas are wrapped in Unix.Guard, and each area
 * writes into the shared Collected as it goes. NetworkAsync feeds adapters, routes, neighbours and
 * DNS servers into a UnixLocal and returns the wired interface names that start passive neighbour
 * discovery. That discovery runs alongside the service, package, update and log steps and is
 * awaited before everything is published together with the active discovery results.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RENDAREN.Network;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>
/// Any progress callback is raised from CollectAsync before each of the seven steps, with no thread
/// handoff, so a slow callback delays collection.
/// </summary>
public sealed class LinuxProvider : IPlatformProvider, IReportsProgress
{
    /// <summary>
    /// Receives the step name, its zero-based index and the step count, for example ("network", 4,
    /// 7).
    /// </summary>
    public Action<string, int, int>? Progress { get; set; }

    /// <summary>
    /// Mount types in /proc/mounts whose rows Storage drops, so that the reported mounts are real
    /// filesystems rather than kernel or container views.
    /// </summary>
    private static readonly HashSet<string> PseudoFileSystems = ["proc", "sysfs", "tmpfs", "devtmpfs", "devpts", "cgroup", "cgroup2", "overlay", "squashfs", "debugfs", "tracefs", "securityfs", "pstore", "bpf", "autofs", "mqueue", "hugetlbfs", "configfs", "fusectl", "binfmt_misc", "nsfs", "ramfs", "rpc_pipefs", "efivarfs"];

    /// <summary>
    /// Step names in the order CollectAsync reports them; the indices passed to Step inside
    /// CollectAsync must stay in line with this order.
    /// </summary>
    private static readonly string[] Steps = ["system", "hardware", "storage", "security", "network", "software", "discovery"];

    /// <summary>
    /// Every command goes through this runner; a null result from it is treated in several places
    /// as the tool being absent.
    /// </summary>
    private ICommandRunner runner;
    /// <summary>
    /// Base directory that every relative path is combined with; "/" reads the live system.
    /// </summary>
    private string root;
    /// <summary>
    /// Performs passive neighbour listening and active probing; defaults to a UnixDiscovery built
    /// on the same runner.
    /// </summary>
    private readonly UnixDiscovery discovery;
    /// <summary>
    /// Time allowed for each command run through Output, Said or the runner directly; MdnsAsync
    /// passes its own 10 seconds instead.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    public LinuxProvider(ICommandRunner runner, string root = "/", UnixDiscovery? discovery = null)
    {
        this.runner = runner;
        this.root = root;
        // Sharing the runner keeps discovery commands under the same runner as the rest of the
        // collection.
        this.discovery = discovery ?? new UnixDiscovery(runner);
    }

    // Files are read relative to the root so that the collector can be pointed at a
    // mounted disk image or at a test fixture.
    private string Path_(string relative) => System.IO.Path.Combine(root, relative);

    /// <summary>
    /// Returns the trimmed file text, or null when the file cannot be read; a missing file or
    /// directory raises an IOException subclass and so also yields null rather than throwing.
    /// </summary>
    private string? Read(string relative)
    {
        // Trimming drops the trailing newline that sysfs and procfs values carry, so comparisons
        // such as == "up" or == "Battery" match.
        try { return File.ReadAllText(Path_(relative)).Trim(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Shared path for commands whose output is used only when Unix.OutputAsync returns one;
    /// callers treat null as "no answer".
    /// </summary>
    private Task<string?> Output(string file, CancellationToken stop, params string[] arguments) =>
        Unix.OutputAsync(runner, file, Limit, stop, arguments);

    /// <summary>
    /// Unlike Output, keeps the text whatever the exit code, so a reply from a command that ends
    /// with a nonzero code still counts; only a null result or empty output gives null.
    /// </summary>
    private async Task<string?> Said(string file, CancellationToken stop, params string[] arguments)
    {
        var result = await runner.RunAsync(file, arguments, Limit, stop);
        // Trimming here matches Read, so callers can compare the text directly.
        return result?.Output is { Length: > 0 } output ? output.Trim() : null;
    }

    /// <summary>
    /// Steps run one after another in a fixed order; only passive discovery overlaps with the later
    /// steps.
    /// </summary>
    public async Task CollectAsync(Collected into, AgentPolicy policy, CancellationToken stop)
    {
        // One timestamp is taken and passed to every step, so all findings from one run carry the
        // same time.
        var now = DateTimeOffset.UtcNow;
        // Local helper so that each step reports its name from Steps together with its index and
        // the total.
        void Step(int i) => Progress?.Invoke(Steps[i], i, Steps.Length);
        Step(0);
        // Read once and shared with the host facts and SystemAsync.
        var os = OsRelease();
        // Each value falls back in turn: the hostname file, then the machine name; VERSION_ID,
        // then the kernel release, then "unknown". The DMI product, vendor and serial stay null
        // when sysfs hides them.
        into.Host = new HostFacts(Read("etc/hostname") ?? Environment.MachineName, "linux", os.GetValueOrDefault("NAME", "Linux"), os.GetValueOrDefault("VERSION_ID", Read("proc/sys/kernel/osrelease") ?? "unknown"), System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), Read("sys/class/dmi/id/product_name"), Read("sys/class/dmi/id/sys_vendor"), Read("sys/class/dmi/id/product_serial"));

        // The os capability is recorded as Ok before SystemAsync runs, because SystemAsync adds no
        // capability of its own.
        into.Capabilities.Add(new Capability("os", CapabilityState.Ok, "os-release"));
        // Unix.Guard wraps each optional area with a capability name and source, so one failing
        // area does not stop the others.
        await Unix.Guard(into, "os", "os-release", () => SystemAsync(into, os, now, stop), stop);
        Step(1);
        Hardware(into);
        await Unix.Guard(into, "hardware.details", "dmidecode", () => HardwareDetailsAsync(into, now, stop), stop);
        Step(2);
        Storage(into);
        await Unix.Guard(into, "storage.usage", "df", () => UsageAsync(into, now, stop), stop);
        await Unix.Guard(into, "storage.smart", "smartctl", () => SmartAsync(into, now, stop), stop);
        Step(3);
        await Unix.Guard(into, "security", "linux", () => SecurityAsync(into, now, stop), stop);
        Step(4);
        var local = new UnixLocal();
        // Starts empty so that discovery still receives a list when NetworkAsync throws inside the
        // guard and never assigns.
        IReadOnlyList<string> wired = [];
        // The lambda assigns the outer variable, which is how the wired interface names get out of
        // the guard.
        await Unix.Guard(into, "network.interfaces", "sys", async () => wired = await NetworkAsync(into, local, stop), stop);
        // Discovery writes into its own Collected so that its capabilities can be merged later,
        // after the task ends, rather than being added to the shared collection while the other
        // steps write to it.
        var heard = new Collected();
        // Not awaited here: listening runs while services, packages, updates and logs are
        // collected, and is awaited at the discovery step.
        var listening = discovery.NeighborsAsync(heard, wired, true, stop);
        Step(5);
        await ServicesAsync(into, now, stop);
        await PackagesAsync(into, stop);
        await Unix.Guard(into, "updates", "packages", () => UpdatesAsync(into, now, stop), stop);
        await Unix.Guard(into, "logs", "journalctl", () => LogsAsync(into, now, stop), stop);
        Step(6);
        // Waits for passive listening before the snapshot is taken, so that the published results
        // include the neighbours it heard.
        var neighbors = await listening;
        // Only capabilities are copied from the discovery collection; the neighbours come through
        // the awaited result instead.
        into.Capabilities.AddRange(heard.Capabilities);
        // Active checks go to the network only under policy.
        var snapshot = local.Snapshot();
        // MdnsAsync is handed to discovery as the browsing callback, labelled with the tool name;
        // policy.ActiveDiscovery is also passed to Publish alongside the active results.
        UnixLocal.Publish(into, snapshot, neighbors, await discovery.ActiveAsync(into, policy, snapshot, MdnsAsync, "avahi-browse", stop), now, policy.ActiveDiscovery);
    }

    /// <summary>
    /// Splits each line at the first '=', keeps the first value when a key repeats, and strips
    /// surrounding quotes: NAME="Example Linux" gives NAME → Example Linux. With neither file
    /// readable the map is empty and callers fall back to defaults.
    /// </summary>
    private Dictionary<string, string> OsRelease() =>
        (Read("etc/os-release") ?? Read("usr/lib/os-release") ?? "").Split('\n').Select(line => line.Split('=', 2)).Where(pair => pair.Length == 2).GroupBy(pair => pair[0]).ToDictionary(g => g.Key, g => g.First()[1].Trim().Trim('"'));

    /// <summary>
    /// Fills the os inventory section from kernel files and two optional commands; a missing
    /// command only leaves its keys out.
    /// </summary>
    private async Task SystemAsync(Collected into, Dictionary<string, string> os, DateTimeOffset now, CancellationToken stop)
    {
        var system = new JsonObject
        {
            ["prettyName"] = os.GetValueOrDefault("PRETTY_NAME"),
            ["kernel"] = Read("proc/sys/kernel/osrelease"),
            ["id"] = os.GetValueOrDefault("ID"),
        };
        // /proc/uptime holds seconds since boot, then idle seconds; only the first number is used,
        // parsed with the invariant culture so a comma locale cannot misread the decimal point.
        if (Read("proc/uptime")?.Split(' ')[0] is { } seconds && double.TryParse(seconds, NumberStyles.Float, CultureInfo.InvariantCulture, out var up))
        {
            // Boot time is derived by subtracting uptime from the shared timestamp and written in
            // round-trip ISO form.
            system["bootTime"] = (now - TimeSpan.FromSeconds(up)).ToString("O", CultureInfo.InvariantCulture);
            // 86400 seconds per day, rounded to one decimal: 90000.5 seconds gives 1.04, shown as
            // 1.0.
            system["uptimeDays"] = Math.Round(up / 86400, 1);
        }
        if (await Output("systemd-detect-virt", stop) is { } virt)
        {
            system["virtualization"] = virt;
        }
        // timedatectl show prints Key=value lines, which Unix.Pairs splits at '='.
        if (await Output("timedatectl", stop, "show") is { } time)
        {
            var pairs = Unix.Pairs(time, '=');
            system["timezone"] = pairs.GetValueOrDefault("Timezone");
            system["ntp"] = pairs.GetValueOrDefault("NTP");
            system["ntpSynchronized"] = pairs.GetValueOrDefault("NTPSynchronized");
            // Only an explicit "no" raises the finding; a missing key means the state is unknown
            // and raises nothing.
            if (pairs.GetValueOrDefault("NTPSynchronized") == "no")
            {
                // The detail text is added only when NTP itself is off, which tells an
                // unsynchronised clock apart from disabled synchronisation.
                into.Findings.Add(Unix.Finding("linux.time-not-synchronized", "The clock is not synchronized", "warning", pairs.GetValueOrDefault("NTP") == "no" ? "Time synchronization is off." : null, "timedatectl show", "time", now, "confirmed"));
            }
        }
        into.Inventory["os"] = system;
    }

    /// <summary>
    /// Records cpu and memory from /proc; it is not wrapped in Unix.Guard, so exceptions from it
    /// are not caught by CollectAsync.
    /// </summary>
    private void Hardware(Collected into)
    {
        // The CPU and memory come out of /proc, which needs no privilege and no tools.
        var cpus = (Read("proc/cpuinfo") ?? "").Split('\n');
        // Same key/value split as OsRelease but at ':', giving "MemTotal" → "16314152 kB".
        var memory = (Read("proc/meminfo") ?? "").Split('\n').Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2).GroupBy(pair => pair[0]).ToDictionary(g => g.Key, g => g.First()[1].Trim());
        // Takes the number before the unit: "16314152 kB" gives 16314152. A missing key or
        // unparsable text gives 0, not null.
        long Kilobytes(string name) => memory.TryGetValue(name, out var text) && long.TryParse(text.Split(' ')[0], out var value) ? value : 0;
        // An unreadable /proc/cpuinfo turns into "" and splits to one empty line, so at most one
        // line together with an empty meminfo means neither file was read.
        if (cpus.Length <= 1 && memory.Count == 0)
        {
            into.Capabilities.Add(new Capability("hardware", CapabilityState.InsufficientPrivileges, "proc", "/proc is not readable."));
            return;
        }
        into.Capabilities.Add(new Capability("hardware", CapabilityState.Ok, "proc"));
        into.Inventory["hardware"] = new JsonObject
        {
            ["cpu"] = cpus.FirstOrDefault(l => l.StartsWith("model name", StringComparison.Ordinal))?.Split(':', 2)[1].Trim(),
            ["logicalProcessors"] = cpus.Count(l => l.StartsWith("processor", StringComparison.Ordinal)),
            ["memoryKb"] = Kilobytes("MemTotal"),
            ["memoryAvailableKb"] = Kilobytes("MemAvailable"),
            ["swapKb"] = Kilobytes("SwapTotal"),
        };
    }

    /// <summary>
    /// Optional detail from dmidecode, lscpu, lspci, lsusb and sensors; each tool that gives no
    /// answer just leaves its section out, and only dmidecode gets its own capability.
    /// </summary>
    private async Task HardwareDetailsAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        // Restricts dmidecode to the system, baseboard, BIOS, chassis and memory tables.
        if (await Output("dmidecode", stop, "-t", "system", "-t", "baseboard", "-t", "bios", "-t", "chassis", "-t", "memory") is { } dmi)
        {
            // dmidecode prints one block per handle, with the type on the line after the handle.
            var devices = new JsonObject();
            var modules = new JsonArray();
            // Blocks are separated by blank lines; those without a handle, such as the version
            // header, are skipped.
            foreach (var block in Regex.Split(dmi, @"\n\s*\n").Where(b => b.Contains("Handle 0x", StringComparison.Ordinal)))
            {
                // Drops everything up to and including the "Handle 0x…, DMI type …" line, so
                // lines[0] becomes the table title such as "System Information".
                var lines = block.Split('\n').SkipWhile(l => !l.StartsWith("Handle", StringComparison.Ordinal)).Skip(1).ToArray();
                if (lines.Length == 0)
                {
                    continue;
                }
                // The title becomes the key under which the block is stored.
                var type = lines[0].Trim();
                // Only lines with exactly one leading tab are "Key: value" pairs; lines with two
                // tabs continue a list under the previous key and are left out.
                var values = Unix.Object(Unix.Pairs(string.Join('\n', lines.Skip(1).Where(l => l.StartsWith('\t') && !l.StartsWith("\t\t", StringComparison.Ordinal))), ':'));
                // Memory devices are gathered into an array because a machine has one per slot.
                if (type == "Memory Device")
                {
                    // Empty slots report a size such as "No Module Installed" and are skipped; a
                    // block without a Size value is skipped too.
                    if (Unix.Text(values["Size"]) is { } size && !size.Contains("No Module", StringComparison.OrdinalIgnoreCase))
                    {
                        modules.Add(values);
                    }
                }
                else if (!devices.ContainsKey(type))
                {
                    // For every other table only the first block of that type is kept, so a second
                    // chassis or baseboard block is ignored.
                    devices[type] = values;
                }
            }
            // The Memory Devices key is added only when at least one populated slot was found.
            if (modules.Count > 0)
            {
                devices["Memory Devices"] = modules;
            }
            into.Inventory["firmware"] = devices;
            into.Capabilities.Add(new Capability("hardware.details", CapabilityState.Ok, "dmidecode"));
        }
        else
        {
            // A second run with --version tells the two failures apart: no result means the tool
            // is absent, any result means it is there but the table read failed.
            into.Capabilities.Add(new Capability("hardware.details", await runner.RunAsync("dmidecode", ["--version"], Limit, stop) is null ? CapabilityState.NotInstalled : CapabilityState.Failed, "dmidecode"));
        }

        // lscpu -J gives an array of {field, data} objects; entries without data are dropped and
        // the trailing ':' is removed from each field name, so "Model name:" becomes "Model name".
        if (Unix.Json(await Output("lscpu", stop, "-J"))?["lscpu"] is JsonArray cpu)
        {
            into.Inventory["processor"] = Unix.Object(cpu.OfType<JsonObject>().Where(f => Unix.Text(f["data"]) is not null).Select(f => KeyValuePair.Create(Unix.Text(f["field"])!.TrimEnd(':'), Unix.Text(f["data"]))));
        }
        if (await Output("lspci", stop, "-mm") is { } pci)
        {
            // lspci -mm quotes each column after the slot; the first three quoted values are
            // class, vendor and device, and lines with fewer are skipped.
            into.Inventory["pci"] = new JsonArray(pci.Split('\n').Select(l => (Slot: l.Split(' ')[0], Fields: Regex.Matches(l, "\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray())).Where(d => d.Fields.Length >= 3).Select(d => (JsonNode)new JsonObject { ["slot"] = d.Slot, ["class"] = d.Fields[0], ["vendor"] = d.Fields[1], ["device"] = d.Fields[2] }).ToArray());
        }
        if (await Output("lsusb", stop) is { } usb)
        {
            // Matches lines such as "Bus 001 Device 002: ID 1d6b:0002 Root hub"; any line that
            // does not fit the pattern is dropped.
            into.Inventory["usb"] = new JsonArray(usb.Split('\n').Select(l => Regex.Match(l, @"^Bus (\d+) Device (\d+): ID (\S+)\s*(.*)$")).Where(m => m.Success).Select(m => (JsonNode)new JsonObject { ["bus"] = m.Groups[1].Value, ["device"] = m.Groups[2].Value, ["id"] = m.Groups[3].Value, ["name"] = m.Groups[4].Value.Trim() }).ToArray());
        }
        // sensors -j output is stored as-is when it parses as a JSON object.
        if (Unix.Json(await Output("sensors", stop, "-j")) is JsonObject sensors)
        {
            into.Inventory["sensors"] = sensors;
        }
        // Runs inside the same guard, so a battery read error is reported under hardware.details.
        Battery(into, now);
    }

    /// <summary>
    /// Lists power-supply entries whose type file says Battery, in name order, and raises a finding
    /// for worn ones.
    /// </summary>
    private void Battery(Collected into, DateTimeOffset now)
    {
        // Absent on machines without a power-supply class, in which case nothing is recorded.
        var directory = Path_("sys/class/power_supply");
        if (!Directory.Exists(directory))
        {
            return;
        }
        var batteries = new JsonArray();
        // Mains adapters and other supplies have a different type and are left out.
        foreach (var name in Directory.GetDirectories(directory).Select(Path.GetFileName).OfType<string>().Where(n => Read($"sys/class/power_supply/{n}/type") == "Battery").Order())
        {
            // Reads one integer attribute of this battery; a missing or non-numeric file gives
            // null.
            long? Get(string file) => long.TryParse(Read($"sys/class/power_supply/{name}/{file}"), out var value) ? value : null;
            // Kernels expose either energy_* in µWh or charge_* in µAh; both are tried, and since
            // the ratio below uses one pair the units cancel.
            var full = Get("energy_full") ?? Get("charge_full");
            var designed = Get("energy_full_design") ?? Get("charge_full_design");
            // Health is the current full capacity as a percentage of design: 40000 of 50000 gives
            // 80, 28000 of 50000 gives 56. Any missing or zero value leaves it null.
            int? health = full is > 0 && designed is > 0 ? (int)Math.Round(100.0 * full.Value / designed.Value) : null;
            batteries.Add(new JsonObject
            {
                ["name"] = name,
                ["status"] = Read($"sys/class/power_supply/{name}/status"),
                ["charge"] = Get("capacity"),
                ["cycles"] = Get("cycle_count"),
                ["health"] = health,
                ["manufacturer"] = Read($"sys/class/power_supply/{name}/manufacturer"),
                ["model"] = Read($"sys/class/power_supply/{name}/model_name"),
                ["technology"] = Read($"sys/class/power_supply/{name}/technology"),
            });
            // Below 80 % is reported; below 60 % it becomes a warning, otherwise info. With health
            // 56 the finding is a warning; a null health raises nothing.
            if (health is < 80)
            {
                // The battery name is part of the finding id so that each battery gets its own
                // finding.
                into.Findings.Add(Unix.Finding($"linux.battery-worn.{name}", $"The battery holds {health} % of its original capacity", health < 60 ? "warning" : "info", null, $"/sys/class/power_supply/{name}", "power", now, "confirmed"));
            }
        }
        if (batteries.Count > 0)
        {
            into.Inventory["batteries"] = batteries;
        }
    }

    /// <summary>
    /// Describes disks from /sys/block and mounts from /proc/mounts without running any command; it
    /// is not wrapped in Unix.Guard.
    /// </summary>
    private void Storage(Collected into)
    {
        // /proc/mounts and /sys/block need no privilege, so the machine layout is there
        // even without df or parted, which are not installed everywhere.
        var mounts = (Read("proc/mounts") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')).Where(p => p.Length >= 3 && !PseudoFileSystems.Contains(p[2])).ToArray();
        // Holds one entry per block device, listed under "disks".
        var types = new JsonArray();
        var blockRoot = Path_("sys/block");
        if (Directory.Exists(blockRoot))
        {
            // Loop and RAM devices are skipped so only real or virtual disks remain.
            foreach (var name in Directory.GetDirectories(blockRoot).Select(Path.GetFileName).OfType<string>().Where(d => !d.StartsWith("loop", StringComparison.Ordinal) && !d.StartsWith("ram", StringComparison.Ordinal)).Order())
            {
                // The sysfs size is always in 512-byte sectors whatever the device's sector size:
                // 1953525168 sectors gives 1000204886016 bytes. rotational "1" means a spinning
                // disk.
                types.Add(new JsonObject
                {
                    ["name"] = name,
                    ["model"] = Read($"sys/block/{name}/device/model"),
                    ["bytes"] = long.TryParse(Read($"sys/block/{name}/size"), out var sectors) ? sectors * 512 : null,
                    ["rotational"] = Read($"sys/block/{name}/queue/rotational") == "1",
                });
            }
        }
        // Ok when either source gave anything; both empty is read as lack of access.
        into.Capabilities.Add(new Capability("storage", types.Count > 0 || mounts.Length > 0 ? CapabilityState.Ok : CapabilityState.InsufficientPrivileges, "sys"));
        // Mount rows keep device, path and type: the first three columns of /proc/mounts.
        into.Inventory["storage"] = new JsonObject
        {
            ["disks"] = types,
            ["mounts"] = new JsonArray(mounts.Select(m => (JsonNode)new JsonObject { ["device"] = m[0], ["path"] = m[1], ["type"] = m[2] }).ToArray()),
        };
    }

    /// <summary>
    /// lsblk adds a device tree and df adds per-filesystem usage with a disk-full check; the
    /// storage.usage capability depends only on df.
    /// </summary>
    private async Task UsageAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        // -b gives sizes in bytes; the array is deep-cloned because a JsonNode cannot belong to
        // two parents.
        if (Unix.Json(await Output("lsblk", stop, "-J", "-b", "-o", "NAME,TYPE,SIZE,MODEL,SERIAL,ROTA,TRAN,FSTYPE,MOUNTPOINT,STATE")) is { } lsblk && lsblk["blockdevices"] is JsonArray blocks)
        {
            into.Inventory["block-devices"] = blocks.DeepClone();
        }
        // -P keeps each filesystem on one line and -B1 reports byte counts; the -x types are
        // excluded from the listing.
        if (await Output("df", stop, "-P", "-B1", "-x", "tmpfs", "-x", "devtmpfs", "-x", "squashfs", "-x", "overlay", "-x", "efivarfs") is not { } df)
        {
            into.Capabilities.Add(new Capability("storage.usage", CapabilityState.InsufficientPrivileges, "df"));
            return;
        }
        var rows = new JsonArray();
        // Skips the header; POSIX output has Filesystem, size, used, available, capacity and mount
        // point, so at least six columns are needed.
        foreach (var fields in df.Split('\n').Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 6))
        {
            // Columns 1 and 3 are total and available bytes; a row where either does not parse is
            // dropped.
            if (!long.TryParse(fields[1], out var total) || !long.TryParse(fields[3], out var free))
            {
                continue;
            }
            // Columns from 5 on are joined back together so a mount point containing spaces stays
            // whole, with any run of spaces collapsed to one.
            var mount = string.Join(' ', fields.Skip(5));
            rows.Add(new JsonObject { ["device"] = fields[0], ["mount"] = mount, ["bytes"] = total, ["freeBytes"] = free, ["used"] = fields[4] });
            // Unix.Full decides from total and free bytes whether to raise a finding; the mount
            // path is part of the id so each filesystem has its own.
            if (Unix.Full($"linux.disk-full.{mount}", mount, total, free, "df -P", "storage", now) is { } finding)
            {
                into.Findings.Add(finding);
            }
        }
        into.Capabilities.Add(new Capability("storage.usage", CapabilityState.Ok, "df"));
        into.Inventory["filesystems"] = rows;
    }

    /// <summary>
    /// Asks smartctl for each scanned disk and reports health, wear and bad sectors; at most one
    /// finding per disk, in priority order.
    /// </summary>
    private async Task SmartAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        // A null result from the scan is taken to mean smartmontools is absent.
        var check = await runner.RunAsync("smartctl", ["--scan", "-j"], Limit, stop);
        if (check is null)
        {
            into.Capabilities.Add(new Capability("storage.smart", CapabilityState.NotInstalled, "smartctl", "smartmontools is not installed."));
            return;
        }
        // Scan output that does not parse or has no devices array gives an empty list, which ends
        // as NotApplicable below.
        var scanned = Unix.Json(check.Output)?["devices"] as JsonArray ?? [];
        // Duplicate names are dropped and at most 16 disks are asked, which bounds the time spent
        // at 16 command limits.
        var names = scanned.OfType<JsonObject>().Select(d => Unix.Text(d["name"])).OfType<string>().Distinct().Take(16).ToArray();
        var smart = new JsonArray();
        foreach (var disk in names)
        {
            // Said keeps the JSON whatever the exit code, since smartctl can report a disk with a
            // nonzero status; output that is not an object skips the disk.
            if (Unix.Json(await Said("smartctl", stop, "-j", "-H", "-A", "-i", disk)) is not JsonObject report)
            {
                continue;
            }
            // The raw value of an ATA attribute: 5 is reallocated sectors, 197 current pending.
            long Attribute(int id) => (report["ata_smart_attributes"]?["table"] as JsonArray ?? []).OfType<JsonObject>().Where(a => Unix.Number(a["id"]) == id).Select(a => Unix.Number(a["raw"]?["value"]) ?? 0).FirstOrDefault();
            var model = Unix.Text(report["model_name"]) ?? disk;
            // Null when the report carries no boolean health verdict, which raises no failure
            // finding.
            bool? passed = report["smart_status"]?["passed"] is JsonValue p && p.TryGetValue<bool>(out var value) ? value : null;
            var reallocated = Attribute(5);
            var pending = Attribute(197);
            // NVMe health fields; ATA disks lack them and count as 0, while NVMe disks have no ATA
            // table, so both attribute reads give 0.
            var mediaErrors = Unix.Number(report["nvme_smart_health_information_log"]?["media_errors"]) ?? 0;
            var used = Unix.Number(report["nvme_smart_health_information_log"]?["percentage_used"]) ?? 0;
            smart.Add(new JsonObject
            {
                ["device"] = disk,
                ["model"] = model,
                ["serial"] = Unix.Text(report["serial_number"]),
                ["passed"] = passed,
                ["temperature"] = Unix.Number(report["temperature"]?["current"]),
                ["powerOnHours"] = Unix.Number(report["power_on_time"]?["hours"]),
                ["reallocatedSectors"] = reallocated,
                ["pendingSectors"] = pending,
                ["mediaErrors"] = mediaErrors,
                ["wearPercent"] = used,
            });
            // The command text is recorded as the source of each finding below.
            var command = $"smartctl -H -A {disk}";
            // A failed verdict wins; otherwise any reallocated, pending or media-error count gives
            // a warning, for example 8 reallocated and 0 pending; otherwise wear at 90 % or more.
            // Only one of the three is raised per disk.
            if (passed == false)
            {
                into.Findings.Add(Unix.Finding($"linux.smart-failing.{disk}", $"The disk {model} reports a SMART failure", "error", null, command, "storage", now, "confirmed"));
            }
            else if (reallocated + pending + mediaErrors > 0)
            {
                into.Findings.Add(Unix.Finding($"linux.smart-sectors.{disk}", $"The disk {model} has bad sectors", "warning", $"{reallocated} reallocated, {pending} pending, {mediaErrors} media errors.", command, "storage", now, "confirmed"));
            }
            else if (used >= 90)
            {
                into.Findings.Add(Unix.Finding($"linux.smart-worn.{disk}", $"The disk {model} is {used} % worn", "warning", null, command, "storage", now, "confirmed"));
            }
        }
        // Ok when any disk was read, NotApplicable when the scan listed none, Failed when disks
        // were listed but none gave a report.
        into.Capabilities.Add(new Capability("storage.smart", smart.Count > 0 ? CapabilityState.Ok : names.Length == 0 ? CapabilityState.NotApplicable : CapabilityState.Failed, "smartctl", names.Length == 0 ? "No disk to ask." : null));
        if (smart.Count > 0)
        {
            into.Inventory["smart"] = smart;
        }
    }

    /// <summary>
    /// Builds the security section from firewall tools, SELinux, AppArmor, sshd and account files;
    /// sections and keys are added only when their source answered.
    /// </summary>
    private async Task SecurityAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        var security = new JsonObject();

        // The firewall a person is thinking of may not be the one that is running.
        var ufw = await Said("ufw", stop, "status");
        // Said keeps replies from commands that end with a nonzero code, so an answer such as a
        // stopped daemon still counts and makes active false rather than null.
        var firewalld = await Said("firewall-cmd", stop, "--state");
        var nft = await Output("nft", stop, "list", "ruleset");
        // True when any one of ufw, firewalld or an nftables input hook looks active; null when
        // none of the three answered; false when at least one answered and none was active.
        bool? active = ufw?.Contains("Status: active", StringComparison.Ordinal) == true || firewalld?.Trim() == "running"
                       || nft?.Contains("hook input", StringComparison.Ordinal) == true
                       ? true
                       : ufw == null && firewalld == null && nft == null ? null : false;
        // Only the first line of ufw status is kept; nftablesTables counts lines beginning "table
        // ".
        security["firewall"] = new JsonObject
        {
            ["active"] = active,
            ["ufw"] = ufw?.Split('\n')[0],
            ["firewalld"] = firewalld,
            ["nftablesTables"] = nft == null ? null : Regex.Matches(nft, @"^table ", RegexOptions.Multiline).Count,
        };
        // Only a definite false raises the finding; an unknown state raises nothing.
        if (active == false)
        {
            into.Findings.Add(Unix.Finding("linux.firewall-off", "No firewall is active", "info", null, "ufw status, firewall-cmd --state, nft list ruleset", "security", now, "confirmed"));
        }

        // getenforce prints the mode as text, stored as given.
        if (await Output("getenforce", stop) is { } selinux)
        {
            security["selinux"] = selinux;
        }
        // The module parameter reads "Y" when AppArmor is enabled; any other value stores false,
        // and an unreadable file leaves the key out.
        if (Read("sys/module/apparmor/parameters/enabled") is { } apparmor)
        {
            security["apparmor"] = apparmor == "Y";
        }

        // sshd -T prints the configuration as sshd would interpret it, not the raw file.
        if (await Output("sshd", stop, "-T") is { } ssh)
        {
            // sshd -T prints lowercase keywords followed by a value, so the pairs split at the
            // first space.
            var settings = Unix.Pairs(ssh, ' ');
            security["ssh"] = new JsonObject
            {
                ["permitRootLogin"] = settings.GetValueOrDefault("permitrootlogin"),
                ["passwordAuthentication"] = settings.GetValueOrDefault("passwordauthentication"),
                ["port"] = settings.GetValueOrDefault("port"),
            };
            // Both settings must be exactly "yes"; values such as "prohibit-password" do not raise
            // the finding.
            if (settings.GetValueOrDefault("permitrootlogin") == "yes" && settings.GetValueOrDefault("passwordauthentication") == "yes")
            {
                into.Findings.Add(Unix.Finding("linux.ssh-root-password", "SSH lets root sign in with a password", "warning", "PermitRootLogin yes and PasswordAuthentication yes.", "sshd -T", "security", now, "confirmed"));
            }
        }

        // Null when the file is missing; otherwise true only when the periodic setting is exactly
        // "1".
        security["unattendedUpgrades"] = Read("etc/apt/apt.conf.d/20auto-upgrades")?.Contains("Unattended-Upgrade \"1\"", StringComparison.Ordinal);

        // Group lines are name:password:gid:members; the fourth field is the comma list of
        // supplementary members.
        var groups = (Read("etc/group") ?? "").Split('\n').Select(l => l.Split(':')).Where(p => p.Length >= 4).ToDictionary(p => p[0], p => p[3].Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        // Members of any of these three groups are treated as administrators; a group that does
        // not exist contributes nobody.
        var admins = new[] { "sudo", "wheel", "admin" }.SelectMany(g => groups.GetValueOrDefault(g) ?? []).ToHashSet();
        // Keeps root (uid 0) and accounts with uid 1000 to 65533 whose shell does not end in
        // nologin or false, so system accounts and the uid-65534 account are skipped. Root is
        // admin by uid; others only through the groups above.
        var accounts = (Read("etc/passwd") ?? "").Split('\n').Select(l => l.Split(':')).Where(p => p.Length >= 7 && int.TryParse(p[2], out var id) && (id == 0 || id >= 1000 && id < 65534) && !p[6].EndsWith("nologin", StringComparison.Ordinal) && !p[6].EndsWith("false", StringComparison.Ordinal)).Select(p => (JsonNode)new JsonObject { ["name"] = p[0], ["uid"] = int.Parse(p[2], CultureInfo.InvariantCulture), ["shell"] = p[6], ["admin"] = p[2] == "0" || admins.Contains(p[0]) }).ToArray();
        if (accounts.Length > 0)
        {
            // Signed-in sessions come from who, one line per session with runs of whitespace
            // collapsed; without who the list is empty.
            into.Inventory["users"] = new JsonObject { ["accounts"] = new JsonArray(accounts), ["signedIn"] = JsonArrays.ToJsonArray(((await Output("who", stop)) ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(l => (JsonNode)Regex.Replace(l, @"\s+", " "))) };
        }
        into.Inventory["security"] = security;
        // The firewall object is always present, so more than one non-null entry means at least
        // one other source answered.
        into.Capabilities.Add(new Capability("security", security.Count(p => p.Value != null) > 1 ? CapabilityState.Ok : CapabilityState.InsufficientPrivileges, "linux"));
    }

    /// <summary>
    /// Merges interface data from sysfs, ip, iw, the routing and neighbour tables and resolver
    /// settings into the inventory and into the UnixLocal; returns the wired interfaces.
    /// </summary>
    private async Task<IReadOnlyList<string>> NetworkAsync(Collected into, UnixLocal local, CancellationToken stop)
    {
        // An interface is wireless when sysfs gives it a wireless or phy80211 directory.
        bool Wireless(string n) => Directory.Exists(Path_($"sys/class/net/{n}/wireless")) || Directory.Exists(Path_($"sys/class/net/{n}/phy80211"));
        // Wired means a wired interface backed by a device that is up; virtual interfaces have no
        // device directory and are left out.
        bool Wired(string n) => !Wireless(n) && Directory.Exists(Path_($"sys/class/net/{n}/device")) && Read($"sys/class/net/{n}/operstate") == "up";

        var items = new JsonArray();
        // Keyed by interface name; holds the MAC, the addresses with prefix length, and whether an
        // IPv4 address was leased.
        var interfaces = new Dictionary<string, (string Mac, List<(string Address, int Prefix)> Addresses, bool Dynamic)>();
        var root = Path_("sys/class/net");
        if (Directory.Exists(root))
        {
            // The loopback interface is left out here and when reading ip output.
            foreach (var name in Directory.GetDirectories(root).Select(Path.GetFileName).OfType<string>().Where(n => n != "lo").Order())
            {
                interfaces[name] = (TopologyObservations.Mac(Read($"sys/class/net/{name}/address")), [], false);
            }
        }
        // iproute2 adds the addresses each interface carries.
        var objects = await runner.RunAsync("ip", ["-j", "addr", "show"], Limit, stop);
        // A failed or empty run, or output that is not an array, leaves only the sysfs interfaces
        // with no addresses.
        if (objects is { ExitCode: 0, Output.Length: > 0 } && (Unix.Json(objects.Output) as JsonArray ?? []) is { } records)
        {
            foreach (var record in records.OfType<JsonObject>())
            {
                if (Unix.Text(record["ifname"]) is not { } name || name == "lo")
                {
                    continue;
                }
                // TryAdd keeps the sysfs entry when both sources know an interface, and adds those
                // only ip reported.
                interfaces.TryAdd(name, (TopologyObservations.Mac(Unix.Text(record["address"])), [], false));
                foreach (var address in (record["addr_info"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    // Entries without an address or a prefix length are skipped.
                    if (Unix.Text(address["local"]) is not { } ip || Unix.Number(address["prefixlen"]) is not { } prefix)
                    {
                        continue;
                    }
                    interfaces[name].Addresses.Add((ip, (int)prefix));
                    // Only IPv4 addresses flagged dynamic mark the interface as dynamic; IPv6
                    // addresses are not considered.
                    if (ip.Contains('.') && address["dynamic"] is JsonValue value && value.TryGetValue<bool>(out var dynamic) && dynamic)
                    {
                        // The tuple is a value, so it is replaced with a copy rather than changed
                        // in place.
                        interfaces[name] = interfaces[name] with { Dynamic = true };
                    }
                }
            }
        }
        // Without any interface nothing else in this method runs, and discovery gets no wired
        // interfaces.
        if (interfaces.Count == 0)
        {
            into.Capabilities.Add(new Capability("network.interfaces", CapabilityState.InsufficientPrivileges, "sys", "No interface could be read."));
            return [];
        }

        // The association of each wireless interface, as iw reports it.
        var wifi = new Dictionary<string, (string? Ssid, string? Bssid, int? Signal, long? Rate, string? Frequency, string? Bitrate)>();
        // Asks iw about each wireless interface; only replies starting with "Connected" count, so
        // unassociated radios get no entry.
        foreach (var name in interfaces.Keys.Where(n => Wireless(n)))
        {
            if (await Output("iw", stop, "dev", name, "link") is { } link && link.StartsWith("Connected", StringComparison.Ordinal))
            {
                // Lines such as "SSID: home" and "tx bitrate: 866.7 MBit/s VHT-MCS 9" become pairs
                // split at ':'.
                var fields = Unix.Pairs(link, ':');
                // The BSSID is the address after "Connected to"; signal, rate and frequency come
                // from the pairs, and the raw bitrate text is kept for the standard.
                wifi[name] = (fields.GetValueOrDefault("SSID"), TopologyObservations.Mac(Regex.Match(link, @"Connected to (\S+)").Groups[1].Value), Unix.Number(fields.GetValueOrDefault("signal")) is { } signal ? (int)signal : null, Unix.Number(fields.GetValueOrDefault("tx bitrate")), fields.GetValueOrDefault("freq"), fields.GetValueOrDefault("tx bitrate"));
            }
        }

        // Ordinal name order keeps the adapter list stable between runs.
        foreach (var (name, (mac, addresses, dynamic)) in interfaces.OrderBy(i => i.Key, StringComparer.Ordinal))
        {
            // The "unknown" state is treated as up, alongside "up".
            var up = Read($"sys/class/net/{name}/operstate") is "up" or "unknown";
            int? mtu = int.TryParse(Read($"sys/class/net/{name}/mtu"), out var mtuValue) ? mtuValue : null;
            // A connected wireless interface takes its transmit rate; others read the sysfs speed,
            // where zero or negative values mean unknown and give null.
            long? speed = wifi.TryGetValue(name, out var radio) ? radio.Rate : (long.TryParse(Read($"sys/class/net/{name}/speed"), out var mbps) && mbps > 0 ? mbps : null);
            // Duplex applies only to non-wireless links: full is true, half is false, anything
            // else null.
            bool? duplex = wifi.ContainsKey(name) ? null : Read($"sys/class/net/{name}/duplex") switch { "full" => true, "half" => false, _ => null };
            // Wireless first; then names with common virtual, container or VPN prefixes count as
            // tunnels; all others count as Ethernet.
            var kind = Wireless(name) ? NetworkInterfaceType.Wireless80211 : Regex.IsMatch(name, "^(docker|veth|br-|virbr|vnet|tun|tap|wg|tailscale|zt|cni|flannel|cali|kube|lxc)") ? NetworkInterfaceType.Tunnel : NetworkInterfaceType.Ethernet;
            // The device/driver link points into the driver directory, so its last part is the
            // driver name; a missing link gives null.
            var driver = Path.GetFileName(ResolvedTarget($"sys/class/net/{name}/device/driver"));
            // The description is the name with the driver in brackets, or the name alone when no
            // driver was found.
            local.Adapter(name, mac, up, addresses, kind, speed, duplex, mtu, string.IsNullOrEmpty(driver) ? name : $"{name} ({driver})", dynamic);
            items.Add(new JsonObject
            {
                ["name"] = name,
                ["mac"] = mac,
                ["up"] = up,
                ["speedMbps"] = speed,
                ["fullDuplex"] = duplex,
                ["mtu"] = mtu,
                ["wireless"] = Wireless(name),
                ["driver"] = driver,
                ["addresses"] = new JsonArray(addresses.Select(a => (JsonNode)$"{a.Address}/{a.Prefix}").ToArray()),
            });
        }
        // Association details go to UnixLocal separately from the adapters.
        foreach (var (name, radio) in wifi)
        {
            // The frequency text is cut at the dot, so "5180.0" gives 5180; an unparsable value
            // gives 0. The standard comes from the bitrate text.
            local.Wifi(name, radio.Ssid, radio.Bssid, radio.Signal, radio.Rate, int.TryParse(radio.Frequency?.Split('.')[0], out var megahertz) ? megahertz : 0, Standard(radio.Bitrate), null);
        }
        into.Capabilities.Add(new Capability("network.interfaces", CapabilityState.Ok, "sys"));
        // The wifi capability is only recorded when a wireless interface exists.
        if (interfaces.Keys.Any(Wireless))
        {
            // When nothing is associated, running iw --version tells an absent tool (NotInstalled)
            // from a radio that is just not connected (NotApplicable).
            into.Capabilities.Add(new Capability("network.wifi", wifi.Count > 0 ? CapabilityState.Ok : await runner.RunAsync("iw", ["--version"], Limit, stop) is null ? CapabilityState.NotInstalled : CapabilityState.NotApplicable, "iw", wifi.Count > 0 ? null : "Not connected, or iw is not installed."));
        }

        // The kernel's routing table: destination and mask, with a gateway.
        if (Read("proc/net/route") is { } routes)
        {
            // routes.Ok is recorded before parsing, so a readable table with no gateway routes
            // still counts.
            into.Capabilities.Add(new Capability("network.routes", CapabilityState.Ok, "proc"));
            // Called before any Route call, even when no row follows.
            local.RoutesRead();
            // Skips the header; columns are Iface, Destination, Gateway, Flags, RefCnt, Use,
            // Metric, Mask, so rows with gateway 00000000 (no gateway) are dropped.
            foreach (var fields in routes.Split('\n').Skip(1).Select(l => l.Split('\t', 32, StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 8 && p[2] != "00000000"))
            {
                local.Route(fields[0], Hex(fields[1]) + "/" + BitOperations.PopCount(uint.Parse(fields[7], NumberStyles.HexNumber, CultureInfo.InvariantCulture)), Hex(fields[2]), int.TryParse(fields[6], out var metric) ? metric : 0);
            }
        }
        else
        {
            into.Capabilities.Add(new Capability("network.routes", CapabilityState.InsufficientPrivileges, "proc"));
        }

        // The neighbour table from ip, which carries the state; /proc/net/arp otherwise.
        if (await Output("ip", stop, "-j", "neigh", "show") is { } json && Unix.Json(json) is JsonArray neighbours)
        {
            // ip neigh is preferred because it gives a state array per entry; /proc/net/arp is
            // read only when ip gives nothing usable.
            into.Capabilities.Add(new Capability("network.neighbors", CapabilityState.Ok, "ip"));
            foreach (var record in neighbours.OfType<JsonObject>())
            {
                // Each entry's state is a list of strings; a missing list counts as no state.
                var states = record["state"] as JsonArray ?? [];
                var stale = states.Select(s => Unix.Text(s) ?? "").ToArray();
                // Entries without an address, without a usable MAC, with a group MAC, or in a
                // failed, incomplete or no-ARP state are skipped.
                if (Unix.Text(record["dst"]) is not { } address || TopologyObservations.Mac(Unix.Text(record["lladdr"])) is not { } peer || TopologyObservations.IsGroupAddress(peer) || stale.Any(s => s is "FAILED" or "INCOMPLETE" or "NOARP"))
                {
                    continue;
                }
                // The first match wins in this order: permanent, reachable, delay, probe; anything
                // else counts as stale.
                var state = stale.Contains("PERMANENT") ? NeighborState.Permanent : stale.Contains("REACHABLE") ? NeighborState.Reachable : stale.Contains("DELAY") ? NeighborState.Delay : stale.Contains("PROBE") ? NeighborState.Probe : NeighborState.Stale;
                // Addresses containing ':' are IPv6 and so come from neighbour discovery; others
                // come from ARP.
                local.Neighbor(Unix.Text(record["dev"]) ?? "", address, peer, state, address.Contains(':') ? "ndp" : "arp");
            }
        }
        else if (Read("proc/net/arp") is { } arp)
        {
            into.Capabilities.Add(new Capability("network.neighbors", CapabilityState.Ok, "proc"));
            // Columns are address, HW type, flags, MAC, mask and device; flags 0x0 marks an
            // incomplete entry, which is skipped.
            foreach (var fields in arp.Split('\n').Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 6 && p[2] != "0x0"))
            {
                var peer = TopologyObservations.Mac(fields[3]);
                if (peer is not null && !TopologyObservations.IsGroupAddress(peer))
                {
                    // 0x2 is complete, 0x4 permanent.
                    local.Neighbor(fields[5], fields[0], peer, (Convert.ToInt32(fields[2], 16) & 4) != 0 ? NeighborState.Permanent : NeighborState.Stale, "arp");
                }
            }
        }
        else
        {
            into.Capabilities.Add(new Capability("network.neighbors", CapabilityState.InsufficientPrivileges, "proc"));
        }

        // When /etc/resolv.conf names only a local stub, resolvectl knows the servers behind it.
        var resolv = Read("etc/resolv.conf") ?? "";
        // Collects nameserver lines from resolv.conf; multiline mode lets ^ match at every line
        // start.
        var direct = Regex.Matches(resolv, @"^nameserver\s+(\S+)", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        // All() is true for an empty list too, so a missing resolv.conf also falls through to
        // resolvectl.
        if (direct.All(d => d.StartsWith("127.", StringComparison.Ordinal)) && await Output("resolvectl", stop, "dns") is { } resolved)
        {
            direct = resolved.Split('\n').Select(l => { var tail = l.LastIndexOf("):", StringComparison.Ordinal); return tail > 0 ? l[(tail + 2)..] : l.StartsWith("Global:", StringComparison.Ordinal) ? l[7..] : ""; }).SelectMany(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(a => (a.Contains('.') || a.Contains(':')) && System.Net.IPAddress.TryParse(a, out _)).Distinct().ToList();
        }
        // Set after resolvectl so the snapshot gets the resolved servers rather than a local stub.
        local.DnsServers = direct;

        // Search domains come from every search line, split on spaces; wifi stays null when
        // nothing is associated.
        into.Inventory["network"] = new JsonObject
        {
            ["interfaces"] = items,
            ["dnsServers"] = JsonArrays.ToJsonArray(direct.Select(d => (JsonNode)d)),
            ["searchDomains"] = JsonArrays.ToJsonArray(Regex.Matches(resolv, @"^search\s+(.+)$", RegexOptions.Multiline).Cast<Match>().SelectMany(m => m.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Select(s => (JsonNode)s)),
            ["wifi"] = wifi.Count == 0 ? null : new JsonArray(wifi.Select(r => (JsonNode)new JsonObject
            {
                ["interface"] = r.Key,
                ["ssid"] = r.Value.Ssid,
                ["bssid"] = r.Value.Bssid,
                ["signalDbm"] = r.Value.Signal,
                ["txRateMbps"] = r.Value.Rate,
                ["frequencyMHz"] = r.Value.Frequency,
            }).ToArray()),
        };

        // Listening sockets are collected here so they fall under the network step, with their own
        // guard.
        await Unix.Guard(into, "network.listening", "ss", () => ListeningAsync(into, stop), stop);

        var neighbors = new List<string>();
        // Only wired interfaces that are up are handed to passive discovery.
        neighbors.AddRange(interfaces.Keys.Where(Wired));
        return neighbors;
    }

    // iw names the modulation in the bitrate text, which says the standard.
    private static string? Standard(string? bitrate) => bitrate is null
        ? null
        : bitrate.Contains("EHT", StringComparison.Ordinal) ? "802.11be" : bitrate.Contains("HE-", StringComparison.Ordinal) ? "802.11ax" : bitrate.Contains("VHT", StringComparison.Ordinal) ? "802.11ac" : bitrate.Contains("MCS", StringComparison.Ordinal) ? "802.11n" : null;

    /// <summary>
    /// Returns the full path of the link's direct target, or null when the path is not a link or
    /// cannot be read.
    /// </summary>
    private string? ResolvedTarget(string relative)
    {
        // returnFinalTarget false stops after one hop, so the driver directory name is kept even
        // if the target is itself a link.
        try { return new FileInfo(Path_(relative)).ResolveLinkTarget(returnFinalTarget: false)?.FullName; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    // /proc/net/route writes addresses as little-endian hex.
    private static string Hex(string littleEndian)
    {
        // The hex holds the address in host byte order, so the lowest byte is the first octet.
        var value = uint.Parse(littleEndian, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // "0101A8C0" gives bytes C0, A8, 01, 01 from the low end, so the result is 192.168.1.1.
        return $"{value & 0xff}.{(value >> 8) & 0xff}.{(value >> 16) & 0xff}.{value >> 24}";
    }

    /// <summary>
    /// Lists TCP and UDP listening sockets with their owning process where ss shows it.
    /// </summary>
    private async Task ListeningAsync(Collected into, CancellationToken stop)
    {
        // -H drops the header; -tulpn gives TCP and UDP listeners with numeric addresses and
        // processes.
        if (await Output("ss", stop, "-H", "-tulpn") is not { } output)
        {
            into.Capabilities.Add(new Capability("network.listening", CapabilityState.InsufficientPrivileges, "ss"));
            return;
        }
        var items = new List<JsonNode?>();
        // Columns are protocol, state, receive and send queues, local address:port, peer and
        // process; lines with fewer than five are skipped.
        foreach (var fields in output.Split('\n').Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 5))
        {
            var colon = fields[4].LastIndexOf(':');
            if (colon <= 0)
            {
                continue;
            }
            // Matches the first process in text such as users:(("sshd",pid=812,fd=3)); without
            // process details both fields stay null.
            var users = Regex.Match(string.Join(' ', fields.Skip(6)), @"\(\(""([^""]+)"",pid=(\d+)");
            // A port that does not parse, such as "*", is stored as null.
            items.Add(new JsonObject
            {
                ["protocol"] = fields[0],
                ["address"] = fields[4][..colon].Trim('[', ']'),
                ["port"] = int.TryParse(fields[4][(colon + 1)..], out var port) ? port : null,
                ["process"] = users.Success ? users.Groups[1].Value : null,
                ["pid"] = users.Success ? users.Groups[2].Value : null,
            });
        }
        into.Capabilities.Add(new Capability("network.listening", CapabilityState.Ok, "ss"));
        into.Inventory["listening"] = new JsonArray([.. items]);
    }

    /// <summary>
    /// Lists failed and running services through systemctl and running containers through docker;
    /// it is not wrapped in Unix.Guard.
    /// </summary>
    private async Task ServicesAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        // A null result is taken to mean systemctl is not on this system.
        if (await runner.RunAsync("systemctl", ["list-units", "--type=service", "--state=failed", "--plain", "--no-legend", "--no-pager"], Limit, stop) is not { } failed)
        {
            into.Capabilities.Add(new Capability("services", CapabilityState.NotInstalled, "systemd", "This system has no systemctl."));
            return;
        }
        // A nonzero exit is reported as lack of access, and nothing else is collected here,
        // including containers.
        if (failed.ExitCode != 0)
        {
            into.Capabilities.Add(new Capability("services", CapabilityState.InsufficientPrivileges, "systemd", $"systemctl ended with {failed.ExitCode}."));
            return;
        }
        // With --plain and --no-legend each line starts with the unit name.
        var lines = failed.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The first token of each line is the unit name.
        var names = lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]).ToArray();
        // The running list is empty when the second call gives nothing.
        var running = await Output("systemctl", stop, "list-units", "--type=service", "--state=running", "--plain", "--no-legend", "--no-pager") is { } ok ? ok.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]).ToArray() : [];
        // Any failed unit makes the area Degraded.
        into.Capabilities.Add(new Capability("services", names.Length == 0 ? CapabilityState.Ok : CapabilityState.Degraded, "services"));
        into.Inventory["services"] = new JsonObject
        {
            ["failed"] = new JsonArray(names.Select(u => (JsonNode)u).ToArray()),
            ["running"] = new JsonArray(running.Select(u => (JsonNode)u).ToArray()),
        };
        foreach (var name in names)
        {
            // One finding per failed unit, with the unit name in the id.
            into.Findings.Add(new Finding($"linux.service-failed.{name}", $"The service {name} failed", "confirmed", "warning", null, ["systemctl list-units --state=failed"], now, "services"));
        }
        // docker ps prints one JSON object per line; lines that do not parse are skipped.
        if (await Output("docker", stop, "ps", "--format", "{{json .}}") is { } docker)
        {
            into.Inventory["containers"] = new JsonArray(docker.Split('\n').Select(Unix.Json).OfType<JsonObject>().Select(c => (JsonNode)new JsonObject { ["name"] = Unix.Text(c["Names"]), ["image"] = Unix.Text(c["Image"]), ["status"] = Unix.Text(c["Status"]), ["ports"] = Unix.Text(c["Ports"]) }).ToArray());
        }
    }

    /// <summary>
    /// Tries dpkg, rpm, apk and pacman in that order and reports only the first that succeeds.
    /// </summary>
    private async Task PackagesAsync(Collected into, CancellationToken stop)
    {
        // The first package manager that answers is the one reported.
        foreach (var (file, arguments, manager) in new[] { ("dpkg-query", new[] { "-W", "-f", "${Package}\t${Version}\n" }, "dpkg"), ("rpm", new[] { "-qa", "--qf", "%{NAME}\t%{VERSION}-%{RELEASE}\n" }, "rpm"), ("apk", new[] { "info", "-v" }, "apk"), ("pacman", new[] { "-Q" }, "pacman") })
        {
            // Only exit code 0 counts; a failure or absent tool moves on to the next manager.
            if (await runner.RunAsync(file, arguments, Limit, stop) is not { ExitCode: 0 } result)
            {
                continue;
            }
            // Each line holds a name and version, tab-separated for dpkg and rpm.
            var packages = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            into.Capabilities.Add(new Capability("packages", CapabilityState.Ok, manager));
            into.Inventory["packages"] = new JsonObject
            {
                ["manager"] = manager,
                ["count"] = packages.Length,
                ["installed"] = new JsonArray(packages.Order(StringComparer.Ordinal).Select(l => (JsonNode)l.Replace('\t', ' ')).ToArray()),
            };
            // Stops at the first manager that answered, so a host with two managers reports only
            // the first.
            return;
        }
        // Reached only when none of the four answered.
        into.Capabilities.Add(new Capability("packages", CapabilityState.NotInstalled, null, "No known package manager."));
    }

    /// <summary>
    /// Lists waiting updates from apt or dnf and checks the reboot-required marker.
    /// </summary>
    private async Task UpdatesAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        // apt -s runs without taking the package lock and says what would change; that
        // is the part of "what is waiting" an administrator recognises.
        string[]? waiting = null;
        string[]? security = null;
        // Inst lines from the simulation name each package that would be upgraded.
        if (await Output("apt-get", stop, "-s", "-o", "Debug::NoLocking=1", "upgrade") is { } apt)
        {
            // Only "Inst" lines matter; "Conf" and other lines are ignored.
            var lines = apt.Split('\n').Where(l => l.StartsWith("Inst ", StringComparison.Ordinal)).ToArray();
            // The second word of "Inst name [old] (new …)" is the package name.
            waiting = lines.Select(l => l.Split(' ')[1]).ToArray();
            // A line whose source names a security pocket marks that package as a security update.
            security = lines.Where(l => l.Contains("-security", StringComparison.OrdinalIgnoreCase) || l.Contains("Security", StringComparison.Ordinal)).Select(l => l.Split(' ')[1]).ToArray();
        }
        else if (await runner.RunAsync("dnf", ["-C", "-q", "check-update"], Limit, stop) is { ExitCode: 0 or 100 } dnf)
        {
            // dnf exits with 100 when updates wait and 0 when none do; rows whose first column has
            // a dot, such as name.arch, are taken as packages. Security is not worked out for dnf.
            waiting = dnf.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length >= 3 && p[0].Contains('.')).Select(p => p[0]).ToArray();
        }
        // The marker file is checked under both run directories.
        var reboot = File.Exists(Path_("var/run/reboot-required")) || File.Exists(Path_("run/reboot-required"));
        // With no package answer and no marker there is nothing to report.
        if (waiting is null && !reboot)
        {
            into.Capabilities.Add(new Capability("updates", CapabilityState.InsufficientPrivileges, "packages", "No package manager could say what waits."));
            return;
        }
        into.Inventory["updates"] = new JsonObject
        {
            ["waiting"] = waiting is null ? null : new JsonArray(waiting.Select(w => (JsonNode)w).ToArray()),
            ["security"] = security is null ? null : new JsonArray(security.Select(s => (JsonNode)s).ToArray()),
            ["restartRequired"] = reboot,
        };
        // A security finding replaces the general one; either lists at most 20 names.
        if (security is { Length: > 0 })
        {
            into.Findings.Add(Unix.Finding("linux.updates-security", $"{security.Length} security updates are waiting", "warning", string.Join(", ", security.Take(20)), "apt-get -s upgrade", "updates", now, "confirmed"));
        }
        else if (waiting is { Length: > 0 })
        {
            // One update gets a singular title; others show the count.
            into.Findings.Add(Unix.Finding("linux.updates-waiting", waiting.Length == 1 ? "An update is waiting" : $"{waiting.Length} updates are waiting", "info", string.Join(", ", waiting.Take(20)), "package manager cache", "updates", now, "confirmed"));
        }
        if (reboot)
        {
            // The list of packages that asked for the restart, joined on one line, becomes the
            // detail when present.
            into.Findings.Add(Unix.Finding("linux.restart-required", "A restart is required", "warning", Read("var/run/reboot-required.pkgs")?.Replace('\n', ' ') is { Length: > 0 } by ? $"For {by}." : null, "/var/run/reboot-required", "updates", now, "confirmed"));
        }
        into.Capabilities.Add(new Capability("updates", CapabilityState.Ok, "packages"));
    }

    /// <summary>
    /// Gathers up to 50 recent error lines each from the journal and the kernel log and counts
    /// kernel I/O errors.
    /// </summary>
    private async Task LogsAsync(Collected into, DateTimeOffset now, CancellationToken stop)
    {
        // -p 3 keeps priority err and above, -b limits to the current boot, and -n 50 takes the
        // newest 50.
        if (await Output("journalctl", stop, "-p", "3", "-b", "--no-pager", "-q", "-o", "short-iso", "-n", "50") is { } journal)
        {
            into.Inventory["journal-errors"] = JsonArrays.ToJsonArray(journal.Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(50).Select(l => (JsonNode)l));
        }
        // dmesg is filtered to error and worse levels; access may be refused, which gives no
        // section.
        if (await Output("dmesg", stop, "--level=err,crit,alert,emerg") is { } kernel)
        {
            var lines = kernel.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            into.Inventory["kernel-errors"] = JsonArrays.ToJsonArray(lines.TakeLast(50).Select(l => (JsonNode)l));
            // Counts every line mentioning an I/O error; the latest such line becomes the finding
            // detail.
            var io = lines.Count(l => l.Contains("I/O error", StringComparison.OrdinalIgnoreCase));
            if (io > 0)
            {
                into.Findings.Add(Unix.Finding("linux.kernel-io-errors", $"The kernel reports {io} I/O errors", "warning", lines.Last(l => l.Contains("I/O error", StringComparison.OrdinalIgnoreCase)), "dmesg", "storage", now, "confirmed"));
            }
        }
        // A host without journald has nothing to say here, and dmesg may be off-limits.
        into.Capabilities.Add(new Capability("logs", into.Inventory.ContainsKey("journal-errors") || into.Inventory.ContainsKey("kernel-errors") ? CapabilityState.Ok : CapabilityState.InsufficientPrivileges, "journalctl"));
    }

    /// <summary>
    /// Browses mDNS with avahi-browse and returns the resolved services, or null when the tool
    /// gives no result.
    /// </summary>
    private async Task<IReadOnlyList<AnnouncedService>?> MdnsAsync(CancellationToken stop)
    {
        // -a browses all types, -r resolves them, -p gives parsable output and -t ends after the
        // cache is dumped; the time limit here is 10 seconds.
        if (await runner.RunAsync("avahi-browse", ["-a", "-r", "-p", "-t"], TimeSpan.FromSeconds(10), stop) is not { } result)
        {
            return null;
        }
        // Resolved rows start with "=" and are ';'-separated: interface, protocol, name, type,
        // domain, host, address, port, text. Rows are grouped by type, name and host; "\032" in
        // names is replaced with a space, and the port comes from the first row of each group.
        var services = new List<AnnouncedService>();
        // Avahi resolves each service once per protocol, so one service appears several
        // times; the rows are grouped and only distinct addresses count.
        services.AddRange(result.Output.Split('\n').Select(l => l.Split(';')).Where(p => p.Length >= 9 && p[0] == "=").GroupBy(p => (p[4], p[3], p[6])).Select(g => new AnnouncedService(g.Key.Item1, g.Key.Item2.Replace("\\032", " "), g.Key.Item3, int.TryParse(g.First()[8], out var port) ? port : 0, [.. g.Select(p => p[7]).Distinct()])));
        // An empty list means the browse ran but found nothing; null means it could not run.
        return services;
    }
}
