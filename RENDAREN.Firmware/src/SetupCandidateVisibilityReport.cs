namespace RENDAREN.Firmware;

/// <summary>One photographed question's original and candidate-derived visibility.</summary>
internal sealed record SetupCandidateVisibilityRow(
    string Menu,
    string Prompt,
    ushort? QuestionId,
    string OriginalVisibility,
    string CandidateVisibility,
    string Evidence);

/// <summary>Counts of question suppressions changed by the candidate question value.</summary>
internal sealed record SetupCandidateVisibilityReport(
    int InitiallyUnknown,
    int CandidateResolved,
    int StillUnknown,
    int PossiblyVisible,
    int PossiblySuppressed,
    int PossiblyInactive,
    int CandidateQuestionValues,
    SetupCandidateVisibilityRow[] PhotoQuestions);
