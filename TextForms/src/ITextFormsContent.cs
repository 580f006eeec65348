namespace TextForms;

/// <summary>
/// Optional single-cell rendering source for child controls and non-Text content resources.
/// </summary>
public interface ITextFormsContent
{
    string TerminalText { get; }
}
