using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENDAREN.Server.Protocol;

/// <summary>
/// One observation. A probe reports what it SAW; it does not declare a conclusion — that is the
/// Cove Engine's job (principle: the truth-bearing parts of a report are verifiable and get
/// machine-checked, so probes keep them structured rather than prose).
///
/// • State  — what the finding is about. e.g. for captive_portal: "detected" | "none" | "authenticated".
/// • Severity — how the engine/UI should weight it: "info" | "warning" | "critical".
/// • Detail — one human sentence (shown in the report; never parsed by the engine).
/// • Evidence — the raw observations that support State (SSID, gateway URL, SOAP action names …).
/// • Source — which tool produced it, so results are attributable.
/// </summary>
public sealed record Finding(
    string Id,
    string Title,
    string State,
    string Severity = "info",
    string? Detail = null,
    IReadOnlyList<string>? Evidence = null,
    DateTimeOffset? ObservedAt = null,
    string? Source = null);

// ───────────────────────────── Shared inventory shapes ─────────────────────────────
//
// Every probe speaks ONE vocabulary (see DESIGN.md): peers, network scope, link facts. Endpoint
// + detail were left stringly-typed in every probe and the engine had to guess what "portId" or
// "serial" meant per protocol — these are the agreed, fully-typed replacements. Field semantics:
//
//   Endpoint.Self         — this IS the probing device (full local facts), not a discovered peer
//   Endpoint.ChassisId    — stable chassis identity: LLDP chassisId (MAC form) | FDB/ARP mac
//   Endpoint.PortId       — port identity on the device: LLDP portId (ifIndex/ifName/etc.)
//   Endpoint.Serial       — chassis serial only when unambiguously a hardware number;
//                           transient service tags (e.g. Dell-5 'ST####') go in spare.service_tag
//   NetworkScope          — which interface/subnet/VLAN the observation belongs to
//   LinkFacts             — the link's facts: speed/duplex/signal/mtu, every field optional
//
// Conventions: MAC addresses lowercase colon-separated (`aa:bb:cc:dd:ee:ff`); IPs dotted/canonical;
// speeds in Mbps; signal in dBm; counts as plain integers. Additions are backward-compatible
// (new optional fields only) — the protocol is stable, not frozen.

/// <summary>An endpoint observed by a probe, or the probing device itself (Self = true).</summary>
public sealed record Endpoint(
    bool Self = false,
    string? ChassisId = null,        // stable chassis identity — MAC form (aa:bb:cc:dd:ee:ff)
    string? PortId = null,           // port identity on the endpoint (LLDP portId: ifIndex/ifName/…)
    string? PortDescription = null,  // human port label (LLDP port description / ifDescr / ifAlias)
    string? Mac = null,              // MAC reached through the endpoint (FDB probes — siblings/pass-through)
    IReadOnlyList<string>? Addresses = null,  // management/known IPs, canonical text
    string? Name = null,             // hostname / sysName / advertised name
    string? Serial = null,           // chassis serial — only when unambiguous
    string? Model = null,            // hardware model (platform, sysObjectID-resolved name …)
    string? Vendor = null);          // vendor string (mDNS _device-info, SNMP enterprise …)

/// <summary>Where on the host an observation was made.</summary>
public sealed record NetworkScope(
    string? Interface = null,        // interface/adapter name (eth0, wlan0, ens32, Ethernet 4 …)
    string? Subnet = null,           // subnet in CIDR (10.0.0.0/24)
    int? Vlan = null);

/// <summary>A link's facts. Every field optional — a probe fills what the platform exposes.</summary>
public sealed record LinkFacts(
    long? SpeedMbps = null,          // negotiated link speed, Mbps (1000 | 10000 | 2500 …)
    bool? FullDuplex = null,         // null = unknown, not false
    int? SignalDbm = null,           // wireless receive signal (dBm)
    int? SignalPercent = null,       // wireless quality (%)
    int? Mtu = null);
