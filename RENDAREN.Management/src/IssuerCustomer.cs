using System;
using RENDAREN.Wire;

namespace RENDAREN.Management
{
    /// <summary>One customer the issuer can identify and produce license files for.</summary>
    public sealed record IssuerCustomer
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public ManagementContact Contact { get; init; } = new(null, null, null);
        public int UnlockMinutes { get; init; } = 30;
        public string[] LockedModules { get; init; } = Array.Empty<string>();
        public string[] LockedTools { get; init; } = Array.Empty<string>();
        public string[] FreeWrites { get; init; } = Array.Empty<string>();
        /// <summary>Increases with every file issued to this customer.</summary>
        public long Generation { get; init; }
        /// <summary>The activation password the wrapping key is derived from.</summary>
        public string ActivationPassword { get; init; } = "";
        public byte[] WrappingKey { get; init; } = Array.Empty<byte>();
        public byte[] WrappingSalt { get; init; } = Array.Empty<byte>();
        public int WrappingIterations { get; init; }
        public byte[] IssuerSecret { get; init; } = Array.Empty<byte>();
        public byte[] AdministratorSecret { get; init; } = Array.Empty<byte>();

        public byte[] Secret(ManagementRole role) =>
            role == ManagementRole.Issuer ? IssuerSecret : AdministratorSecret;
    }
}
