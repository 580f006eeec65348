/*
 * Defines how certain a check result is and the integer exit codes the process returns.
 */
namespace RENDAREN.Cli;

/// <summary>Степень достоверности результата проверки.</summary>
public enum CliEvidence {
  Confirmed = 0,
  Suspected = 1,
  Unsupported = 2,
  Unavailable = 3,
  PermissionDenied = 4,
  Skipped = 5,
  Stale = 6,
  Failed = 7,
  Present = 8,
  Incomplete = 9,
  // The words the tool parts use for the same states.
  Verified = Confirmed,
  /// <summary>
  /// Aliases share the underlying number, so Live == Confirmed is true and formatting such a value
  /// may print any name with that number.
  /// </summary>
  Live = Confirmed,
  Observed = Confirmed,
  Collected = Confirmed,
  Native = Confirmed,
  Succeeded = Confirmed,
  /// <summary>
  /// Local maps to Present, not Confirmed.
  /// </summary>
  Local = Present,
  Partial = Incomplete,
  Missing = Unavailable,
  AccessDenied = PermissionDenied,
  NotApplicable = Skipped,
}

/// <summary>Коды завершения процесса.</summary>
public static class CliExitCode {
  public const int Success = 0;
  public const int Failed = 1;
  public const int Usage = 2;
  public const int InteractionRequired = 3;
  public const int Unavailable = 4;
  public const int TimedOut = 5;
  public const int Cancelled = 6;
  public const int Denied = 78;
}
