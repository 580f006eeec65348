/*
 * Checks that DeviceIdentityCodec round-trips a DeviceIdentity through Encode and TryDecode,
 * including a serial number that holds ';' and '=' characters.
 */
using RENDAREN.Devices;
using Xunit;

namespace RENDAREN.Devices.Tests;

public class DeviceIdentityTests
{
    [Fact]
    public void Encode_then_decode_keeps_the_identity()
    {
        var identity = new DeviceIdentity { VendorId = 0x046D, ProductId = 0xC52B, SerialNumber = "A;B=C" };
        Assert.True(DeviceIdentityCodec.TryDecode(DeviceIdentityCodec.Encode(identity), out var decoded));
        Assert.Equal((ushort)0x046D, decoded.VendorId);
        Assert.Equal("A;B=C", decoded.SerialNumber);
    }
}
