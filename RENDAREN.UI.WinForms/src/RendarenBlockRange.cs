namespace RENDAREN.UI.WinForms;

/// <summary>A detected block's extent within its grid: <paramref name="First"/> is the header row and
/// <paramref name="End"/> is one past the last row, whether the end is a cap or simply an abutting block.</summary>
public readonly record struct RendarenBlockRange(int First, int End);
