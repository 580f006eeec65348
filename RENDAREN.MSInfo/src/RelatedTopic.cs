using System;

namespace RENDAREN.MSInfo;

/// <summary>
/// A link to a related tool, identified by its tool id, with an optional
/// command, arguments and a module it depends on.
/// </summary>
public sealed record RelatedTopic(
    string Label,
    string ToolId,
    string? Command = null,
    string? Arguments = null,
    string? RequiredModuleId = null)
{
    /// <summary>True when the topic can be displayed — module present or
    /// no module gate.</summary>
    public bool IsAvailable(Func<string, bool> hasModule)
        => RequiredModuleId is null || (hasModule is not null && hasModule(RequiredModuleId));
}
