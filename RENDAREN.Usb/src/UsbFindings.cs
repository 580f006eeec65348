using System.Collections.Generic;
using System.Linq;
using RENDAREN.Usb.Resources;

namespace RENDAREN.Usb
{
    /// <summary>
    /// What RENDAREN.Usb can say about a node *beyond* what Windows reports: plain-language findings the
    /// tree shows under a selected node, and the small tags it marks devices with. Two rules shape
    /// everything here:
    ///
    ///   - Observations, not opinions. Take "fell back to USB 2.0", not "your hub is the problem":
    ///     for each sentence, ask whether the user could check it themselves in Device Manager.
    ///     Non-obvious ones carry their source, so every line answers "says who?".
    ///
    ///   - One level of detail. A tag holds a word and nothing else, and each finding is one short
    ///     line per real fact.
    /// </summary>
    public static class UsbFindings
    {
        /// <summary>Findings about a node, worst first.</summary>
        public static IReadOnlyList<UsbFinding> For(UsbNode node)
        {
            var findings = new List<UsbFinding>();

            if (node.IsUnwired)
            {
                return new[] { new UsbFinding(FindingLevel.Info, Strings.Finding_Unwired,
                    FindingConfidence.Inferred, Strings.Source_HubAndPnp) };
            }

            if (node.Status is { } status && StatusText(status) is { } text)
            {
                findings.Add(new UsbFinding(FindingLevel.Problem, text, FindingConfidence.Reported));
            }
            if (node.ProblemCode != 0)
            {
                findings.Add(new UsbFinding(FindingLevel.Problem,
                    string.Format(Strings.Finding_ProblemCode, node.ProblemCode, ProblemText(node.ProblemCode)),
                    FindingConfidence.Reported));
            }

            // An empty socket's only finding is the companion port that shares it, when that one is in use.
            if (node.Kind == UsbNodeKind.FreePort)
            {
                UsbNode companion = node.Companion ?? node.Parent?.Children.FirstOrDefault(
                    c => c.Port == node.CompanionPort);
                if (companion is { Kind: not UsbNodeKind.FreePort, Port: { } cport })
                {
                    findings.Add(new UsbFinding(FindingLevel.Info, string.Format(
                        Strings.Finding_CompanionUsed, cport, companion.Name),
                        FindingConfidence.Derived, Strings.Source_Topology));
                }
                return findings;
            }

            // Say whether the controller belongs to USB4 or Thunderbolt, and to which host.
            if (node.ThunderboltHost is { } host)
            {
                findings.Add(new UsbFinding(FindingLevel.Info, node.TunnelBadge == "USB4"
                        ? string.Format(Strings.Finding_Usb4Part, host)
                        : string.Format(Strings.Finding_ThunderboltPart, host),
                    FindingConfidence.Reported));
            }

            // An external controller (a dock), and the Thunderbolt host it sits behind when known.
            if (node.IsExternalController)
                findings.Add(new UsbFinding(FindingLevel.Info, node.BehindThunderbolt is { } xHost
                        ? string.Format(Strings.Finding_ExternalBehind, xHost) : Strings.Finding_External,
                    FindingConfidence.Derived, Strings.Source_PciTopology));

            // Each alternate mode with its state: active, failed or inactive.
            foreach (UsbAltMode mode in node.Capabilities?.AltModes ?? [])
            {
                findings.Add(mode.State switch
                {
                    AltModeState.Active => new UsbFinding(FindingLevel.Info,
                        string.Format(Strings.Finding_AltModeActive, mode.Name), FindingConfidence.Reported),
                    AltModeState.Error or AltModeState.Failed => new UsbFinding(FindingLevel.Notice,
                        string.Format(Strings.Finding_AltModeFailed, mode.Name), FindingConfidence.Reported),
                    _ => new UsbFinding(FindingLevel.Info,
                        string.Format(Strings.Finding_AltModeInactive, mode.Name), FindingConfidence.Reported),
                });
            }

            // Power headroom: what a bus-powered hub and the devices on it declare, compared with the
            // budget of a USB 3 (900 mA) or USB 2 (500 mA) hub.
            if (PowerFinding(node) is { } power)
            {
                findings.Add(power);
            }

            // Internal devices: the evidence that marks them as internal.
            if (node.InternalEvidence is { Count: > 0 } ie)
            {
                findings.Add(new UsbFinding(FindingLevel.Info,
                    string.Format(Strings.Finding_Internal, string.Join("; ", ie)),
                    FindingConfidence.Derived, Strings.Source_FirmwareAndPnp));
            }

            if (node.Kind is not (UsbNodeKind.Device or UsbNodeKind.InternalDevice) || node.Speed == UsbSpeed.Unknown)
                return findings;

            // Connection speed, for attached devices. A SuperSpeed-capable device running at USB 2
            // speed or slower gets a notice naming the likeliest cause: the cable, a USB 2 hub or a
            // USB 2 port.
            bool deviceSuperSpeed = node.DeviceSuperSpeedCapable == true
                || node.UsbVersion >= 0x0300;
            if ((node.Kind == UsbNodeKind.Device && node.Speed <= UsbSpeed.High) && deviceSuperSpeed)
            {
                var hub = node.UpstreamHub;
                string speed = SpeedText(node.Speed);
                if (node.PortSupportsUsb3 == true || node.CompanionPort != null)
                {
                    findings.Add(new UsbFinding(FindingLevel.Notice,
                        string.Format(Strings.Finding_SlowCable, speed),
                        FindingConfidence.Inferred, Strings.Source_LinkCapabilities));
                }
                else if (hub is { Kind: UsbNodeKind.Hub, HubKind: "USB 2" })
                {
                    findings.Add(new UsbFinding(FindingLevel.Notice,
                        string.Format(Strings.Finding_SlowHub, hub.Name, speed), FindingConfidence.Reported));
                }
                else if (node.PortSupportsUsb3 == false)
                {
                    findings.Add(new UsbFinding(FindingLevel.Notice,
                        string.Format(Strings.Finding_SlowPort, speed), FindingConfidence.Reported));
                }
                else
                {
                    findings.Add(new UsbFinding(FindingLevel.Notice,
                        string.Format(Strings.Finding_Slow, speed), FindingConfidence.Reported));
                }
            }
            else
            {
                // A SuperSpeed Plus capable device running at plain SuperSpeed says so instead of the
                // plain speed line.
                if (node.Speed == UsbSpeed.Super && node.DeviceSuperSpeedPlusCapable == true)
                {
                    findings.Add(new UsbFinding(FindingLevel.Info, Strings.Finding_NoSuperSpeedPlus,
                        FindingConfidence.Reported));
                }
                else if (node.Status is { } s && s != UsbConnectionStatus.Connected)
                {
                    // A device in a bad way gets no "connected" line — the reported status above
                    // already says what state it's in.
                }
                else
                {
                    findings.Add(new UsbFinding(FindingLevel.Info, node.UsbVersion is { } v
                            ? string.Format(Strings.Finding_ConnectedVersion, SpeedText(node.Speed), VersionText(v))
                            : string.Format(Strings.Finding_Connected, SpeedText(node.Speed)),
                        FindingConfidence.Reported));
                }
            }

            return findings;
        }

