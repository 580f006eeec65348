/*
 * Holds one vendor device's identity as read-only values set once in the constructor, and builds a
 * text key from vendor id, product id and either the serial number or the handle.
 */
using System;

namespace RENDAREN.VendorHost.Legacy
{
    internal sealed class VendorDevice
    {
        public VendorDevice(
            uint vendorId,
            uint productId,
            string serialNumber,
            long handle,
            uint layout,
            string name,
            object nativeDevice)
        {
            VendorId = vendorId;
            ProductId = productId;
            SerialNumber = serialNumber;
            Handle = handle;
            Layout = layout;
            Name = name;
            NativeDevice = nativeDevice;
        }

        public uint VendorId { get; }
        public uint ProductId { get; }
        public string SerialNumber { get; }
        public long Handle { get; }
        public uint Layout { get; }
        public string Name { get; }
        public object NativeDevice { get; }

        public string StableKey
        {
            get
            {
                // A null, blank or any-case "UNKNOWN" serial counts as absent.
                if (string.IsNullOrWhiteSpace(SerialNumber) ||
                    SerialNumber.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
                {
                    // Vendor 0x46D, product 0xC52B and handle 255 give "046D:C52B:FF"; X4 pads to
                    // four hex digits but never truncates.
                    return string.Format("{0:X4}:{1:X4}:{2:X}", VendorId, ProductId, Handle);
                }

                return string.Format("{0:X4}:{1:X4}:{2}", VendorId, ProductId, SerialNumber);
            }
        }
    }
}
