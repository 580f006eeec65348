using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using RENDAREN.Theming;
using Svg;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Resolves toolkit icons lazily, at the moment of use. Bitmaps are decoded once per key,
/// a vector (SVG) is parsed once and rasterized per size, and every size is cached.
/// </summary>
public static class RendarenIcons
{
    private static IReadOnlyDictionary<string, IReadOnlyList<byte[]>>? source;
    private static readonly Dictionary<string, Bitmap[]> Decoded = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, SvgDocument?> Vectors = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<(string, int), Bitmap> Sized = new();
    private static readonly object Gate = new();

    static RendarenIcons()
    {
        // Never read DTD entities or fetch referenced images or elements.
        SvgDocument.DisableDtdProcessing = true;
        SvgDocument.ResolveExternalXmlEntites = ExternalType.None;
        SvgDocument.ResolveExternalImages = ExternalType.None;
        SvgDocument.ResolveExternalElements = ExternalType.None;
    }

    /// <summary>Bumped on every replacement. Callers rasterize cached strips keyed by this, so an
    /// update invalidates what was already drawn without touching the cache itself.</summary>
    public static int Version { get; private set; }

    /// <summary>Fires after <c>Set</c> replaces the set.</summary>
    public static event EventHandler? Changed;

    /// <summary>When set, bitmaps (which carry no color of their own) are painted in the caller's
    /// color by masking, so one flat source set reads in text color. SVG glyphs carry their own
    /// color and are never affected.</summary>
    public static bool TintMonochrome { get; private set; }

    /// <summary>When set, fetched icons are drawn with the theme's soft glow behind them. Rendered
    /// glyphs outlive the call, so the glow is painted once when an icon is rasterized, never per
    /// frame.</summary>
    public static IconGlow? Glow { get; private set; }

