namespace RENDAREN.Windows.Startup;

/// <summary>A row's identity and state as values, so it can still be used after the list it came from has
/// rebuilt.</summary>
public sealed record StartupSnapshot(string Key, string Name, StartupSourceKind Source, StartupState State,
                                     string Command, string? TargetPath)
{
    public static StartupSnapshot Of(StartupEntry entry) => new(entry.Key, entry.DisplayName,
        entry.Source.Kind, entry.State, entry.Command, entry.TargetPath);
}