        /// <summary>The badges worth attaching to a node. <paramref name="portUsb3"/> is whether the
        /// port it hangs off can run at USB 3 speeds, which some SuperSpeed devices won't say
        /// themselves.</summary>
        public static IReadOnlyList<UsbBadge> Badges(UsbNode node, bool? portUsb3 = null)
        {
            var badges = new List<UsbBadge>();

            if (node.Kind == UsbNodeKind.RootHub)
            {
                if (node.ThunderboltHost is { } host)
                {
                    badges.Add(node.TunnelBadge == "USB4"
                        ? new UsbBadge("USB4", string.Format(Strings.Badge_Usb4Controller, host))
                        : new UsbBadge("TB", string.Format(Strings.Badge_ThunderboltController, host)));
                }
                if (node.IsExternalController)
                {
                    badges.Add(new UsbBadge("Dock", Strings.Badge_Dock));
                }
                return badges;
            }

            UsbCapabilities? caps = node.Capabilities;
            if (caps?.SuperSpeedPlusGbps is { } gbps)
                badges.Add(new UsbBadge($"SS+ {gbps}", string.Format(Strings.Badge_SuperSpeedPlus, gbps)));
            else if (caps?.SuperSpeed == true || node.DeviceSuperSpeedCapable == true)
                badges.Add(new UsbBadge("SS", Strings.Badge_SuperSpeedDevice));
            else if (portUsb3 == true)
                badges.Add(new UsbBadge("SS", Strings.Badge_SuperSpeedPort));

            if (caps?.PowerDelivery == true)
                badges.Add(new UsbBadge("PD", Strings.Badge_PowerDelivery));

            // The badge reads the tag; the detail line that follows names the mode.
            foreach (UsbAltMode mode in caps?.AltModes ?? [])
            {
                string tag = mode.Svid switch { UsbAltMode.Thunderbolt => "TB", UsbAltMode.DisplayPort => "DP", _ => mode.Name };
                badges.Add(new UsbBadge(tag, string.Format(Strings.Badge_AltMode, mode.Name, mode.StateText),
                    mode.State is AltModeState.Error or AltModeState.Failed));
            }

            // A port on a root hub (its own or its companion's) whose controller sits behind
            // USB4/Thunderbolt carries that controller's marker, unless a badge already says so or the
            // tunnel is integrated and the port isn't USB-C.
            UsbNode? bus = new[] { node, node.Companion }
                .Where(p => p?.Parent?.Kind == UsbNodeKind.RootHub)
                .Select(p => p!.Controller!)
                .FirstOrDefault(c => c?.ThunderboltHost != null);
            bool usbC = node.TypeC == true || node.Companion?.TypeC == true;
            if (bus?.ThunderboltHost is { } busHost
                && !badges.Any(b => b.Text is "TB" or "USB4")
                && (!bus.TunnelIntegrated || usbC))
            {
                badges.Add(bus.TunnelBadge == "USB4"
                    ? new UsbBadge("USB4", string.Format(Strings.Badge_Usb4Socket, busHost))
                    : new UsbBadge("TB", string.Format(Strings.Badge_ThunderboltSocket, busHost)));
            }

            return badges;
        }

