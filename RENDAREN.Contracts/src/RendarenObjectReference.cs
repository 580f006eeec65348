/*
 * Identifies an object by Type and Id and formats it as a URI.
 */
using System;

namespace RENDAREN.Contracts;

public sealed record RendarenObjectReference(
    string Type,
    string Id,
    string Name,
    string Source)
{
    public string ToRendarenUri()
    {
        // Escaping keeps a slash inside an Id in one segment, so a/b becomes a%2Fb.
        return "rendaren://object/" + Uri.EscapeDataString(Type) + "/" + Uri.EscapeDataString(Id);
    }
}
