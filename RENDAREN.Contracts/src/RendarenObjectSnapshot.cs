/*
 * Result of inspecting an object: its reference, property values and relations.
 */
using System.Collections.Generic;

namespace RENDAREN.Contracts;

public sealed record RendarenObjectSnapshot(
    RendarenObjectReference Reference,
    IReadOnlyList<RendarenObjectProperty> Properties,
    IReadOnlyList<RendarenObjectRelation> Relations);
