namespace RENDAREN.Windows.Startup;

/// <summary>
/// One thing that starts when Windows starts.
/// </summary>
/// <remarks>
/// Read-only, and faithful rather than corrective - a command quoted as written, a path that may not
/// exist, an entry that is currently disabled.
/// </remarks>
public sealed record StartupEntry(
    StartupSource Source,
    string Name,
    string DisplayName,
    string Command,
    string TargetPath,
    bool TargetExists,
    StartupState State,
    DateTime? DisabledAtUtc,
    string Publisher,
    SignatureState Signature)
{
    /// <summary>
    /// The fact the recovery ledger holds this entry's value under.
    /// </summary>
    public const string ObjectKind = "startup.entry";

    /// <summary>
    /// Where the autostart is in the system, for quoting back to the user - a registry path rather than a
    /// filesystem one where it is a registry entry.
    /// </summary>
    public string Location { get; init; }

    /// <summary>
    /// The error code a check of the Authenticode signature was left at, where checking it succeeded at
    /// all but did not reach a verdict.
    /// </summary>
    public uint? SignatureError { get; init; }

    /// <summary>
    /// Whether the signature carries a certificate at all, which a digest-level check cannot distinguish -
    /// a catalog member reports exactly as a certificate-based signature does.
    /// </summary>
    public bool HasCertificate { get; init; }

    /// <summary>
    /// The registered package's application user model id, where this is a packaged task and the
    /// catalog still holds an application under that package family.
    /// </summary>
    public string ApplicationName { get; init; }

    /// <summary>
    /// Whether this entry runs at logon.
    /// </summary>
    public bool Enabled => State is StartupState.Enabled or StartupState.PolicyEnabled;

    /// <summary>
    /// Whether this is currently disabled and can be switched back on.
    /// </summary>
    public bool CanEnable => State is StartupState.Disabled;

    /// <summary>
    /// Whether this is currently enabled and can be switched off.
    /// </summary>
    public bool CanDisable => State is StartupState.Enabled;

    /// <summary>
    /// Whether this can be removed at all - every source but a packaged task, which is removed by
    /// uninstalling its program rather than from here.
    /// </summary>
    public bool CanRemove => Source.Kind is not StartupSourceKind.PackagedTask;

    /// <summary>
    /// Which entry this is, across every source it could have come from - stable from one call to the
    /// next, and the thing entries are matched on when the set is read again later, since the same entry
    /// name may appear in more than one place.
    /// </summary>
    public string Key => KeyOf(Source, Name);

    /// <summary>
    /// The key an entry is named by: its source's id and its name, separated by a bar.
    /// </summary>
    public static string KeyOf(StartupSource source, string name) => $"{source.Id}|{name}";

    /// <summary>
    /// Parse a key <see cref="KeyOf"/> produced back into its source and name.
    /// </summary>
    public static bool TryParseKey(
        string? key,
        out StartupSource source,
        out string name)
    {
        name = "";
        var separator = key?.IndexOf('|') ?? -1;
        if (separator <= 0 || !StartupSource.TryParse(key![..separator], out source))
        {
            source = default;
            return false;
        }

        name = key[(separator + 1)..];
        return name.Length > 0;
    }
}

/// <summary>
/// How long something took to start, and by how much it held up Windows.
/// </summary>
/// <remarks>
/// The degradation is kept alongside the duration it came from rather than combined with it, and may be
/// missing.
/// </remarks>
public sealed record StartupDelay(
    string Path,
    DateTime StartedAtUtc,
    long DurationMilliseconds,
    long? DegradationMilliseconds,
    long? RecordId);
