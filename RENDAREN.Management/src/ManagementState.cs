using System;
using System.Collections.Generic;
using System.Numerics;
using System.Security.Cryptography;

namespace RENDAREN.Management
{
    /// <summary>
    /// The stored management state: the last accepted policy, its issuer, the keys, and the
    /// unlock attempts' counters.
    /// </summary>
    public sealed record ManagementState
    {
        public int Schema { get; init; } = ManagementProtocol.StateSchema;
        public ManagementPolicy Policy { get; init; } = new();

        public string IssuerName { get; init; } = "";

        public ManagementIssuerKind IssuerKind { get; init; } = ManagementIssuerKind.Untrusted;

        public byte[] WrappingKey { get; init; } = [];

        public string WrappingKeyId { get; init; } = "";

        public List<ManagementKeyState> Keys { get; init; } = [];

        public int Failures { get; init; }

        public DateTimeOffset? RetryAfterUtc { get; init; }
    }

    public sealed record ManagementKeyState(ManagementRole Role, byte[] Secret, long LastStep);
}
