using System.Collections.Generic;

namespace RENDAREN.Management
{
    /// <summary>Everything the issuer application keeps. It is protected under DPAPI
    /// before it is written.</summary>
    public sealed record IssuerData
    {
        public int Schema { get; init; } = 1;
        /// <summary>The key every issued file is signed with.</summary>
        public byte[] SigningKey { get; init; } = System.Array.Empty<byte>();
        /// <summary>The public half, which every certificate that comes back must name.</summary>
        public string PublicKey { get; init; } = "";
        /// <summary>The certificate over <see cref="PublicKey"/>, once it has been received.
        /// Without it no file can be issued.</summary>
        public string? Certificate { get; init; }
        public List<IssuerCustomer> Customers { get; init; } = new();
    }
}
