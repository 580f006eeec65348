/*
 * Reports a failed change within a batch, keeping the applied count and the failing change.
 */
namespace RENDAREN.Boot;

public sealed class BcdApplyException(int applied, int total, BcdChange failed, Exception inner)
    : Exception(string.Format(Strings.Apply_FailedAt, applied + 1, total, inner.Message), inner)
{
    /// <summary>
    /// The message shows Applied + 1 as the failing position; 2 applied of 5 shows 3.
    /// </summary>
    public int Applied { get; } = applied;
    public BcdChange Failed { get; } = failed;
}
