namespace RENDAREN.Server.Protocol;

/// <summary>How far a capability or task ability could be used on the host (kebab-case on the wire).</summary>
public enum CapabilityState
{
    Ok,
    Collected,
    Complete,
    Ready,
    Degraded,
    Skipped,
    NotApplicable,
    NotInstalled,
    Unsupported,
    Unavailable,
    InsufficientPrivileges,
    NoPermission,
    Denied,
    NotAllowed,
    Failed,
    Broken,
}
