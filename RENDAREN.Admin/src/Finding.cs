namespace RENDAREN.Admin;

/// <summary>
/// A comparable check result. The generic evidence string is kept for the classic
/// text report, while the facts keep Events, net, firewall and services comparable.
/// </summary>
public sealed record Finding(
    string Check,
    string State,
    string Evidence,
    string NextStep,
    Dictionary<string, string>? Facts = null,
    DateTime? OccurredAt = null,
    string? Source = null,
    int? EventId = null,
    string? LogName = null,
    List<CheckAction>? Actions = null,
    List<string>? Related = null,
    FindingTarget? Target = null,
    string? TechnicalDetails = null,
    string? RecipeId = null)
{
    /// <summary>Stable diagnosis code; Check remains a localised label and legacy fallback.</summary>
    public string? Code { get; init; }
    /// <summary>When the RENDAREN Service last collected this finding; null for a one-shot scan.</summary>
    public DateTimeOffset? CollectedAt { get; init; }

    public IEnumerable<string> RelatedTools => (Related ?? []).Concat(string.IsNullOrEmpty(LogName) ? [] : ["events"]);

    public string Summary => string.Join(" ", Evidence.Split(['\r','\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
    public string StateText => FindingStates.Text(State);

    public string Time => OccurredAt?.ToLocalTime().ToString("g") ?? "";
}

public static class FindingStates
{
    public const string Ok = "Ok";
    public const string Warning = "Warning";
    public const string Critical = "Critical";
    public const string Error = "Error";
    public const string NotChecked = "NotChecked";
    public const string Notice = "Notice";
    public const string Information = "Information";
    public const string NotApplicable = "NotApplicable";

    private static readonly Dictionary<string, string> keys = new(StringComparer.OrdinalIgnoreCase)
    {
        [Ok] = Ok,
        [Warning] = Warning,
        [Critical] = Critical,
        [Error] = Error,
        [NotChecked] = NotChecked,
        [Notice] = Notice,
        [Information] = Information,
        [NotApplicable] = NotApplicable,
        ["Unauffällig"] = Ok,
        ["Warnung"] = Warning,
        ["Kritisches Ereignis"] = Critical,
        ["Fehlerereignis"] = Error,
        ["Nicht prüfbar"] = NotChecked,
        ["Hinweis"] = Notice,
        ["Nicht zutreffend"] = NotApplicable
    };

    public static string Key(string state) => keys.GetValueOrDefault(state, state);
    public static int Rank(string state) => Key(state) switch { Critical => 0, Warning or Error => 1, NotChecked => 2, Notice => 3, Information => 4, _ => 5 };
    public static string Text(string state) => Strings.ResourceManager.GetString("State_" + Key(state)) ?? state;
}
