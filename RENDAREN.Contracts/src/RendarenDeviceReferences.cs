/*
 * Maps device identities to and from generic object references, with DeviceIdentityCodec storing
 * the identity as the Id under the device kind.
 */
using RENDAREN.Devices;

namespace RENDAREN.Contracts;

public static class RendarenDeviceReferences
{
    public static RendarenObjectReference Create(
        DeviceIdentity identity,
        string name,
        string source)
    {
        return new RendarenObjectReference(
            RendarenObjectKinds.Device,
            DeviceIdentityCodec.Encode(identity),
            name,
            source);
    }

    public static bool TryRead(
        RendarenObjectReference reference,
        out DeviceIdentity identity)
    {
        // Set first because an out parameter needs a value on every path, including null or
        // non-device references, which skip decoding.
        identity = new DeviceIdentity(null);
        return reference is not null
            && reference.Type == RendarenObjectKinds.Device
            && DeviceIdentityCodec.TryDecode(reference.Id, out identity);
    }
}
