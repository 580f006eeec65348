namespace RENDAREN.Boot;

/// <summary>How serious a finding is.</summary>
public enum FindingLevel
{
    Info,
    Notice,
    Problem
}
