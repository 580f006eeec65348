/*
 * Four source kinds numbered zero to three; Run is the default.
 */
namespace RENDAREN.Windows.Startup;

public enum StartupSourceKind
{
  Run,
  Run32,
  StartupFolder,
  PackagedTask
}
