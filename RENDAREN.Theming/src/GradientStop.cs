/*
 * A single gradient point: its position along the fill and its color.
 */
using System.Drawing;

namespace RENDAREN.Theming;

public sealed record GradientStop(float Position, Color Color);
