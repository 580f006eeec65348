/*
 * Three changes; Enable is value zero and therefore the default.
 */
namespace RENDAREN.Windows.Startup;

public enum StartupChange
{
  Enable,
  Disable,
  Remove
}
