/*
 * Records for a display layout: monitors with position, size, refresh rate and modes, a snapshot
 * of them with a writability flag and optional reason, and an edit record built from a monitor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace RENDAREN.Display;

public sealed record DisplayMonitor(
    string Id,
    string DeviceName,
    string Name,
    int Number,
    int X,
    int Y,
    int Width,
    int Height,
    double Hertz,
    int BitsPerPixel,
    int Rotation,
    bool Primary,
    int ScalePercent,
    IReadOnlyList<DisplayMode> Modes,
    int CloneCount = 1,
    int? BitsPerChannel = null,
    bool? Hdr = null,
    string ConnectionIdentity = "")
{
    public Rectangle Bounds => new(X, Y, Width, Height);
}

public sealed record DisplayState(IReadOnlyList<DisplayMonitor> Monitors, bool Writable, string? Reason = null)
{
    /// <summary>
    /// Monitors are sorted by Id first, so list order does not change the hash; Name, Number,
    /// ScalePercent, Modes, BitsPerChannel and Hdr are left out, so changing only those keeps the
    /// same fingerprint.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(";", Monitors.OrderBy(m => m.Id, StringComparer.Ordinal).Select(m => FormattableString.Invariant($"{m.Id}|{m.DeviceName}|{m.ConnectionIdentity}|{m.X},{m.Y},{m.Width},{m.Height}|{m.Hertz:R}|{m.BitsPerPixel}|{m.Rotation}|{m.Primary}|{m.CloneCount}"))))));
}

public sealed record MonitorEdit(string Id, int X, int Y, int Width, int Height, int Hertz, int BitsPerPixel, int Rotation, bool Primary, double? ExactHertz = null)
{
    public Rectangle Bounds => new(X, Y, Width, Height);

    /// <summary>
    /// Hertz is rounded to the nearest integer with banker's rounding, so 59.94 becomes 60 and 60.5
    /// becomes 60; ExactHertz stays null.
    /// </summary>
    public static MonitorEdit From(DisplayMonitor monitor) =>
        new(monitor.Id, monitor.X, monitor.Y, monitor.Width, monitor.Height, (int)Math.Round(monitor.Hertz), monitor.BitsPerPixel, monitor.Rotation, monitor.Primary);
}
