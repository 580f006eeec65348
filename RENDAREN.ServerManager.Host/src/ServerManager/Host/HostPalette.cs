/*
 * Builds a palette from a name-to-value map sent by the agent. The map holds a dark flag, an
 * optional font family, an optional classic-rendering flag and colors given as ARGB integers. The
 * nine core colors are required. The four status colors start as copies of the accent and are
 * replaced only when the map contains them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RENDAREN.ServerManager.Host
{
    /// <summary>Colors and fonts delivered by the agent; missing semantic colors fall back to the accent.</summary>
    public sealed class HostPalette
    {
        public bool IsDark { get; set; }
        public bool ClassicRendering { get; set; }
        public string? FontFamily { get; set; }
        public Color Canvas { get; set; }
        public Color Surface { get; set; }
        public Color Raised { get; set; }
        public Color Text { get; set; }
        public Color Muted { get; set; }
        public Color Accent { get; set; }
        public Color Selection { get; set; }
        public Color Border { get; set; }
        public Color Header { get; set; }
        public Color Success { get; set; }
        public Color Warning { get; set; }
        public Color Danger { get; set; }
        public Color Info { get; set; }

        /// <summary>
        /// A missing IsDark, FontFamily or core color key makes the dictionary indexer throw. A
        /// FontFamily value that is not a string yields null.
        /// </summary>
        public static HostPalette Read(Dictionary<string, object?> values)
        {
            HostPalette palette = new()
            {
                IsDark = Convert.ToBoolean(values[nameof(IsDark)]),
                FontFamily = values["FontFamily"] as string
            };
            // An absent key leaves the flag false.
            palette.ClassicRendering = values.TryGetValue(nameof(ClassicRendering), out object? classic) && Convert.ToBoolean(classic);
            // These names must match the property names exactly, because reflection looks them up.
            // Each value is converted to a signed 32-bit ARGB integer.
            foreach (string name in new[] { "Canvas", "Surface", "Raised", "Text", "Muted", "Accent", "Selection", "Border", "Header" })
                typeof(HostPalette).GetProperty(name)!.SetValue(palette, Color.FromArgb(Convert.ToInt32(values[name])));
            // For example, a map with Success but no Danger leaves Danger equal to Accent.
            palette.Success = palette.Warning = palette.Danger = palette.Info = palette.Accent;
            foreach (string name in new[] { "Success", "Warning", "Danger", "Info" })
                if (values.TryGetValue(name, out object? color))
                    typeof(HostPalette).GetProperty(name)!.SetValue(palette, Color.FromArgb(Convert.ToInt32(color)));
            return palette;
        }
    }
}
