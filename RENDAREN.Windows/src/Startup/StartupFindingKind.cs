/*
 * Seven finding kinds; MissingFile is zero and so the default.
 */
namespace RENDAREN.Windows.Startup;

public enum StartupFindingKind
{
  MissingFile,
  Orphan,
  DuplicateCommand,
  Signature,
  UnknownState,
  Added,
  Reenabled
}
