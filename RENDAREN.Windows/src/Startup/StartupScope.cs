/*
 * Two scopes, User and Machine; User is the default zero value.
 */
namespace RENDAREN.Windows.Startup;

public enum StartupScope
{
  User,
  Machine
}
