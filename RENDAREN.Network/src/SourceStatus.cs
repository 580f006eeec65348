/*
 * Immutable status record for one source; Fraction is optional and defaults to null.
 */
namespace RENDAREN.Network;

public sealed record SourceStatus(string Id, string Title, SourceState State, string Detail, double? Fraction = null);