        /// <summary>The hub's power-headroom finding, or null when it isn't a bus-powered hub.</summary>
        private static UsbFinding? PowerFinding(UsbNode hub)
        {
            if (hub is not { Kind: UsbNodeKind.Hub, SelfPowered: false } || hub.IsUsb2Half)
                return null;
            var devices = new UsbNode[] { hub, hub.OtherHalf }.OfType<UsbNode>()
                .SelectMany(h => h.Children)
                .Where(c => c.Kind is UsbNodeKind.Device or UsbNodeKind.InternalDevice
                    && c.SelfPowered != true && c.MaxPowerMilliamps > 0)
                .ToList();
            int ownDeclared = new UsbNode[] { hub, hub.OtherHalf }.OfType<UsbNode>()
                .Max(h => h.MaxPowerMilliamps ?? 0);
            int declared = ownDeclared + devices.Sum(d => d.MaxPowerMilliamps!.Value);
            int capacity = new UsbNode[] { hub, hub.OtherHalf }.OfType<UsbNode>()
                .Any(h => h.Speed >= UsbSpeed.Super) ? 900 : 500;
            string names = string.Join(", ", devices.Select(d => $"{d.Name} {d.MaxPowerMilliamps} mA"));
            if (declared <= capacity)
                return new UsbFinding(FindingLevel.Info,
                    string.Format(Strings.Finding_Power, declared, capacity), FindingConfidence.Derived, Strings.Source_UsbDescriptors);
            return new UsbFinding(FindingLevel.Notice,
                string.Format(capacity == 900 ? Strings.Finding_PowerOverUsb3 : Strings.Finding_PowerOverUsb2,
                    declared, ownDeclared, capacity, names.Length > 0 ? ", " + names : ""), FindingConfidence.Derived, Strings.Source_UsbDescriptors);
        }

        public static string SpeedText(UsbSpeed speed) => speed switch
        {
            UsbSpeed.Low => Strings.Speed_Low,
            UsbSpeed.Full => Strings.Speed_Full,
            UsbSpeed.High => Strings.Speed_High,
            UsbSpeed.Super => Strings.Speed_Super,
            UsbSpeed.SuperPlus => Strings.Speed_SuperPlus,
            _ => Strings.Speed_Unknown,
        };

        /// <summary>bcdUSB as a dotted version: 0x0210 → "2.1".</summary>
        public static string VersionText(ushort bcd) =>
            $"{bcd >> 8 & 0xFF:X}.{bcd >> 4 & 0xF:X}";

        private static string? StatusText(UsbConnectionStatus status) => status switch
        {
            UsbConnectionStatus.FailedEnumeration => Strings.Status_FailedEnumeration,
            UsbConnectionStatus.GeneralFailure => Strings.Status_GeneralFailure,
            UsbConnectionStatus.Overcurrent => Strings.Status_Overcurrent,
            UsbConnectionStatus.NotEnoughPower => Strings.Status_NotEnoughPower,
            UsbConnectionStatus.NotEnoughBandwidth => Strings.Status_NotEnoughBandwidth,
            UsbConnectionStatus.HubNestedTooDeeply => Strings.Status_HubNestedTooDeeply,
            UsbConnectionStatus.InLegacyHub => Strings.Status_InLegacyHub,
            UsbConnectionStatus.Enumerating => Strings.Status_Enumerating,
            UsbConnectionStatus.Reset => Strings.Status_Reset,
            _ => null, // Connected / None say nothing abnormal
        };

        /// <summary>The CM_PROB_* codes that get their own text.</summary>
        private static string? ProblemText(int code) => code switch
        {
            1 => Strings.Problem_1,
            10 => Strings.Problem_10,
            18 => Strings.Problem_18,
            22 => Strings.Problem_22,
            24 => Strings.Problem_24,
            28 => Strings.Problem_28,
            31 => Strings.Problem_31,
            39 => Strings.Problem_39,
            43 => Strings.Problem_43,
            45 => Strings.Problem_45,
            52 => Strings.Problem_52,
            _ => Strings.Problem_Other,
        };
    }
}
