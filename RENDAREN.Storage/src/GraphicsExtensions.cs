/*
 * Builds rounded rectangles as a GraphicsPath from four quarter-circle arcs, and draws such an
 * outline with a given pen.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RENDAREN.Storage;

internal static class GraphicsExtensions
{
    public static void AddRoundedRectangle(this GraphicsPath path, RectangleF rect, float radius)
    {
        float diameter = radius * 2f;
        // The arcs run clockwise from the top left, each a 90° sweep; AddArc joins them with
        // straight edges, and CloseFigure adds the last edge.
        path.AddArc(rect.Left, rect.Top, diameter, diameter, 180f, 90f);
        path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270f, 90f);
        path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
    }

    public static void DrawRoundedRectangle(this Graphics g, Pen pen, RectangleF rect, float radius)
    {
        // The path is disposed after drawing.
        using var path = new GraphicsPath();
        path.AddRoundedRectangle(rect, radius);
        g.DrawPath(pen, path);
    }
}
