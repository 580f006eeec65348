/*
 * Declares the exported profile record with its schema, origin and monitors.
 */
namespace RENDAREN.Display;
public sealed record DisplayProfile(int SchemaVersion, DateTimeOffset ExportedAt, string Origin, bool RemoteSession, IReadOnlyList<ProfileMonitor> Monitors);
