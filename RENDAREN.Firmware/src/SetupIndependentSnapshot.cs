/*
 * Records hold a machine snapshot's identity, BIOS version and capture time, with each signal's
 * source, property, status and value.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace RENDAREN.Firmware;

internal sealed record SetupIndependentSignal(string Provider, string Namespace, string ClassName, string Property, string Status, string Value, string Detail);
internal sealed record SetupIndependentSnapshot(string Manufacturer, string Model, string BiosVersion, string CapturedUtc, SetupIndependentSignal[] Signals);
