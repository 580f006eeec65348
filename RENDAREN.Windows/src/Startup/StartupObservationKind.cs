/*
 * Four observation kinds, Added through Command, numbered zero to three.
 */
namespace RENDAREN.Windows.Startup;

public enum StartupObservationKind
{
  Added,
  Removed,
  State,
  Command
}
