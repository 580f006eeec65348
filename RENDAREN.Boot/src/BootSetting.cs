namespace RENDAREN.Boot;

/// <summary>One setting the editor offers for an element of an entry.</summary>
public sealed record BootSetting(uint Type, string Label, SettingKind Kind, string? Hint = null)
{
    public IReadOnlyList<(ulong? Value, string Text)> Choices { get; init; } = [];

    public string? Unit { get; init; }

    public decimal Maximum { get; init; } = uint.MaxValue;

    public ulong Scale { get; init; } = 1;

    public bool ZeroRemoves { get; init; }

    public bool Risky { get; init; }

    public bool OnDefault { get; init; }

    public bool Default { get; init; }
}
