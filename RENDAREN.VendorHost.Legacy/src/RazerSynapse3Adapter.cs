using System;
using System.Collections.Generic;

namespace RENDAREN.VendorHost.Legacy
{
    // Stand-in for the Razer Synapse 3 adapter: Razer Synapse 3 is a host program that is not rebuilt.
    // It loads no vendor plug-ins and so finds no devices (the helper then exits with 3, no matching device).
    internal sealed class RazerSynapse3Adapter : IDisposable
    {
        public RazerSynapse3Adapter(string installPath)
        {
        }

        public void Initialize()
        {
        }

        public IReadOnlyList<VendorDevice> GetDevices()
        {
            return new VendorDevice[0];
        }

        public VendorSurface CreateSurface(VendorDevice device)
        {
            throw new NotSupportedException("Razer Synapse 3 device plug-ins are not available.");
        }

        public void Dispose()
        {
        }
    }
}
