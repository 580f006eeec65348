/*
 * Eight states; Enabled is zero, so an unset value reads Enabled, not Unknown.
 */
namespace RENDAREN.Windows.Startup;

public enum StartupState
{
  Enabled,
  Disabled,
  ApprovalWithoutItem,
  PolicyEnabled,
  PolicyDisabled,
  Unknown,
  DefaultEnabled,
  DefaultDisabled
}
