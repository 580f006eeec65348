/*
 * Pairs a UPnP service type with the URI used to control it.
 */
namespace RENDAREN.Network;

public sealed record UpnpService(string Type, Uri Control);
