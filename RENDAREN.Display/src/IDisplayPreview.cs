namespace RENDAREN.Display;

/// <summary>The boundary between a display job and the guarded preview worker.</summary>
public interface IDisplayPreview : System.IAsyncDisposable
{
    /// <summary>Worker evidence for the previewed candidate. The caller shows it and ends the
    /// session through <see cref="DecideAsync"/>.</summary>
    GuardReply Preview { get; }

    /// <summary>The worker outcome.</summary>
    Task<GuardReply> Completion { get; }

    /// <summary>
    /// Keeps the previewed graph or restores the captured one, and waits for the outcome.
    /// </summary>
    Task<GuardReply> DecideAsync(bool keep);
}
