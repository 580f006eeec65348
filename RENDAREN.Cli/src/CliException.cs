namespace RENDAREN.Cli;

/// <summary>
/// A failure that maps to exactly one of the contract's exit codes, with its machine
/// <c>code</c> in the envelope.
/// </summary>
public class CliException(int exitCode, string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public int ExitCode { get; } = exitCode;

    public string Code { get; } = code;

    public static CliException Usage(string message) => new(CliExitCode.Usage, "usage", message);

    public static CliException Unavailable(string message) => new(CliExitCode.Unavailable, "unavailable", message);

    public static CliException PermissionDenied(string message, Exception? inner = null) =>
        new(CliExitCode.Denied, "permission-denied", message, inner);

    public static CliException Unlicensed(string message) => new(78, "unlicensed", message);

    public static CliException Locked(string message) => new(CliExitCode.Denied, "locked", message);

    // A prompt had no answer: nothing was assumed.
    public static CliException InteractionRequired(string message) =>
        new(CliExitCode.InteractionRequired, "interaction-required", message);

    public static CliException Failed(string message, Exception? inner = null) =>
        new(CliExitCode.Failed, "failed", message, inner);
}
