/*
 * Immutable message that carries a single public key string.
 */
namespace RENDAREN.Server.Protocol;

public sealed record KeyRotation(string PublicKey);
