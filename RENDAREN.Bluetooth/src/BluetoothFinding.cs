/*
 * Pairs a finding's level with the text it shows.
 */
namespace RENDAREN.Bluetooth;

public sealed record BluetoothFinding(FindingLevel Level, string Text);