    public static void Set(IReadOnlyDictionary<string, byte[]>? icons, bool tintMonochrome = false)
    {
        Set(icons is null
            ? null
            : icons.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<byte[]>)new[] { pair.Value },
                StringComparer.OrdinalIgnoreCase), tintMonochrome, null);
    }

    public static void Set(IReadOnlyDictionary<string, IReadOnlyList<byte[]>>? icons,
        bool tintMonochrome, IconGlow? glow = null)
    {
        lock (Gate)
        {
            if (TintMonochrome == tintMonochrome && Equals(Glow, glow) &&
                (ReferenceEquals(source, icons) || source is not null && icons is not null && SameContent(source, icons)))
                return; // unchanged: keep the frames alive rather than forcing a pointless repaint
            source = icons;
            TintMonochrome = tintMonochrome;
            Glow = glow;
            foreach (var images in Decoded.Values) foreach (var image in images) image.Dispose();
            foreach (var image in Sized.Values) image.Dispose();
            Decoded.Clear();
            Vectors.Clear();
            Sized.Clear();
            Version++;
        }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static bool SameContent(IReadOnlyDictionary<string, IReadOnlyList<byte[]>> a,
        IReadOnlyDictionary<string, IReadOnlyList<byte[]>> b) =>
        a.Count == b.Count && a.All(pair =>
            b.TryGetValue(pair.Key, out var other) && other.Count == pair.Value.Count &&
            pair.Value.Zip(other).All(z => z.First == z.Second));

    public static bool Has(string key) => source?.ContainsKey(key) ?? false;

    /// <summary>
    /// SVG vs raster by content, not by the asset's name. A leading UTF-8 BOM and whitespace are
    /// skipped before the '&lt;'.
    /// </summary>
    public static bool IsSvg(byte[] data)
    {
        var i = 0;
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) i = 3;
        while (i < data.Length && char.IsWhiteSpace((char)data[i])) i++;
        return i < data.Length && data[i] == '<';
    }

    /// <summary>
    /// Null when the bytes are no parseable SVG or the document has no positive size.
    /// </summary>
    public static SvgDocument? LoadSvg(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data, writable: false);
            var document = SvgDocument.Open<SvgDocument>(stream);
            var size = document.GetDimensions();
            return size.Width > 0 && size.Height > 0 ? document : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any malformed input ends at null, i.e. the key resolves to no icon.
            return null;
        }
    }

    /// <summary>The payload's native bitmaps (PNG/JPEG) decoded once each, ascending by size.</summary>
    private static Bitmap[] Rasters(string key)
    {
        if (Decoded.TryGetValue(key, out var decoded)) return decoded;
        if (source is null || !source.TryGetValue(key, out var frames))
            return [];
        return Decoded[key] = frames
            .Where(f => !IsSvg(f))
            .Select(FromPng)
            .OfType<Bitmap>()
            .OrderBy(b => Math.Max(b.Width, b.Height))
            .ToArray();
    }

    private static SvgDocument? Vector(string key)
    {
        if (Vectors.TryGetValue(key, out var vector)) return vector;
        if (source is null || !source.TryGetValue(key, out var frames))
            return null;
        return Vectors[key] = frames.FirstOrDefault(IsSvg) is { } svg ? LoadSvg(svg) : null;
    }

    private static bool IsVector(string key)
    {
        lock (Gate) return Vector(key) != null;
    }

    /// <summary>
    /// The best native frame: the largest. Vector sources rasterize at 128px rather than an
    /// arbitrary frame size. Bitmaps scale at draw time, like any other resource.
    /// </summary>
    public static Bitmap? Get(string key)
    {
        lock (Gate)
        {
            if (Vector(key) != null) return Get(key, 128);
            var rasters = Rasters(key);
            return rasters.Length == 0 ? null : rasters[^1];
        }
    }

    /// <summary>
    /// The raster nearest (and, when it exists, not below) <c>size</c> pixels: vectors get
    /// rendered at exactly that size. Cached per size per image, so a grid of icons costs a
    /// handful of small bitmaps instead of one big frame each.
    /// </summary>
    public static Bitmap? Get(string key, int size)
    {
        if (size <= 0) return null;
        lock (Gate)
        {
            if (Sized.TryGetValue((key, size), out var cached)) return cached;
            Bitmap? image = null;
            var vector = Vector(key);
            if (vector != null)
            {
                image = Render(vector, size);
            }
            else
            {
                var rasters = Rasters(key);
                if (rasters is { Length: > 0 })
                    image = Scale(rasters.FirstOrDefault(b => Math.Max(b.Width, b.Height) >= size)
                                  ?? rasters[^1], size);
            }
            if (image is null) return null;
            if (Glow is { } glow && size >= glow.MinSize) image = WithGlow(image, glow, size);
            return Sized[(key, size)] = image;
        }
    }

    /// <summary>
    /// Renders a vector onto a transparent square canvas of the given size.
    /// </summary>
    private static Bitmap Render(SvgDocument document, int size)
    {
        var dims = document.GetDimensions();
        var scale = Math.Min(size / dims.Width, size / dims.Height);
        var w = Math.Max(1, (int)Math.Round(dims.Width * scale));
        var h = Math.Max(1, (int)Math.Round(dims.Height * scale));
        using var drawn = document.Draw(w, h);
        var canvas = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(canvas); // transparent already
        graphics.DrawImageUnscaled(drawn, (size - w) / 2, (size - h) / 2);
        return canvas;
    }

    /// <summary>
    /// Adds a soft glow behind an icon: a blurred, tinted mask of the icon's own shape,
    /// composited under it while the icon stays crisp. Done once per (key, size): never per frame.
    /// </summary>
    private static Bitmap WithGlow(Bitmap image, IconGlow glow, int size)
    {
        var radius = Math.Max(1, (int)Math.Round(glow.Blur * size / 32f));
        int w = image.Width, h = image.Height;
        var data = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var pixels = new int[w * h];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            var alpha = new float[w * h];
            for (var i = 0; i < pixels.Length; i++) alpha[i] = ((pixels[i] >> 24) & 0xff) / 255f;
            // Two box-blur passes approximate a gaussian.
            var blurred = BoxBlur(BoxBlur(alpha, w, h, radius), w, h, radius);
            // "Over" of the tinted, blurred mask behind the icon.
            var strength = Math.Clamp(glow.Strength, 0f, 1f);
            for (var i = 0; i < pixels.Length; i++)
            {
                var a = alpha[i];
                var ga = Math.Min(1f, blurred[i] * 1.6f) * strength;
                var outAlpha = a + ga * (1f - a);
                if (outAlpha <= 0f) continue;
                var src = pixels[i];
                var r = (((src >> 16) & 0xff) * a + glow.Color.R * ga * (1f - a)) / outAlpha;
                var g = (((src >> 8) & 0xff) * a + glow.Color.G * ga * (1f - a)) / outAlpha;
                var b = ((src & 0xff) * a + glow.Color.B * ga * (1f - a)) / outAlpha;
                pixels[i] = ((int)Math.Round(outAlpha * 255f) << 24)
                    | (Math.Clamp((int)r, 0, 255) << 16)
                    | (Math.Clamp((int)g, 0, 255) << 8)
                    | Math.Clamp((int)b, 0, 255);
            }
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        }
        finally { image.UnlockBits(data); }
        return image;
    }

    /// <summary>Separable box blur with a clamped edge (samples are averaged over what exists).</summary>
    private static float[] BoxBlur(float[] source, int w, int h, int r)
    {
        var horizontal = new float[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                float sum = 0;
                var count = 0;
                for (var dx = -r; dx <= r; dx++)
                {
                    var xx = x + dx;
                    if (xx < 0 || xx >= w) continue;
                    sum += source[y * w + xx];
                    count++;
                }
                horizontal[y * w + x] = sum / count;
            }
        var result = new float[w * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                float sum = 0;
                var count = 0;
                for (var dy = -r; dy <= r; dy++)
                {
                    var yy = y + dy;
                    if (yy < 0 || yy >= h) continue;
                    sum += horizontal[yy * w + x];
                    count++;
                }
                result[y * w + x] = sum / count;
            }
        return result;
    }

    /// <summary>
    /// Draws an icon centered and letterboxed into the given bounds, without stretching. When
    /// <c>tint</c> is given and <see cref="TintMonochrome"/> is on, a bitmap icon is painted in it by
    /// masking (pixels become the color, keeping their shape and their alpha); otherwise it is
    /// shown as-is. Returns <c>false</c> when the icon is unavailable.
    /// </summary>
    public static bool TryDraw(Graphics graphics, string key, RectangleF bounds, Color? tint = null)
    {
        var size = (int)Math.Ceiling(Math.Min(bounds.Width, bounds.Height));
        if (size <= 0 || Get(key, size) is not { } image) return false;

        var scale = Math.Min(bounds.Width / image.Width, bounds.Height / image.Height);
        var target = new RectangleF(
            bounds.X + (bounds.Width - image.Width * scale) / 2f,
            bounds.Y + (bounds.Height - image.Height * scale) / 2f,
            image.Width * scale, image.Height * scale);

        var state = graphics.Save();
        try
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            if (tint is { } color && TintMonochrome && !IsVector(key))
            {
                var recolor = new ImageAttributes();
                try
                {
                    // Mask: the color channels become the tint, the alpha is the source's alpha
                    // scaled by the tint's alpha.
                    recolor.SetColorMatrix(new ColorMatrix(new[]
                    {
                        new float[5], new float[5], new float[5],
                        new[] { 0, 0, 0, color.A / 255f, 0 },
                        new[] { color.R / 255f, color.G / 255f, color.B / 255f, 0, 1 }
                    }));
                    graphics.DrawImage(image, Rectangle.Round(target), 0, 0, image.Width, image.Height,
                        GraphicsUnit.Pixel, recolor);
                }
                finally { (recolor as IDisposable)?.Dispose(); }
            }
            else
            {
                graphics.DrawImage(image, target);
            }
            return true;
        }
        finally { graphics.Restore(state); }
    }

    /// <summary>Decodes an in-memory PNG into a 32bpp bitmap, or null when the bytes are not a decodable image.</summary>
    public static Bitmap? FromPng(byte[] png)
    {
        try
        {
            using var stream = new MemoryStream(png);
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (ArgumentException)
        {
            return null; // not an image, or a corrupt one GDI+ rejects
        }
    }

    /// <summary>Resamples onto a square <c>size</c> canvas, halving repeatedly while the source is at least twice the target so thumbnails keep their detail instead of averaging it away.</summary>
    public static Bitmap Scale(Bitmap source, int size)
    {
        // Halve while still at least twice the destination; each intermediate owns its canvas.
        Bitmap? owned = null;
        while (Math.Max((owned ?? source).Width, (owned ?? source).Height) >= size * 2)
        {
            var work = owned ?? source;
            var half = new Bitmap(Math.Max(1, work.Width / 2), Math.Max(1, work.Height / 2));
            using (var halver = Graphics.FromImage(half))
            {
                halver.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                halver.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                halver.DrawImage(work, new Rectangle(0, 0, half.Width, half.Height));
            }
            owned?.Dispose();
            owned = half;
        }
        source = owned ?? source;

        var canvas = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(canvas);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        var ratio = Math.Min((float)size / source.Width, (float)size / source.Height);
        var width = source.Width * ratio;
        var height = source.Height * ratio;
        graphics.DrawImage(source, (size - width) / 2f, (size - height) / 2f, width, height);
        owned?.Dispose();
        return canvas;
    }
}
