namespace TextForms;

using System;
using System.Buffers;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Windows.Forms;

using TextForms.Terminal;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Return the size of a character displayed in monospace font before user scaling.
/// </summary>
/// <param name="Roomy"><see langword="true"/> to have @<see cref="CellMetrics.CellHeight"/> half of the line height.</param>
public readonly record struct CellMetrics(float CellWidth,
                                          float CellHeight,
                                          float LineHeight,
                                          bool Roomy)
{
    private static readonly SizeF s_defaultCharacterBox = new(7.0f, 15.0f);

    public static CellMetrics Create(Form form, SizeF scale, bool roomy)
    {
        SizeF cellBox = s_defaultCharacterBox;
        if (form.AutoScaleMode is AutoScaleMode.Font)
        {
            SizeF dimensions = form.AutoScaleDimensions;
            if (dimensions.Width > 0.0f && dimensions.Height > 0.0f)
            {
                cellBox = dimensions;
            }
        }
        else if (form.AutoScaleMode is AutoScaleMode.Dpi)
        {
            float zoom = form.DeviceDpi / 96.0f;
            cellBox = new SizeF(cellBox.Width * zoom, cellBox.Height * zoom);
        }

        var lineHeight = Math.Max(1.0f, cellBox.Height * scale.Height);
        return new
        (
            Math.Max(1.0f, cellBox.Width * scale.Width),
            roomy ? lineHeight / 2.0f : lineHeight,
            lineHeight,
            roomy
        );
    }

    /// <summary>Number of rows a @<see cref="WholeControl"/> occupies.</summary>
    public int ControlRows => Roomy ? 3 : 1;

    /// <summary>Number of columns an amount of pixels occupies.</summary>
    public int ToColumns(int pixels) => (int) MathF.Round(pixels / CellWidth,
                                                          MidpointRounding.AwayFromZero);

    /// <summary>Number of rows an amount of pixels occupies.</summary>
    public int ToRows(int pixels) => (int) MathF.Round(pixels / CellHeight,
                                                       MidpointRounding.AwayFromZero);

    /// <summary>Returns the width of the specified number of characters.</summary>
    public int ToPixelsX(int columns) => (int) MathF.Round(columns * CellWidth,
                                                           MidpointRounding.AwayFromZero);

    /// <summary>Returns the height of the specified number of lines.</summary>
    public int ToPixelsY(int rows) => (int) MathF.Round(rows * CellHeight,
                                                        MidpointRounding.AwayFromZero);

    /// <summary>Indicate how a widget spanning this many vertical pixels is displayed.</summary>
    public bool IsSingleLine(int pixelHeight) => pixelHeight < LineHeight * 2;

    /// <summary>Convert a rectangle from pixels to character cells.</summary>
    public Rectangle ToCells(Rectangle pixels)
    {
        int x = ToColumns(pixels.Left);
        int y = ToRows   (pixels.Top );
        return new Rectangle(x, y, Math.Max(1, ToColumns(pixels.Right)  - x),
                                   Math.Max(1, ToRows   (pixels.Bottom) - y));
    }

    /// <summary>
    /// Given a rectangle in pixels, obtain a rectangle lying on one or more lines.
    /// <paramref name="rows"/> specifies the exact number of lines.
    /// </summary>
    public Rectangle ToLine(Rectangle pixels, int rows)
    {
        int x = ToColumns(pixels.Left);
        int y = (int) MathF.Floor((pixels.Top + pixels.Height / 2.0f) / CellHeight + 0.001f);
        return new Rectangle(x, y - (rows - 1) / 2, Math.Max(1, ToColumns(pixels.Right) - x), rows);
    }
}
