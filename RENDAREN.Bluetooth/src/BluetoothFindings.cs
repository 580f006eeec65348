/*
 * Turns adapter, paired-device and nearby-advertiser data into lists of findings, each a level
 * (Problem, Notice or Info) with localized text. ForAdapter, ForDevice and ForObservation each
 * build their own list, and all three share the battery, source, range and problem-code helpers,
 * so the same value gets the same wording and level wherever it appears. Callers pass the current
 * time into the device and observation checks, so one call judges every age and trend against a
 * single instant. The class is static, and its only shared state is constants.
 */
namespace RENDAREN.Bluetooth;

/// <summary>Warnings, regardless of which panel found them.</summary>
public static class BluetoothFindings
{
    /// <summary>Not seeing the radio means Windows could not read it, which is itself worth knowing.</summary>
    public static IReadOnlyList<BluetoothFinding> ForAdapter(BluetoothAdapterInfo? adapter, string? error = null)
    {
        // A null adapter ends the check with one Problem. The error tells apart "no radio found"
        // from "radio could not be read".
        if (adapter is null)
        {
            return [new BluetoothFinding(FindingLevel.Problem, error is null ? Strings.Finding_NoAdapter : Strings.Finding_AdapterReadFailed)];
        }

        var findings = new List<BluetoothFinding>();
        // With an adapter in hand, an error only adds a Notice about a partial read, and the
        // remaining checks still run on whatever was read.
        if (error is not null)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Notice, Strings.Finding_PartialRead));
        }

        // Only Off and Disabled produce findings; every other state adds nothing.
        switch (adapter.State)
        {
            case BluetoothRadioState.Off:
                findings.Add(new BluetoothFinding(FindingLevel.Notice, Strings.Finding_RadioOff));
                break;
            case BluetoothRadioState.Disabled:
                findings.Add(new BluetoothFinding(FindingLevel.Problem, Strings.Finding_RadioDisabled));
                break;
        }

        // The pattern matches only when Device is non-null and its ProblemCode is non-zero. The
        // message falls back to the adapter's name when the device has none.
        if (adapter.Device is { ProblemCode: not 0 } device)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Problem,
                string.Format(Strings.Finding_ProblemCode, device.Name ?? adapter.Name, device.ProblemCode, ProblemText(device.ProblemCode))));
        }

        // Comparing with false means an unknown (null) Low Energy support adds nothing.
        if (adapter.LowEnergySupported == false)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Notice, Strings.Finding_NoLowEnergy));
        }

        // The version line appears only when SpecVersion maps the LMP number. A manufacturer code
        // with no short name prints as four hex digits, so code 15 gives "0x000F", and a missing
        // code gives "?".
        if (BluetoothAdapterInfo.SpecVersion(adapter.LmpVersion) is { } spec)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Info, string.Format(Strings.Finding_Version, spec, adapter.LmpVersion,
                adapter.ChipManufacturer is { } code ? BluetoothNumbers.ShortCompanyName(code) ?? $"0x{code:X4}" : "?")));
        }

        return findings;
    }

    /// <summary>Problems, battery, pairing and connection state of one device.</summary>
    public static IReadOnlyList<BluetoothFinding> ForDevice(BluetoothDeviceEntry device, DateTime now)
    {
        var findings = new List<BluetoothFinding>();

        // Functions that are not present are skipped even when they carry a problem code.
        foreach (var function in device.Functions.Where(function => function.ProblemCode != 0 && function.Present))
        {
            findings.Add(new BluetoothFinding(FindingLevel.Problem,
                string.Format(Strings.Finding_ProblemCode, function.Name ?? function.InstanceId, function.ProblemCode, ProblemText(function.ProblemCode))));
        }

        // Last-known battery values never raise battery warnings.
        if (device.Battery is { } battery && !device.BatteryIsLastKnown)
        {
            if (BatteryFinding(battery, SourceText(device.BatterySource)) is { } batteryFinding)
            {
                findings.Add(batteryFinding);

                // This runs only when BatteryFinding returned something. For example, an unpaired
                // device at 15% gets a low-battery Notice plus a Notice about pairing on a low
                // battery.
                if (!device.IsPaired && battery <= BatteryLow)
                {
                    findings.Add(new BluetoothFinding(FindingLevel.Notice, Strings.Finding_PairingBattery));
                }
            }
        }

        // Unpaired devices return early, so connection and last-seen findings apply only to paired
        // ones.
        if (!device.IsPaired)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Info, device.CanPair == false ? Strings.Finding_NotPairable : Strings.Finding_NotPaired));

            // A Classic device without an LE twin gets the "after pairing" text. Any other device
            // gets the query text.
            if (device.Battery is null)
            {
                findings.Add(new BluetoothFinding(FindingLevel.Info,
                    device.Transport == BluetoothTransport.Classic && device.LeTwin is null
                        ? Strings.Finding_BatteryAfterPairing
                        : Strings.Finding_BatteryQuery));
            }

            if (device.SignalStrength is { } rssi)
            {
                findings.Add(new BluetoothFinding(FindingLevel.Info, RangeText(BleDistance.Estimate(rssi), rssi)));
            }

            return findings;
        }

        // Connected is checked first. Otherwise the device is reported as unused when it was last
        // seen more than Unused ago, and otherwise as not connected.
        if (device.IsConnected)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Info,
                device.Battery is { } percent ? string.Format(Strings.Finding_ConnectedBattery, percent) : Strings.Finding_Connected));
        }
        else if (device.LastSeen is { } seen && now.ToUniversalTime() - seen > Unused)
        {
            // The gap is measured from the UTC form of now, so LastSeen must be UTC. The int cast
            // truncates, so 95.8 days reads as 95.
            findings.Add(new BluetoothFinding(FindingLevel.Notice, string.Format(Strings.Finding_Unused, seen.ToLocalTime(), (int)(now.ToUniversalTime() - seen).TotalDays)));
        }
        else
        {
            findings.Add(new BluetoothFinding(FindingLevel.Info,
                device.LastSeen is { } s ? string.Format(Strings.Finding_NotConnectedSeen, s.ToLocalTime()) : Strings.Finding_NotConnected));
        }

        return findings;
    }

    /// <summary>Range, battery, pairing and address of a nearby advertiser, paired or not.</summary>
    public static IReadOnlyList<BluetoothFinding> ForObservation(BleObservation observation, DateTime now)
    {
        var findings = new List<BluetoothFinding>();
        var data = observation.Data;

        // A lost observation reports only its age in whole seconds. A range line appears only when
        // both distance and RSSI are available.
        if (observation.IsLost(now))
        {
            findings.Add(new BluetoothFinding(FindingLevel.Notice, string.Format(Strings.Finding_Lost, (int)(now - observation.LastSeen).TotalSeconds)));
        }
        else if (observation.Distance(now) is { } distance && observation.Rssi(now) is { } rssi)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Info, RangeText(distance, rssi) + TrendText(observation.Trend(now))));
        }

        // A battery finding appears only at 20% or below.
        if (observation.Battery is { } battery && BatteryFinding(battery, SourceText(observation.BatterySource)) is { } batteryFinding)
        {
            findings.Add(batteryFinding);
        }

        if (observation.PairedName is { } name)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Info, string.Format(Strings.Finding_PairedHere, name)));
        }

        // Shifting the address right by 46 keeps its two highest bits. When that value is 3, no
        // random-address finding is added.
        if (observation.AddressType == BleAddressType.Random && BleObservation.RandomKind(observation.Address) is { } random && observation.Address >> 46 != 3)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Info, string.Format(Strings.Finding_RandomAddress, random)));
        }

        // Each protocol string becomes its own Info finding, word for word.
        foreach (var protocol in data.Protocols)
        {
            findings.Add(new BluetoothFinding(FindingLevel.Info, protocol));
        }

        return findings;
    }

    /// <summary>
    /// Both thresholds are inclusive, because BatteryFinding compares with &lt;=.
    /// </summary>
    public const int BatteryLow = 20;
    public const int BatteryCritical = 10;

    /// <summary>
    /// The critical arm must come first, because anything at or below 10 is also at or below 20. So
    /// 10 gives a Problem, 11 to 20 give a Notice, and 21 and above give null.
    /// </summary>
    public static BluetoothFinding? BatteryFinding(int percent, string? source) => percent switch
    {
        <= BatteryCritical => new BluetoothFinding(FindingLevel.Problem, string.Format(Strings.Finding_BatteryCritical, percent, source)),
        <= BatteryLow => new BluetoothFinding(FindingLevel.Notice, string.Format(Strings.Finding_BatteryLow, percent, source)),
        _ => null
    };

    /// <summary>Where a number came from, because they mean different things.</summary>
    public static string SourceText(string? source) => source switch
    {
        "GATT" or "GATT cache" => Strings.Battery_FromGatt,
        "Windows" => Strings.Battery_FromWindows,
        "query" => Strings.Battery_Queried,
        null => "",
        _ => source
    };

    /// <summary>
    /// The format receives the range name, the distance text, the RSSI rounded to a whole number,
    /// the 1 m reference and the reference source text.
    /// </summary>
    public static string RangeText(BleDistance distance, double rssi)
        => string.Format(Strings.Finding_Range, RangeName(distance.Range), DistanceText(distance.Meters), Math.Round(rssi), distance.ReferenceAt1m, ReferenceText(distance.Source));

    /// <summary>
    /// Any range outside the three known ones is shown as unknown.
    /// </summary>
    public static string RangeName(BleRange range) => range switch
    {
        BleRange.Near => Strings.Range_Near,
        BleRange.Medium => Strings.Range_Medium,
        BleRange.Far => Strings.Range_Far,
        _ => Strings.Range_Unknown
    };

    /// <summary>
    /// For example, 1.46 gives "1.5 m", 2 gives "2 m", 7.6 gives "8 m", 20 gives "20 m" and 20.1
    /// gives "&gt; 20 m".
    /// </summary>
    public static string DistanceText(double meters) => meters switch
    {
        < 2 => $"{meters:0.0} m",
        <= 20 => $"{meters:0} m",
        _ => "> 20 m"
    };

    /// <summary>
    /// Any source other than iBeacon, Eddystone or TxPower is described as assumed.
    /// </summary>
    public static string ReferenceText(BleReferenceSource source) => source switch
    {
        BleReferenceSource.IBeacon => Strings.Reference_IBeacon,
        BleReferenceSource.Eddystone => Strings.Reference_Eddystone,
        BleReferenceSource.TxPower => Strings.Reference_TxPower,
        _ => Strings.Reference_Assumed
    };

    /// <summary>
    /// The leading space lets the trend be appended directly to the range text. A steady or unknown
    /// trend adds nothing.
    /// </summary>
    public static string TrendText(BleTrend trend) => trend switch
    {
        BleTrend.Approaching => " " + Strings.Trend_Approaching,
        BleTrend.Receding => " " + Strings.Trend_Receding,
        _ => ""
    };

    /// <summary>
    /// The comparison is strict, so a device seen exactly 90 days ago is not yet reported as
    /// unused.
    /// </summary>
    public static readonly TimeSpan Unused = TimeSpan.FromDays(90);

    /// <summary>A short explanation of a Device Manager problem code.</summary>
    public static string ProblemText(int code) => code switch
    {
        1 or 18 => Strings.Problem_Reinstall,
        10 => Strings.Problem_CannotStart,
        22 => Strings.Problem_Disabled,
        24 => Strings.Problem_NotPresent,
        28 => Strings.Problem_NoDriver,
        31 => Strings.Problem_NotWorking,
        43 => Strings.Problem_Stopped,
        45 => Strings.Problem_Disconnected,
        _ => Strings.Problem_Other
    };
}
