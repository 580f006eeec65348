namespace RENDAREN.Boot;

/// <summary>What changed between two stores.</summary>
public enum DiffKind
{
    OnlyHere,
    OnlyThere,
    ElementAdded,
    ElementRemoved,
    ElementChanged
}

/// <summary>How serious a finding is.</summary>
public enum FindingLevel
{
    Info,
    Notice,
    Problem
}
