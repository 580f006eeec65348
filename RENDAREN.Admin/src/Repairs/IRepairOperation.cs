namespace RENDAREN.Admin.Repairs;

/// <summary>A generic verified repair/rollback operation for one repair kind.</summary>
public interface IRepairOperation
{
    string Kind { get; }
    string Target { get; }
    string Request { get; }
    bool Reversible { get; }

    string Capture();
    void Apply();
    void Restore(string before, string expectedAfter);
    bool IsApplied(string before, string actualAfter);
    bool IsRestored(string before);
}
