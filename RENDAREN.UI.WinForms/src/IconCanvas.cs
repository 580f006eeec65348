/*
 * Abstracts the drawing calls of icon routines, so one routine can paint onto GDI+ or be recorded
 * as SVG. Each shape helper builds a temporary GraphicsPath and passes it to the abstract DrawPath
 * or FillPath. Subclasses therefore implement only paths, save and restore, and two transforms.
 * The GDI+ canvas forwards each call to a Graphics; the SVG canvas appends one path element per
 * call, stamped with the transform current at that moment. Document then wraps the elements in an
 * svg root. Save and Restore pair up in nested order, as with Graphics.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;

namespace RENDAREN.UI.WinForms;

/// <summary>The drawing calls an icon program makes; played back onto GDI+ or into SVG.</summary>
public abstract class IconCanvas
{
    public abstract void DrawPath(Pen pen, GraphicsPath path);
    public abstract void FillPath(Brush brush, GraphicsPath path);
    /// <summary>
    /// Returns a token to hand back to Restore; each canvas chooses its type.
    /// </summary>
    public abstract object Save();
    public abstract void Restore(object state);
    public abstract void TranslateTransform(float dx, float dy);
    public abstract void RotateTransform(float angle);

    public void DrawLine(Pen pen, float x1, float y1, float x2, float y2) => Stroke(pen, p => p.AddLine(x1, y1, x2, y2));
    public void DrawLines(Pen pen, PointF[] points) => Stroke(pen, p => p.AddLines(points));
    public void DrawArc(Pen pen, float x, float y, float width, float height, float start, float sweep) =>
        Stroke(pen, p => p.AddArc(x, y, width, height, start, sweep));
    public void DrawBezier(Pen pen, float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4) =>
        Stroke(pen, p => p.AddBezier(x1, y1, x2, y2, x3, y3, x4, y4));
    public void DrawEllipse(Pen pen, float x, float y, float width, float height) => Stroke(pen, p => p.AddEllipse(x, y, width, height));
    public void DrawRectangle(Pen pen, float x, float y, float width, float height) =>
        Stroke(pen, p => p.AddRectangle(new RectangleF(x, y, width, height)));
    public void DrawPolygon(Pen pen, PointF[] points) => Stroke(pen, p => p.AddPolygon(points));
    public void FillEllipse(Brush brush, float x, float y, float width, float height) => Fill(brush, p => p.AddEllipse(x, y, width, height));
    public void FillRectangle(Brush brush, float x, float y, float width, float height) =>
        Fill(brush, p => p.AddRectangle(new RectangleF(x, y, width, height)));
    public void FillPolygon(Brush brush, PointF[] points) => Fill(brush, p => p.AddPolygon(points));

    /// <summary>
    /// The path is disposed right after the call, so an override must not keep it.
    /// </summary>
    private void Stroke(Pen pen, Action<GraphicsPath> build)
    {
        using var path = new GraphicsPath();
        build(path);
        DrawPath(pen, path);
    }

    private void Fill(Brush brush, Action<GraphicsPath> build)
    {
        using var path = new GraphicsPath();
        build(path);
        FillPath(brush, path);
    }
}

/// <summary>Plays an icon program onto a GDI+ surface.</summary>
public sealed class GdiIconCanvas(Graphics graphics) : IconCanvas
{
    public override void DrawPath(Pen pen, GraphicsPath path) => graphics.DrawPath(pen, path);
    public override void FillPath(Brush brush, GraphicsPath path) => graphics.FillPath(brush, path);
    public override object Save() => graphics.Save();
    /// <summary>
    /// The token has to come from this canvas's Save, or the cast fails.
    /// </summary>
    public override void Restore(object state) => graphics.Restore((GraphicsState)state);
    public override void TranslateTransform(float dx, float dy) => graphics.TranslateTransform(dx, dy);
    public override void RotateTransform(float angle) => graphics.RotateTransform(angle);
}

/// <summary>Records an icon program as SVG elements; solid black ink becomes <paramref name="paint"/>.</summary>
public sealed class SvgIconCanvas(string paint) : IconCanvas
{
    private readonly StringBuilder body = new();
    /// <summary>
    /// Transforms pushed by Save; Restore pops back to the one that matches its token.
    /// </summary>
    private readonly Stack<Matrix> saved = new();
    private Matrix transform = new();

    /// <summary>
    /// Only round versus other is kept for cap and join, and only the pen's start cap is read.
    /// </summary>
    public override void DrawPath(Pen pen, GraphicsPath path) =>
        Element(path, $"fill=\"none\" stroke=\"{Paint(pen.Color)}\"{Opacity("stroke", pen.Color)} stroke-width=\"{Number(pen.Width)}\" " +
            $"stroke-linecap=\"{(pen.StartCap == LineCap.Round ? "round" : "butt")}\" stroke-linejoin=\"{(pen.LineJoin == LineJoin.Round ? "round" : "miter")}\"");

    public override void FillPath(Brush brush, GraphicsPath path)
    {
        // A non-solid brush is written as black, which Paint then replaces with the configured
        // paint; fully transparent fills write nothing.
        var color = brush is SolidBrush solid ? solid.Color : Color.Black;
        if (color.A == 0) return;
        // Alternate fill mode maps to SVG evenodd; winding keeps SVG's default nonzero rule.
        Element(path, $"fill=\"{Paint(color)}\"{Opacity("fill", color)}" + (path.FillMode == FillMode.Alternate ? " fill-rule=\"evenodd\"" : ""));
    }

    public override object Save()
    {
        saved.Push(transform.Clone());
        // The token is the stack depth after the push, 1 for the first Save.
        return saved.Count;
    }

    /// <summary>
    /// Pops every entry at or above the token's depth and keeps the last one popped, which is the
    /// matrix that Save stored; after tokens 1 and 2, Restore(1) pops both and restores the first
    /// saved matrix.
    /// </summary>
    public override void Restore(object state)
    {
        while (saved.Count >= (int)state) transform = saved.Pop();
    }

    /// <summary>
    /// Matrix operations default to prepend order, as Graphics transforms do, so later calls act in
    /// the already transformed space.
    /// </summary>
    public override void TranslateTransform(float dx, float dy) => transform.Translate(dx, dy);
    public override void RotateTransform(float angle) => transform.Rotate(angle);

    /// <summary>The recorded elements as an SVG document with a square view box.</summary>
    public string Document(float viewBox) =>
        $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {Number(viewBox)} {Number(viewBox)}\">{body}\n</svg>";

    private void Element(GraphicsPath path, string attributes)
    {
        // The low three bits of each point type give 0 for a figure start, 1 for a line and 3 for
        // a Bezier point; the 0x80 bit closes the subpath.
        var points = path.PathPoints;
        var types = path.PathTypes;
        var data = new StringBuilder();
        var curve = 0;
        for (var i = 0; i < points.Length; i++)
        {
            var type = types[i] & 0x7;
            // Bezier points come in threes, and counting them emits C only before the first of
            // each triple, so b1 to b6 become "C b1 b2 b3 C b4 b5 b6".
            curve = type == 3 ? curve + 1 : 0;
            data.Append(type == 0 ? "M" : type == 3 ? (curve % 3 == 1 ? "C" : "") : "L");
            data.Append(Number(points[i].X)).Append(' ').Append(Number(points[i].Y)).Append(' ');
            // The close flag appends Z after its point.
            if ((types[i] & 0x80) != 0) data.Append("Z ");
        }
        var m = transform.Elements;
        // The identity is left out; otherwise the six elements are written in the order SVG's
        // matrix(a b c d e f) expects.
        var matrix = transform.IsIdentity ? "" : $" transform=\"matrix({string.Join(" ", m.Select(Number))})\"";
        body.Append("\n  <path d=\"").Append(data.ToString().TrimEnd()).Append("\" ").Append(attributes).Append(matrix).Append("/>");
    }

    /// <summary>
    /// Black at any alpha becomes the configured paint, so icons drawn in black can be recoloured;
    /// other colours become hex, so (255, 128, 0) gives #ff8000.
    /// </summary>
    private string Paint(Color color) => color.R == 0 && color.G == 0 && color.B == 0
        ? paint
        : $"#{color.R:x2}{color.G:x2}{color.B:x2}";

    /// <summary>
    /// Alpha goes into its own opacity attribute, so 128 writes 0.502.
    /// </summary>
    private static string Opacity(string what, Color color) => color.A == 255 ? "" : $" {what}-opacity=\"{Number(color.A / 255f)}\"";

    /// <summary>
    /// Rounds to three decimals in the invariant culture, so comma locales still write 1.5, and 2/3
    /// becomes 0.667.
    /// </summary>
    private static string Number(float value) => Math.Round(value, 3).ToString(CultureInfo.InvariantCulture);
}
