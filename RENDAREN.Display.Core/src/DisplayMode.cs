/*
 * A screen mode: width, height, refresh hertz and bits per pixel.
 */
namespace RENDAREN.Display;

public sealed record DisplayMode(int Width, int Height, int Hertz, int BitsPerPixel);
