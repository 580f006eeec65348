/*
 * Unknown is value zero, so an unset SignatureState reads Unknown.
 */
namespace RENDAREN.Windows.Startup;

public enum SignatureState
{
  Unknown,
  Signed,
  NotEmbedded,
  Invalid
}
