/*
 * One tool a module offers, with category, glyph and optional PNG icon.
 */
namespace RENDAREN.Contracts;

public sealed record ModuleTool(
    string Id,
    string Name,
    string Category,
    string Description,
    string Glyph,
    byte[]? IconPng = null);
