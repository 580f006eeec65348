using System.Text.Json;
namespace RENDAREN.Display;

public sealed record ProfileMonitor(string Id, string DeviceName, string Name, string ConnectionIdentity, int X, int Y, int Width, int Height, int Hertz, int BitsPerPixel, int Rotation, bool Primary);

/// <summary>Display profiles: the current or planned layout as a JSON file, and back into a change for the guard.</summary>
public static class DisplayProfiles
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static DisplayProfile Capture(DisplayState state, MonitorEdit[]? planned) =>
        new(1, DateTimeOffset.Now, planned is null ? "current" : "planned", state.Reason == "Remote",
            state.Monitors.Select(m => (m, e: planned?.SingleOrDefault(e => e.Id == m.Id) ?? MonitorEdit.From(m)))
                .Select(p => new ProfileMonitor(p.m.Id, p.m.DeviceName, p.m.Name, p.m.ConnectionIdentity, p.e.X, p.e.Y, p.e.Width, p.e.Height, p.e.Hertz, p.e.BitsPerPixel, p.e.Rotation, p.e.Primary))
                .ToArray());

    public static string Serialize(DisplayProfile profile) => JsonSerializer.Serialize(profile, Options);

    public static DisplayProfile Deserialize(string json) =>
        JsonSerializer.Deserialize<DisplayProfile>(json) is { SchemaVersion: 1, Monitors: not null } profile
            ? profile : throw new InvalidDataException("Not a display profile.");

    /// <summary>Writes the profile; an existing file is replaced only when <paramref name="overwrite"/> is set.</summary>
    public static void Save(string path, DisplayProfile profile, bool overwrite)
    {
        using var file = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);
        using var writer = new StreamWriter(file, new System.Text.UTF8Encoding(false));
        writer.Write(Serialize(profile));
    }

    public static DisplayProfile Load(string path) => Deserialize(File.ReadAllText(path));

    /// <summary>The profile as a change of <paramref name="current"/>: each monitor is matched by its connection, else by its id.</summary>
    public static DisplayChange ToChange(DisplayProfile profile, DisplayState current, string expectedFingerprint) =>
        new(expectedFingerprint, profile.Monitors.Select(p =>
            new MonitorEdit(current.Monitors.FirstOrDefault(m => p.ConnectionIdentity != "" && m.ConnectionIdentity == p.ConnectionIdentity)?.Id ?? p.Id,
                p.X, p.Y, p.Width, p.Height, p.Hertz, p.BitsPerPixel, p.Rotation, p.Primary)).ToArray());
}
