namespace RENDAREN.Windows.Startup;

/// <summary>
/// Whose autostart an entry is run from.
/// </summary>
public enum StartupScope
{
    /// <summary>
    /// The account being managed.
    /// </summary>
    User,

    /// <summary>
    /// This computer - shared by every account.
    /// </summary>
    Machine
}

/// <summary>
/// How an entry is launched.
/// </summary>
public enum StartupSourceKind
{
    /// <summary>
    /// The scope's own <c>Run</c> key.
    /// </summary>
    Run,

    /// <summary>
    /// Entries for 32-bit programs on a 64-bit machine, which Windows keeps under the 32-bit view of the
    /// <c>Run</c> key rather than the 64-bit one.
    /// </summary>
    Run32,

    /// <summary>
    /// The Startup folder.
    /// </summary>
    StartupFolder,

    /// <summary>
    /// A task declared by a packaged program, which is removed by uninstalling that program rather than
    /// from here.
    /// </summary>
    PackagedTask,
}

/// <summary>
/// Who starts, and from where.
/// </summary>
/// <remarks>
/// Three of the six locations in <see cref="All"/> are per-account and three per computer.
/// </remarks>
public readonly record struct StartupSource(StartupScope Scope, StartupSourceKind Kind)
{
    /// <summary>
    /// A stable, lower-case name for this source.
    /// </summary>
    public string Id => $"{Scope}.{Kind}".ToLowerInvariant();

    /// <summary>
    /// Parse a source out of <see cref="Id"/>, case-insensitively.
    /// </summary>
    public static bool TryParse(string? id, out StartupSource source)
    {
        source = default;
        var parts = (id ?? "").Split('.');
        if (parts.Length != 2 || !Enum.TryParse(parts[0], true, out StartupScope scope)
            || !Enum.TryParse(parts[1], true, out StartupSourceKind kind)
            || !Enum.IsDefined(scope) || !Enum.IsDefined(kind))
        {
            return false;
        }

        source = new(scope, kind);
        return true;
    }

    /// <summary>
    /// Every registry and folder source, for a scan of everything.
    /// </summary>
    public static IReadOnlyList<StartupSource> All { get; } =
    [
        new(StartupScope.User, StartupSourceKind.Run),
        new(StartupScope.User, StartupSourceKind.Run32),
        new(StartupScope.User, StartupSourceKind.StartupFolder),
        new(StartupScope.Machine, StartupSourceKind.Run),
        new(StartupScope.Machine, StartupSourceKind.Run32),
        new(StartupScope.Machine, StartupSourceKind.StartupFolder),
    ];
}
