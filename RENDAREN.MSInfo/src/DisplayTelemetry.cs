/*
 * Attaches GPU sensor readings to each display adapter in a snapshot. When no single sensor device
 * can be tied to an adapter, its telemetry is left null and an error message is added.
 * CaptureAsync opens a session, which captures hardware and then calls Associate, or Unavailable
 * on failure. Associate pairs adapters with GPU devices first by normalized Plug and Play
 * identifier, then by normalized name, and Map turns each paired device into a telemetry record.
 * CleanErrors strips this class's own messages first, so repeated captures replace them rather
 * than pile them up.
 */
using RENDAREN.Hardware;

namespace RENDAREN.MSInfo;

/// <summary>
/// Adds one conservative vendor-telemetry snapshot to a display adapter
/// inventory. The result never turns missing or ambiguous sensors into zero.
/// </summary>
public static class DisplayTelemetry
{
    /// <summary>
    /// Builds a session for this one call and disposes it on return, so the sensor provider is
    /// created and closed on every call.
    /// </summary>
    public static async Task<DisplaySnapshot> CaptureAsync(
        DisplaySnapshot snapshot,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        await using var session = new DisplayTelemetrySession();
        return await session.CaptureAsync(snapshot, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears every adapter's telemetry and appends the same reason to each. CleanErrors first
    /// drops earlier "GPU telemetry unavailable" messages, and Distinct keeps the new reason from
    /// appearing twice.
    /// </summary>
    internal static DisplaySnapshot Unavailable(DisplaySnapshot snapshot, string reason) =>
        snapshot with
        {
            Adapters = snapshot.Adapters
                .Select(adapter => adapter with
                {
                    Telemetry = null,
                    Errors = CleanErrors(adapter.Errors).Append(reason).Distinct(StringComparer.Ordinal).ToArray()
                })
                .ToArray()
        };

    /// <summary>
    /// Drops the prefixed unavailable messages and the two exact messages this class writes,
    /// compared ordinally; all other errors keep their order.
    /// </summary>
    private static IReadOnlyList<string> CleanErrors(IReadOnlyList<string> errors) =>
        errors.Where(error =>
            !error.StartsWith("GPU telemetry unavailable: ", StringComparison.Ordinal) &&
            error != "RENDAREN.Hardware is not included in this build." &&
            error != "GPU sensors were not unambiguously associated with this adapter.")
            .ToArray();

    internal static DisplaySnapshot Associate(DisplaySnapshot snapshot, HardwareSnapshot hardware)
    {
        // Walks the whole device tree, children included, and keeps only devices of the three GPU
        // types.
        var gpuDevices = Flatten(hardware.Devices)
            .Where(device => device.Type is "GpuNvidia" or "GpuAmd" or "GpuIntel")
            .ToArray();
        // Holds GPU devices claimed by the identifier pass, so the name pass cannot hand the same
        // device to a second adapter.
        var usedGpuIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matches = new Dictionary<string, (HardwareDevice Device, string Reason)>(StringComparer.OrdinalIgnoreCase);

        foreach (var adapter in snapshot.Adapters)
        {
            // Adapters with a blank identifier are skipped here and can only match by name.
            var pnp = NormalizePnpId(adapter.PnpDeviceId);
            if (pnp is null) continue;
            var exact = gpuDevices.Where(device => string.Equals(NormalizePnpId(device.PnpDeviceId), pnp, StringComparison.OrdinalIgnoreCase)).ToArray();
            var samePnpAdapters = snapshot.Adapters.Count(other =>
                string.Equals(NormalizePnpId(other.PnpDeviceId), pnp, StringComparison.OrdinalIgnoreCase));
            // Pairs only when exactly one GPU device and exactly one adapter carry this
            // identifier; two adapters sharing it, or two sensor devices, leave the pairing to the
            // name pass.
            if (exact.Length == 1 && samePnpAdapters == 1)
            {
                matches.Add(adapter.Id, (exact[0], "Exact Plug and Play instance identifier"));
                usedGpuIds.Add(exact[0].Id);
            }
        }

        foreach (var adapter in snapshot.Adapters)
        {
            if (matches.ContainsKey(adapter.Id)) continue;
            var name = NormalizeName(adapter.Name);
            // The normalized name must be nonempty and unique across all adapters. Two identical
            // cards share a name and are never paired this way.
            if (name.Length == 0 ||
                snapshot.Adapters.Count(other => NormalizeName(other.Name) == name) != 1)
                continue;
            var candidates = gpuDevices.Where(device => NormalizeName(device.Name) == name).ToArray();
            // Exactly one GPU device must have the name, and it must not already be claimed.
            if (candidates.Length != 1 || usedGpuIds.Contains(candidates[0].Id)) continue;

            var adapterPnp = NormalizePnpId(adapter.PnpDeviceId);
            var gpuPnp = NormalizePnpId(candidates[0].PnpDeviceId);
            // Accepts the pair when either side lacks an identifier or both identifiers agree; for
            // example, adapter PCI\A against device PCI\B is refused even though the names match.
            if (adapterPnp is null || gpuPnp is null || string.Equals(adapterPnp, gpuPnp, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(adapter.Id, (candidates[0], "Unique normalized name in both adapter and GPU-sensor inventories"));
                usedGpuIds.Add(candidates[0].Id);
            }
        }

        return snapshot with
        {
            Adapters = snapshot.Adapters
                .Select(adapter =>
                {
                    // Unpaired adapters get null telemetry and the association message after their
                    // old telemetry messages are cleaned.
                    if (!matches.TryGetValue(adapter.Id, out var match))
                    {
                        return adapter with
                        {
                            Telemetry = null,
                            Errors = CleanErrors(adapter.Errors).Append(
                                "GPU sensors were not unambiguously associated with this adapter.").ToArray()
                        };
                    }
                    // Paired adapters take the hardware capture time and lose any earlier
                    // telemetry messages.
                    return adapter with
                    {
                        Telemetry = Map(match.Device, hardware.CapturedAt, match.Reason),
                        Errors = CleanErrors(adapter.Errors)
                    };
                })
                .ToArray()
        };
    }

    private static DisplayGpuTelemetry Map(HardwareDevice device, DateTimeOffset time, string association)
    {
        // Gathers sensors from the device and all its subdevices; Finite turns NaN or infinite
        // values into null, so a bad reading is absent rather than zero.
        var readings = Flatten([device])
            .SelectMany(part => part.Sensors)
            .Select(sensor => new DisplayGpuSensor(sensor.Id, sensor.Name, sensor.Type,
                Finite(sensor.Value), SensorUnit(sensor.Type)) { Min = Finite(sensor.Min), Max = Finite(sensor.Max) })
            .ToArray();
        // Negative readings become null instead of being passed through.
        static double? NonNegative(double? value) => value is >= 0 ? value : null;
        // Converts MiB to bytes, rejecting negatives and values that would overflow ulong; for
        // example, 8192 MiB becomes 8589934592 bytes.
        static ulong? MemoryBytes(double? mib) => mib is >= 0 and <= ulong.MaxValue / (1024d * 1024d)
            ? (ulong)Math.Round(mib.Value * 1024d * 1024d) : null;
        // Tries each alias in order and returns the first one that has exactly one non-null sensor
        // of the given type. An alias matching two sensors is skipped for the next alias, and the
        // result is null when none qualify.
        double? Value(string type, params string[] names)
        {
            foreach (var name in names)
            {
                var matches = readings.Where(sensor =>
                    sensor.Type == type && string.Equals(sensor.Name, name, StringComparison.OrdinalIgnoreCase) && sensor.Value is not null).ToArray();
                if (matches.Length == 1) return matches[0].Value;
            }
            return null;
        }
        var package = NonNegative(Value("Power", "GPU Package"));
        var board = NonNegative(Value("Power", "GPU Board Power", "GPU Board"));
        // The source text stays empty when no board sensor exists; PowerSensorName later checks it
        // for "NVML".
        var boardSource = board is null ? "" : "LibreHardwareMonitor explicit board-power sensor (W)";
        // For NVIDIA devices only, the package reading stands in for board power when no board
        // sensor exists.
        if (board is null && package is not null && device.Type == "GpuNvidia")
        {
            board = package;
            boardSource = "LibreHardwareMonitor NVIDIA GPU Package / NVML device power usage (W)";
        }
        var chip = NonNegative(Value("Power", "GPU Core", "GPU Power"));
        // Accepts Fan sensors named "GPU" or starting with "GPU Fan". FanRpm is set only when
        // exactly one qualifies, so a two-fan card reports null.
        var fans = readings.Where(sensor => sensor.Type is "Fan" && sensor.Value is >= 0 &&
            (sensor.Name.Equals("GPU", StringComparison.OrdinalIgnoreCase) ||
             sensor.Name.StartsWith("GPU Fan", StringComparison.OrdinalIgnoreCase))).ToArray();
        // Duty values must lie between 0 and 100, and like fans they are reported only when
        // exactly one sensor qualifies.
        var duties = readings.Where(sensor => sensor.Type is "Control" && sensor.Value is >= 0 and <= 100 &&
            (sensor.Name.Equals("GPU", StringComparison.OrdinalIgnoreCase) ||
             sensor.Name.StartsWith("GPU Fan", StringComparison.OrdinalIgnoreCase))).ToArray();
        // Temperatures are not filtered by NonNegative, so readings below zero pass through.
        // PowerSensorName follows the first available of board, package and chip power, and
        // reports "GPU Package" for the NVIDIA fallback.
        return new DisplayGpuTelemetry(time, device.Id, device.Name, association)
        {
            PnpDeviceId = device.PnpDeviceId,
            CoreTemperatureCelsius = Value("Temperature", "GPU Core"),
            HotSpotTemperatureCelsius = Value("Temperature", "GPU Hot Spot", "GPU Hotspot"),
            VideoMemoryUsedBytes = MemoryBytes(Value("SmallData", "GPU Memory Used", "D3D Dedicated Memory Used")),
            VideoMemoryTotalBytes = MemoryBytes(Value("SmallData", "GPU Memory Total", "D3D Dedicated Memory Total")),
            CoreClockMHz = NonNegative(Value("Clock", "GPU Core")),
            MemoryClockMHz = NonNegative(Value("Clock", "GPU Memory")),
            FanRpm = fans.Length == 1 ? fans[0].Value : null,
            FanDutyPercent = duties.Length == 1 ? duties[0].Value : null,
            BoardPowerWatts = board,
            PackagePowerWatts = package,
            ChipPowerWatts = chip,
            PowerSensorName = board is not null && boardSource.Contains("NVML", StringComparison.Ordinal) ? "GPU Package"
                : board is not null ? readings.First(sensor => sensor.Type is "Power" && sensor.Name is "GPU Board Power" or "GPU Board").Name
                : package is not null ? "GPU Package"
                : chip is not null ? readings.First(sensor => sensor.Type is "Power" && sensor.Name is "GPU Core" or "GPU Power").Name
                : "",
            BoardPowerSource = boardSource,
            Sensors = readings
        };
    }

    /// <summary>
    /// Recursive depth-first walk that yields each parent before its children.
    /// </summary>
    private static IEnumerable<HardwareDevice> Flatten(IEnumerable<HardwareDevice> devices)
    {
        foreach (var device in devices)
        {
            yield return device;
            foreach (var child in Flatten(device.Children)) yield return child;
        }
    }

    /// <summary>
    /// Reduces an interface path and an instance identifier to one comparable form. For example,
    /// "\\?\PCI#X#1&amp;2#{braced GUID}" becomes "PCI\X\1&amp;2".
    /// </summary>
    internal static string? NormalizePnpId(string? id)
    {
        // Blank input returns null, which callers treat as having no identifier.
        if (string.IsNullOrWhiteSpace(id)) return null;
        var value = id.Trim();
        if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) value = value[4..];
        var interfaceGuid = value.LastIndexOf("#{", StringComparison.Ordinal);
        // The trailing "#{...}" is removed only when it ends the string and parses as a GUID; any
        // other suffix is kept.
        if (interfaceGuid >= 0 && value.EndsWith('}') &&
            Guid.TryParse(value.AsSpan(interfaceGuid + 1), out _))
            value = value[..interfaceGuid];
        // Turning '#' into '\' makes interface-path segments line up with instance-identifier
        // segments.
        return value.Replace('#', '\\');
    }

    /// <summary>
    /// Removes trademark marks, collapses whitespace runs to single spaces and uppercases; for
    /// example, "Foo(R)  Bar  9" becomes "FOO BAR 9".
    /// </summary>
    private static string NormalizeName(string name)
    {
        var withoutTrademarks = name
            .Replace("(R)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("(TM)", "", StringComparison.OrdinalIgnoreCase)
            .Replace("®", "")
            .Replace("™", "");
        var builder = new System.Text.StringBuilder(withoutTrademarks.Length);
        var pendingSpace = false;
        foreach (var ch in withoutTrademarks.Trim())
        {
            if (char.IsWhiteSpace(ch))
            {
                // A space is queued only after visible text, so no leading space is ever added.
                pendingSpace = builder.Length > 0;
                continue;
            }
            if (pendingSpace) builder.Append(' ');
            builder.Append(char.ToUpperInvariant(ch));
            pendingSpace = false;
        }
        return builder.ToString();
    }

    private static double? Finite(float? value) =>
        value is { } number && float.IsFinite(number) ? number : null;

    /// <summary>
    /// Maps a sensor type to its display unit; unknown types get an empty string.
    /// </summary>
    private static string SensorUnit(string type) => type switch
    {
        "Temperature" => "\u00b0C",
        "Clock" => "MHz",
        "Power" => "W",
        "Fan" => "RPM",
        "Level" or "Control" or "Load" or "Humidity" => "%",
        "SmallData" => "MiB",
        "Data" => "GiB",
        "Voltage" => "V",
        "Current" => "A",
        "Throughput" => "B/s",
        "Frequency" => "Hz",
        "Energy" => "mWh",
        "Flow" => "L/h",
        "TimeSpan" => "s",
        "Timing" => "ns",
        "Noise" => "dBA",
        "Conductivity" => "\u00b5S/cm",
        "Factor" => "1",
        _ => ""
    };
}
