/*
 * Rearranges monitor edits into layouts and checks a proposed display change against the current
 * display state. SideBySide and Align end by calling NormalizePrimary, which shifts every monitor
 * so the primary sits at the origin. Validate collects named failure codes for read-only state, a
 * stale fingerprint, identity, topology, primary placement, bounds, modes, overlaps and gaps, and
 * returns each code once.
 */
using System.Drawing;
namespace RENDAREN.Display;
public sealed record DisplayChange(
    string ExpectedFingerprint,
    IReadOnlyList<MonitorEdit> Monitors,
    string? Topology = null);
public static class DisplayLayout
{
    public static MonitorEdit[] NormalizePrimary(IEnumerable<MonitorEdit> source, string primaryId)
    {
        var list = source.ToArray();
        // Single throws unless exactly one edit has primaryId.
        var primary = list.Single(m => m.Id == primaryId);
        // For example, a primary at (1920, 0) and another monitor at (0, 0) become (0, 0) and
        // (-1920, 0); checked throws on int overflow.
        return list.Select(m => m with { X = checked(m.X - primary.X), Y = checked(m.Y - primary.Y), Primary = m.Id == primaryId }).ToArray();
    }
    public static MonitorEdit[] SideBySide(IEnumerable<MonitorEdit> source)
    {
        int x = 0;
        // The lambda advances the captured x, so monitors of widths 1920 and 2560 land at X 0 and
        // 1920, all at Y 0.
        var list = source.OrderBy(m => m.X).ThenBy(m => m.Y)
            .Select(m => { var n = m with { X = x, Y = 0 }; x = checked(x + m.Width); return n; })
            .ToArray();
        // Throws unless exactly one edit is flagged Primary.
        return NormalizePrimary(list, list.Single(m => m.Primary).Id);
    }
    public static MonitorEdit[] Align(IEnumerable<MonitorEdit> source, string selected, string edge)
    {
        var list = source.ToArray();
        var anchor = list.Single(m => m.Id == selected);
        // Center uses integer division, so an anchor of height 1080 with a monitor of height 1440
        // gives anchor.Y - 180.
        int Y(MonitorEdit m) => edge switch
        {
            "top" => anchor.Y,
            "bottom" => anchor.Y + anchor.Height - m.Height,
            "center" => anchor.Y + (anchor.Height - m.Height) / 2,
            _ => throw new ArgumentException("Unknown alignment.", nameof(edge))
        };
        return NormalizePrimary(list.Select(m => m with { Y = Y(m) }), list.Single(m => m.Primary).Id);
    }
    public static IReadOnlyList<string> Validate(DisplayState current, DisplayChange change)
    {
        var failures = new List<string>();
        if (!current.Writable) failures.Add("ReadOnly");
        if (current.Fingerprint != change.ExpectedFingerprint) failures.Add("Stale");
        // A null list or more than 128 edits reports Identity and stops before any per-edit check.
        if (change.Monitors is not { Count: <= 128 } edits) { failures.Add("Identity"); return failures; }
        // When a topology is given, only its name is checked, not positions.
        if (change.Topology is not null)
        {
            if (change.Topology is not ("extend" or "clone")) failures.Add("Topology");
            return failures;
        }
        // The edit ids must match the current monitor ids exactly: same count, no duplicates and
        // no unknown ids.
        if (edits.Count != current.Monitors.Count || edits.Select(e => e.Id).Distinct().Count() != edits.Count || edits.Any(e => current.Monitors.All(m => m.Id != e.Id))) failures.Add("Identity");
        if (edits.Count == 0 || edits.Count(e => e.Primary) != 1 || edits.Any(e => e.Primary && (e.X != 0 || e.Y != 0))) failures.Add("Primary");
        foreach (var edit in edits)
        {
            if (edit.Width is < 320 or > 32768 || edit.Height is < 200 or > 32768 ||
                edit.X is < -131072 or > 131072 || edit.Y is < -131072 or > 131072 || edit.Rotation is < 0 or > 3 ||
                edit.ExactHertz is { } exact && (!double.IsFinite(exact) || exact is < 1 or > 2000 || Math.Round(exact) != edit.Hertz))
                failures.Add("Bounds");
            else if (current.Monitors.SingleOrDefault(m => m.Id == edit.Id) is { } monitor)
            {
                var same = edit.Width == monitor.Width && edit.Height == monitor.Height && edit.Hertz == (int)Math.Round(monitor.Hertz) && edit.BitsPerPixel == monitor.BitsPerPixel && edit.Rotation == monitor.Rotation;
                // Odd rotations are quarter turns, so a parity change swaps width and height
                // before modes are matched.
                bool swapped = (edit.Rotation % 2) != (monitor.Rotation % 2);
                int width = swapped ? edit.Height : edit.Width, height = swapped ? edit.Width : edit.Height;
                // A mode matches on Hertz or on the floor of ExactHertz, so 59.94 matches a mode
                // listed at 59.
                if (!same && !monitor.Modes.Any(m => m.Width == width && m.Height == height && (m.Hertz == edit.Hertz || (edit.ExactHertz is { } t && m.Hertz == (int)Math.Floor(t))) && m.BitsPerPixel == edit.BitsPerPixel)) failures.Add("Mode");
            }
        }
        for (int i = 0; i < edits.Count; i++)
            for (int j = i + 1; j < edits.Count; j++)
                if (edits[i].Bounds.IntersectsWith(edits[j].Bounds)) failures.Add("Overlap");
        if (edits.Count > 1)
        {
            // Each pass adds the edits that touch an already connected edit, until a pass adds
            // none.
            var connected = new HashSet<string> { edits[0].Id };
            bool progress;
            do
            {
                progress = false;
                foreach (var edit in edits.Where(e => !connected.Contains(e.Id)))
                {
                    if (edits.Where(e => connected.Contains(e.Id)).Any(other => Touches(edit.Bounds, other.Bounds))) progress |= connected.Add(edit.Id);
                }
            } while (progress);
            if (connected.Count != edits.Count) failures.Add("Gap");
        }
        // Distinct collapses repeated Bounds, Mode or Overlap entries.
        return failures.Distinct().ToArray();
    }
    /// <summary>
    /// Touching corners alone does not count as connected.
    /// </summary>
    static bool Touches(Rectangle a, Rectangle b)
        => (((a.Right == b.Left) || (a.Left == b.Right))
            && Math.Max(a.Top, b.Top) < Math.Min(a.Bottom, b.Bottom))
        || (((a.Bottom == b.Top) || (a.Top == b.Bottom))
            && Math.Max(a.Left, b.Left) < Math.Min(a.Right, b.Right));
}
