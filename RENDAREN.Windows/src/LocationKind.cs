/*
 * Names three kinds of location: List, Namespace and Cpl.
 */
namespace RENDAREN.Windows;

internal enum LocationKind
{
  List,
  Namespace,
  Cpl
}
