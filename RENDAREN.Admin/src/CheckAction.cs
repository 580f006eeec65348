using System.Text.RegularExpressions;

namespace RENDAREN.Admin;

/// <summary>
/// One assessment command a check page declares: its id, the label of its button, the function it
/// runs, its fixed arguments, the inputs it needs, whether it needs administrator rights, and an
/// optional confirmation text. Any declared input whose name ends in "Credential" is asked for with
/// the credential dialog.
/// </summary>
public sealed partial record CheckAction(
    string Id,
    string Label,
    string Function,
    Dictionary<string, string>? Arguments = null,
    string[]? Inputs = null,
    bool RequiresAdmin = false,
    string? Confirm = null)
{
    /// <summary>Whether the action needs an account at all: any declared Input that ends in
    /// "Credential" — on purpose the whole suffix, not an exact name, so an OAuth2-client input is
    /// recognized the same way the plain account one is.</summary>
    public bool NeedsCredential => CredentialInputs.Any();

    /// <summary>Every declared Input recognized as credential-dialog kind: any identifier-shaped
    /// name ending in "Credential".</summary>
    public IEnumerable<string> CredentialInputs =>
        (Inputs ?? []).Where(i => i.EndsWith("Credential", StringComparison.Ordinal) && IdentifierPattern().IsMatch(i));

    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]*$")]
    private static partial Regex IdentifierPattern();
}
