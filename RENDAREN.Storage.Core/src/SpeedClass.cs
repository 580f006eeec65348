namespace RENDAREN.Storage;

/// <summary>
/// Eine Geschwindigkeitsklasse mit Namen, Kurzform und Richtwerten für sequenzielles
/// und zufälliges Lesen und Schreiben.
/// </summary>
public sealed record SpeedClass(
    string Name, string Short,
    double SequentialRead, double SequentialWrite,
    double RandomRead, double RandomWrite);
