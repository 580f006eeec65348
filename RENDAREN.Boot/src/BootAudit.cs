namespace RENDAREN.Boot;

public sealed record BootFinding(FindingLevel Level, string Text,
    string? Source = null)
{
    /// <summary>Stabiler Schlüssel eines Befunds — die Ursache, sonst Quelle,
    /// sonst Meldung. Befunde mit gemeinsamer <see cref="Cause"/> teilen sich
    /// denselben Schlüssel.</summary>
    public string Key => Cause ?? Source ?? Text;

    /// <summary>Gemeinsame Ursache, auf die mehrere Befunde blicken können.</summary>
    public string? Cause { get; init; }

    /// <summary>Was beim Anwenden wiederherzustellen ist, wo es sich anbieten
    /// lässt.</summary>
    public BootRepair? Repair { get; init; }
}

/// <summary>Hergang und Reparatur eines einzelnen Mangels: was der Mangel tut
/// und wie er zu beheben ist.</summary>
/// <param name="Apply">Die Heilung in ihrer schmalsten Form: eine Überschreibung.</param>
/// <param name="Command">Der Hergang als Befehl, für die Anzeige.</param>
/// <param name="Risky">Ein Hergang, der den Weg zurück verbrauchen kann.</param>
public sealed record BootRepair(string Title, string Explanation,
    Action<BcdSession>? Apply = null, string? Command = null, bool Risky = false)
{
    /// <summary>Mehrere gleichwertige Heilungen für wählbare Ziele;
    /// <see cref="BootRepairOption"/> liefert je Ziel ein Angebot.</summary>
    public IReadOnlyList<BootRepairOption>? Options { get; init; }
}

/// <summary>Eine wählbare Form derselben Heilung.</summary>
/// <param name="Apply">Die Überschreibung in dieser Form.</param>
public sealed record BootRepairOption(string Text, Action<BcdSession> Apply);
