using System.IO;
using System.Security.Principal;
using System.Text.Json;

namespace RENDAREN.Cli;

/// <summary>
/// Appends one structured record per forced action to the operator-owned audit file:
/// the envelope names an override, but the per-user file is what preserves it after
/// the run.
/// </summary>
public sealed class CliAudit(string tool, string command, Action<string> warn, string? path = null)
{
    private readonly string path = path ?? DefaultPath;

    /// <summary>The per-user audit file under the local application data folder.</summary>
    public static string DefaultPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "cli-audit.log");

    /// <summary>
    /// Writes the record and returns it for the result. The file is a convenience log:
    /// when it cannot be written the operator is told and the forced action still
    /// happened, which the returned record also shows.
    /// </summary>
    internal CliOverride Record(OverridePermit permit, string? warning)
    {
        var record = new CliOverride(DateTimeOffset.UtcNow, tool, command,
            permit.Code, permit.Target, Identity());
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.AppendAllText(path, JsonSerializer.Serialize(
                new { record, warning }, CliJson.Options) + Environment.NewLine);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            warn(string.Format(Strings.Force_NotLogged, e.Message));
        }

        return record;
    }

    private static string Identity()
    {
        using var windows = WindowsIdentity.GetCurrent();
        return windows.Name;
    }
}
