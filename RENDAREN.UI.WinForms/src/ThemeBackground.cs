/*
 * Paints a background image behind controls so that each control shows the part that lies beneath
 * it in its window. Set decodes the image, and Paint draws it into a cached window-sized frame.
 * That frame is rebuilt only when the size or back color changes or after Invalidate. Each target
 * then draws the frame shifted by its offset within the window.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace RENDAREN.UI.WinForms;

sealed class ThemeBackground : IDisposable
{
	Bitmap? image, frame;
	byte[]? source;
	bool stretch;
	Color frameColor;
	public bool HasImage => image != null;

	public void Set(byte[]? bytes, bool stretchImage)
	{
		// The bytes are compared by reference, so the same array passed again is not decoded
		// twice.
		if (source == bytes && stretch == stretchImage)
			return;
		Bitmap? loaded = null;
		if (bytes is { Length: > 0 })
		{
			try
			{
				using var stream = new MemoryStream(bytes, false);
				using var loadedImage = Image.FromStream(stream);
				// Copies the decoded image into a new Bitmap so the stream can be disposed; a
				// failed decode leaves no image.
				loaded = new(loadedImage);
			}
			catch (Exception exception) when (exception is IOException or ArgumentException or OutOfMemoryException) { }
		}
		image?.Dispose();
		image = loaded;
		Invalidate();
		source = bytes;
		stretch = stretchImage;
	}

	public void Invalidate()
	{
		frame?.Dispose();
		frame = null;
	}

	public bool Paint(Control window, Control target, Graphics graphics)
	{
		if (image is null || window.ClientSize.Width <= 0 || window.ClientSize.Height <= 0)
			return false;
		if (frame is null || frame.Size != window.ClientSize || frameColor != window.BackColor)
		{
			frame?.Dispose();
			frame = new(window.ClientSize.Width, window.ClientSize.Height);
			frameColor = window.BackColor;
			using var canvas = Graphics.FromImage(frame);
			canvas.Clear(window.BackColor);
			if (stretch)
			{
				canvas.InterpolationMode = InterpolationMode.HighQualityBicubic;
				using var attributes = new ImageAttributes();
				attributes.SetWrapMode(WrapMode.TileFlipXY);
				canvas.DrawImage(image, window.ClientRectangle, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
			}
			else
				canvas.DrawImageUnscaled(image, Point.Empty);
		}
		var offset = Point.Empty;
		// Adds up the target's position through its parents up to the window, so its slice of the
		// frame lines up with the window.
		for (var item = target; item is not null && !ReferenceEquals(item, window); item = item.Parent)
			offset.Offset(item.Left, item.Top);
		graphics.DrawImageUnscaled(frame, -offset.X, -offset.Y);
		return true;
	}

	public void Dispose()
	{
		frame?.Dispose();
		image?.Dispose();
	}
}
