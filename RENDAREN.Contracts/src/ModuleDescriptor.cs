/*
 * Identifies a module by id, display name and version, compared by value.
 */
namespace RENDAREN.Contracts;

public sealed record ModuleDescriptor(string Id, string Name, Version Version);
