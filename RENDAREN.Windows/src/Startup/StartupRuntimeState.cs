/*
 * Five runtime states; Running is zero, so an unset value reads Running, not Unknown.
 */
namespace RENDAREN.Windows.Startup;

public enum StartupRuntimeState
{
  Running,
  AppRunning,
  OtherSession,
  NotRunning,
  Unknown
}
