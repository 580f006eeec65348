/*
 * Turns a bitmap into a simulated CRT picture by working directly on locked 32bpp ARGB pixel
 * memory. Apply copies any image into a new ARGB bitmap and hands it to ApplyInPlace, which checks
 * the format, runs the bloom pass when its intensity is above zero and then always runs the
 * per-pixel pass for color mode, RGB noise and scanlines. Both passes treat each row on its own
 * and switch to a Parallel.For capped at four threads on large images. ApplyCurvature builds a new
 * warped bitmap and leaves its source untouched.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RENDAREN.Firmware
{
    /// <summary>
    /// Windows emulation of a CRT display. Consumers pass a decoded System.Drawing.Image.
    /// </summary>
    public static class CrtFilter
    {
        /// <summary>
        /// Applies the configured bloom, CRT color emulation, scanlines and RGB noise.
        /// </summary>
        /// <param name="sourceImage">The source image to filter.</param>
        /// <param name="options">The filter options.</param>
        /// <returns>A filtered bitmap matching the source dimensions.</returns>
        /// <exception cref="ArgumentNullException">Thrown when sourceImage or options are null.</exception>
        public static Bitmap Apply(Image sourceImage, CrtFilterOptions options)
        {
            ArgumentNullException.ThrowIfNull(sourceImage);
            ArgumentNullException.ThrowIfNull(options);

            var width = sourceImage.Width;
            var height = sourceImage.Height;
            // The copy is always 32bpp ARGB, so it passes the format check in ApplyInPlace
            // whatever the source format is.
            var output = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            try
            {
                using (var graphics = Graphics.FromImage(output))
                {
                    // SourceCopy writes the source pixels, alpha included, over the new buffer
                    // instead of blending them.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.DrawImageUnscaled(sourceImage, 0, 0);
                }
                ApplyInPlace(output, options);
                return output;
            }
            catch
            {
                // The bitmap reaches the caller only on success; on failure it is disposed here
                // before the exception goes on.
                output.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Applies the configured bloom, CRT color emulation, scanlines and RGB noise in-place.
        /// </summary>
        /// <param name="bitmap">The target buffer to be updated directly.</param>
        /// <param name="options">The filter options.</param>
        /// <exception cref="ArgumentNullException">Thrown when bitmap or options are null.</exception>
        public static void ApplyInPlace(Bitmap bitmap, CrtFilterOptions options)
        {
            ArgumentNullException.ThrowIfNull(bitmap);
            ArgumentNullException.ThrowIfNull(options);
            // Both passes read pixels through raw pointers at four bytes each, so any other format
            // is rejected up front.
            if (bitmap.PixelFormat != PixelFormat.Format32bppArgb)
            {
                throw new ArgumentException("The render buffer must be 32bpp ARGB.", nameof(bitmap));
            }

            // Bloom must run before pixel effects so scanlines and masks stay unpolluted.
            if (options.BloomIntensity > 0f)
            {
                ApplyBloom(bitmap, options.BloomIntensity);
            }

            ApplyPixelEffects(bitmap, options);
        }

        private static unsafe void ApplyPixelEffects(Bitmap bmp, CrtFilterOptions options)
        {
            var width = bmp.Width;
            var height = bmp.Height;
            var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var ptr = (byte*)data.Scan0.ToPointer();
            var stride = data.Stride;
            var mode = options.Mode;
            var frequency = options.ScanlineFrequency;
            // The intensity is clamped so that the scanline factor 1 - intensity stays between 0
            // and 1.
            var intensity = Math.Clamp(options.ScanlineIntensity, 0f, 1f);
            var noise = options.EnableRgbNoise && options.RgbNoiseIntensity > 0f;

            // Look-up tables keep the optional per-pixel work short.
            var noiseValues = new float[256];
            if (noise)
            {
                for (var i = 0; i < noiseValues.Length; i++)
                {
                    // Maps a byte to a signed offset from -intensity*255 to +intensity*255. With
                    // intensity 0.04, entry 0 is -10.2, entry 255 is +10.2 and entries near the
                    // middle are close to 0.
                    noiseValues[i] = (((i / 127.5f) - 1f) * options.RgbNoiseIntensity) * 255f;
                }
            }
            var scanlineValues = new byte[256];
            for (var i = 0; i < scanlineValues.Length; i++)
            {
                // Scanline dimming table: with the default intensity 0.35, a channel of 200
                // becomes (byte)(200 * 0.65) = 130.
                scanlineValues[i] = (byte)(i * (1f - intensity));
            }
            // Seeding from the tick count makes the noise differ between calls.
            var frameSeed = unchecked((uint)Environment.TickCount);

            void ProcessRow(int y)
            {
                // Each row owns an independent xorshift sequence: the output is identical for
                // every thread count and never mutates shared state, so it can run in parallel.
                var rng = frameSeed ^ unchecked((uint)(y * 747796405 + 2891336453));
                // An xorshift state of zero would stay zero forever and yield no noise, so it is
                // moved to 1.
                if (rng == 0)
                {
                    rng = 1;
                }

                var lineBrightness = 1f;
                // With frequency 2, rows 0, 2, 4 and so on are dimmed; a frequency of 0 or less
                // turns scanlines off.
                if (frequency > 0 && y % frequency == 0)
                {
                    lineBrightness = 1f - intensity;
                }

                // Each row starts at a multiple of the locked data's stride rather than at width *
                // 4.
                var row = ptr + (y * stride);
                for (var x = 0; x < width; x++)
                {
                    // Each pixel is stored as blue, green, red and alpha bytes; this pass never
                    // writes alpha.
                    var index = x * 4;
                    var blue = row[index];
                    var green = row[index + 1];
                    var red = row[index + 2];

                    // Color Emulation
                    switch (mode)
                    {
                        case CrtMode.GreenPhosphor:
                        {
                            // Luma uses the 0.299/0.587/0.114 weights. Green carries it, and red
                            // and blue keep 15% for a green tint.
                            var lum = (byte)((0.299f * red) + (0.587f * green) + (0.114f * blue));
                            red = (byte)(lum * 0.15f);
                            green = lum;
                            blue = (byte)(lum * 0.15f);
                            break;
                        }
                        case CrtMode.AmberPhosphor:
                        {
                            // The same luma is weighted toward red and green for an amber tint: a
                            // luma of 200 gives red 200, green 150 and blue 20.
                            var lum = (byte)((0.299f * red) + (0.587f * green) + (0.114f * blue));
                            red = lum;
                            green = (byte)(lum * 0.75f);
                            blue = (byte)(lum * 0.10f);
                            break;
                        }
                        case CrtMode.ColorApertureGrille:
                        {
                            // Columns cycle through red, green and blue stripes. x % 3 = 0 keeps
                            // red at full strength and halves the other two, 1 keeps green and 2
                            // keeps blue.
                            var subpixel = x % 3;
                            if (subpixel == 0)
                            {
                                green = (byte)(green * 0.5f);
                                blue = (byte)(blue * 0.5f);
                            }
                            else if (subpixel == 1)
                            {
                                red = (byte)(red * 0.5f);
                                blue = (byte)(blue * 0.5f);
                            }
                            else
                            {
                                red = (byte)(red * 0.5f);
                                green = (byte)(green * 0.5f);
                            }
                            break;
                        }
                        case CrtMode.CompositeNtsc:
                        {
                            // Neighbors to the right are read from the same row. They are still
                            // unprocessed because this pass writes only at x, and at the right
                            // edge the indexes clamp to the last pixel.
                            var nextIndex = Math.Min(x + 1, width - 1) * 4;
                            var futureIndex = Math.Min(x + 2, width - 1) * 4;
                            // Red averages with the pixel two to the right and gains 15%, capped
                            // at 255, so 200 and 200 give 230. Green and blue mix 3:1 with the
                            // next pixel. Green ends 10% darker (200 and 200 give 180), and blue
                            // keeps its level.
                            red = (byte)Math.Min(255, (red + row[futureIndex + 2]) * 0.575f);
                            green = (byte)(((3 * green) + row[nextIndex + 1]) * 0.225f);
                            blue = (byte)(((3 * blue) + row[nextIndex]) / 4);
                            break;
                        }
                        case CrtMode.C64Color: // Commodore 64 palette quantization
                        {
                            var lum = (byte)((0.299f * red) + (0.587f * green) + (0.114f * blue));
                            // A pixel counts as red when its red channel is more than 1.5 times
                            // each of the other two. Every other pixel is bucketed by luma into
                            // one of three blues.
                            if (red > green * 1.5f && red > blue * 1.5f)
                            { red = 184; green = 80; blue = 72; } // Red / Brown
                            else if (lum < 48)
                            { red = 40; green = 32; blue = 128; } // Dark Blue
                            else if (lum < 112)
                            { red = 92; green = 67; blue = 158; } // Medium Blue
                            else
                            { red = 140; green = 140; blue = 255; } // Periwinkle
                            break;
                        }
                        case CrtMode.GameBoy: // Nintendo GameBoy 4-shade quantization
                        {
                            var lum = (byte)((0.299f * red) + (0.587f * green) + (0.114f * blue));
                            // Four shades by luma: above 192, above 128, above 64, and the rest.
                            if (lum > 192)
                            { red = 155; green = 188; blue = 15; } // Light
                            else if (lum > 128)
                            { red = 139; green = 172; blue = 15; } // Medium Light
                            else if (lum > 64)
                            { red = 48; green = 98; blue = 48; } // Medium Dark
                            else
                            { red = 15; green = 56; blue = 15; } // Dark
                            break;
                        }
                        case CrtMode.ArcadeDotMatrix: // Arcade marquee dot-matrix LED cluster mask
                        {
                            // Only the center pixel of each 3 by 3 cell keeps full brightness; the
                            // other eight are halved.
                            if ((x % 3 != 1) || (y % 3 != 1))
                            {
                                red = (byte)(red * 0.5f);
                                green = (byte)(green * 0.5f);
                                blue = (byte)(blue * 0.5f);
                            }
                            break;
                        }
                        case CrtMode.VgaTextMode: // VGA Text screen with 4-bit attribute color registers
                        {
                            // max - min measures how colorful the pixel is, and max how bright it
                            // is.
                            var max = Math.Max(red, Math.Max(green, blue));
                            var min = Math.Min(red, Math.Min(green, blue));
                            // Snap only near-gray pixels so strongly colored content keeps its hue.
                            if ((max - min) < 32 && max >= 64 && max <= 128)
                            {
                                // Near-gray mid tones collapse to a single dark gray level.
                                var brightValue = 85;
                                blue = (byte)brightValue;
                                green = (byte)brightValue;
                                red = (byte)brightValue;
                            }
                            else
                            {
                                // Each channel snaps to 0 or 170 at the 128 threshold, plus 85 for
                                // bright pixels, so results stay within 0 to 255. (180, 150, 40)
                                // has max 180, gets no bright offset and hits the brown rule,
                                // giving (170, 85, 0). (200, 150, 50) gets the offset, giving
                                // (255, 255, 85).
                                var highIntensity = max > 192 ? 85 : 0;
                                var isBrownLevel = highIntensity == 0 && red > 128 && green > 128 && blue <= 128;
                                blue = (byte)((blue > 128 ? 170 : 0) + highIntensity);
                                green = (byte)((green > 128 ? (isBrownLevel ? 85 : 170) : 0) + highIntensity);
                                red = (byte)((red > 128 ? 170 : 0) + highIntensity);
                            }
                            break;
                        }
                    }

                    if (noise)
                    {
                        // An xorshift32 step with shifts 13, 17 and 5.
                        rng ^= rng << 13;
                        rng ^= rng >> 17;
                        rng ^= rng << 5;
                        // Three different bytes of the state pick the table entries, so each
                        // channel gets its own offset from a single step.
                        var noiseRed = noiseValues[(int)(rng >>> 16) & 255];
                        var noiseGreen = noiseValues[(int)(rng >>> 8) & 255];
                        var noiseBlue = noiseValues[(int)rng & 255];
                        // The sum is clamped to 0..255 before the byte cast, so noise saturates
                        // instead of wrapping.
                        red = (byte)Math.Clamp(red + noiseRed, 0f, 255f);
                        green = (byte)Math.Clamp(green + noiseGreen, 0f, 255f);
                        blue = (byte)Math.Clamp(blue + noiseBlue, 0f, 255f);
                    }

                    // Rows outside the scanline pattern keep their values; dimmed rows go through
                    // the lookup table.
                    row[index] = lineBrightness == 1f ? blue : scanlineValues[blue];
                    row[index + 1] = lineBrightness == 1f ? green : scanlineValues[green];
                    row[index + 2] = lineBrightness == 1f ? red : scanlineValues[red];
                }
            }

            try
            {
                // Images of at least 262,144 pixels, such as 512 by 512, run their rows on up to
                // four threads. Smaller ones run on the calling thread.
                if ((long)width * height >= 256 * 1024 && Environment.ProcessorCount > 1)
                {
                    Parallel.For(0, height,
                        new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount) },
                        ProcessRow);
                }
                else
                {
                    for (var y = 0; y < height; y++)
                    {
                        ProcessRow(y);
                    }
                }
            }
            finally
            {
                // Unlocking in finally releases the buffer even if a row throws.
                bmp.UnlockBits(data);
            }
        }

        /// <summary>
        /// Applies a phosphor bloom: the buffer is shrunk to a quarter with bicubic interpolation,
        /// scaled back up bilinearly and alpha-composited over the original, weighted by the
        /// low-resolution alpha and the intensity.
        /// </summary>
        private static unsafe void ApplyBloom(Bitmap bmp, float intensity)
        {
            var width = bmp.Width;
            var height = bmp.Height;
            // The low-resolution copy is a quarter of each dimension and at least 1, so 640 by 480
            // becomes 160 by 120.
            var lowWidth = Math.Max(1, width / 4);
            var lowHeight = Math.Max(1, height / 4);

            using var lowResolution = new Bitmap(lowWidth, lowHeight, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(lowResolution))
            {
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bicubic;
                // Drawing the whole bitmap into the smaller one performs the bicubic downscale.
                graphics.DrawImage(bmp, 0, 0, lowResolution.Width, lowResolution.Height);
            }

            lowWidth = lowResolution.Width;
            lowHeight = lowResolution.Height;
            // The intensity becomes an 8-bit weight: 0.25 gives (int)(63.75 + 0.5) = 64.
            var strength = (int)(Math.Clamp(intensity, 0f, 1f) * 255f + 0.5f);

            // Per-column blend coefficients are constant for all rows: the bilinear source
            // position and its 8-bit fraction are hoisted out of the per-pixel loop.
            var left = new int[width];
            var right = new int[width];
            var fraction = new int[width];
            for (var x = 0; x < width; x++)
            {
                // Maps the center of each full-resolution column onto the low-resolution grid.
                // With width 640 and low width 160, column 10 maps to 10.5 * 160 / 640 - 0.5 =
                // 2.125, giving left 2, right 3 and fraction 32 of 256.
                var sourceX = Math.Clamp(((x + 0.5f) * lowWidth / width) - 0.5f, 0f, lowWidth - 1);
                left[x] = (int)sourceX;
                right[x] = Math.Min(left[x] + 1, lowWidth - 1);
                fraction[x] = (int)((sourceX - left[x]) * 256f);
            }

            // The low-resolution buffer is locked first and unlocked last; the nested finally
            // blocks release both locks in reverse order.
            var lowData = lowResolution.LockBits(new Rectangle(0, 0, lowWidth, lowHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var fullData = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                try
                {
                    var lowPointer = (byte*)lowData.Scan0;
                    var fullPointer = (byte*)fullData.Scan0;
                    void BlendRow(int y)
                    {
                        // Rows use the same center mapping as columns, and the lower row index
                        // clamps at the last low-resolution row.
                        var sourceY = Math.Clamp(((y + 0.5f) * lowHeight / height) - 0.5f, 0f, lowHeight - 1);
                        var ty = (int)sourceY;
                        var lowerFraction = (int)((sourceY - ty) * 256f);
                        var rowTop = lowPointer + (ty * lowData.Stride);
                        var rowBottom = lowPointer + (Math.Min(ty + 1, lowHeight - 1) * lowData.Stride);
                        var destination = fullPointer + (y * fullData.Stride);
                        for (var x = 0; x < width; x++)
                        {
                            var topLeft = rowTop + (left[x] * 4);
                            var topRight = rowTop + (right[x] * 4);
                            var bottomLeft = rowBottom + (left[x] * 4);
                            var bottomRight = rowBottom + (right[x] * 4);
                            var front = destination + (x * 4);
                            var topLeftPixel = *(uint*)topLeft;
                            // Opaque quads whose four low-res samples equal the destination pixel
                            // blend to themselves, so they are skipped.
                            if (topLeftPixel >> 24 != 255 || topLeftPixel != *(uint*)topRight
                                || topLeftPixel != *(uint*)bottomLeft || topLeftPixel != *(uint*)bottomRight
                                || topLeftPixel != *(uint*)front)
                            {
                                var subX = fraction[x];
                                // The blend weight is the interpolated low-resolution alpha scaled
                                // by strength, so an opaque image with strength 64 gets a weight
                                // of 64.
                                var globalMask = Interpolate(topLeft[3], topRight[3], bottomLeft[3], bottomRight[3], subX, lowerFraction) * strength / 255;
                                var destinationAlpha = front[3];
                                var inverseAlpha = 255 - globalMask;
                                // Over-compositing of the alphas with rounding: an opaque
                                // destination stays at 64 + 191 = 255.
                                var newAlpha = globalMask + ((destinationAlpha * inverseAlpha + 127) / 255);
                                // A zero result would divide by zero in the translucent branch, so
                                // the pixel is left unchanged.
                                if (newAlpha != 0)
                                {
                                    for (var channel = 0; channel < 3; channel++)
                                    {
                                        var lowChannel = Interpolate(topLeft[channel], topRight[channel], bottomLeft[channel], bottomRight[channel], subX, lowerFraction);
                                        if (destinationAlpha == 255)
                                        {
                                            // For an opaque destination this is a rounded linear
                                            // mix. A low-resolution value of 200 over 100 with
                                            // weight 64 gives (12800 + 19100 + 127) / 255 = 125.
                                            front[channel] = (byte)((lowChannel * globalMask + (front[channel] * inverseAlpha) + 127) / 255);
                                        }
                                        else
                                        {
                                            // For a translucent destination, the channel is
                                            // weighted by its own alpha and the inverse weight,
                                            // added to the weighted bloom and divided by the new
                                            // alpha. Adding newAlpha / 2 rounds to the nearest
                                            // value.
                                            var alpha = front[channel] * destinationAlpha * inverseAlpha;
                                            front[channel] = (byte)(((lowChannel * globalMask) + ((alpha + 127) / 255) + (newAlpha / 2)) / newAlpha);
                                        }
                                    }
                                    front[3] = (byte)newAlpha;
                                }
                            }
                        }
                    }

                    if ((long)width * height >= 256 * 1024 && Environment.ProcessorCount > 1)
                    {
                        // Rows only write their own destination row; the low-res source is read-only.
                        Parallel.For(0, height,
                            new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount) },
                            BlendRow);
                    }
                    else
                    {
                        for (var y = 0; y < height; y++)
                        {
                            BlendRow(y);
                        }
                    }
                }
                finally
                {
                    bmp.UnlockBits(fullData);
                }
            }
            finally
            {
                lowResolution.UnlockBits(lowData);
            }
        }

        /// <summary>
        /// A bilinear mix in 8-bit fixed point: the four weights sum to 65,536, adding 32,768
        /// rounds, and the shift divides back. With a = c = 0, b = d = 255 and fx = 128, the result
        /// is 128 for any fy.
        /// </summary>
        private static int Interpolate(int a, int b, int c, int d, int fx, int fy)
        {
            return ((((a * (256 - fx)) + (b * fx)) * (256 - fy)) + (((c * (256 - fx)) + (d * fx)) * fy) + 32768) >> 16;
        }

        /// <summary>
        /// Applies a spherical distortion warp over the display buffer to simulate curved CRT glass.
        /// </summary>
        /// <param name="source">Source bitmap buffer.</param>
        /// <param name="factor">Distortion barrel shift strength.</param>
        /// <returns>The barrel-distorted bitmap buffer.</returns>
        private static unsafe Bitmap ApplyCurvature(Bitmap source, float factor)
        {
            var width = source.Width;
            var height = source.Height;
            // The new bitmap has the default 32bpp ARGB format and is cleared to black, so pixels
            // whose source falls outside the image stay black.
            var destination = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(destination))
            {
                graphics.Clear(Color.Black);
            }

            var sourceData = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var destData = destination.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

            var srcPtr = (byte*)sourceData.Scan0;
            var dstPtr = (byte*)destData.Scan0;

            var cx = width / 2f;
            var cy = height / 2f;

            for (var y = 0; y < height; y++)
            {
                // dx and dy run from -1 at the left and top edges toward 1, measured from the
                // image center.
                var dy = (y - cy) / cy;
                for (var x = 0; x < width; x++)
                {
                    var dx = (x - cx) / cx;
                    var r2 = (dx * dx) + (dy * dy);
                    // The sampling scale grows with the squared distance from the center, so outer
                    // pixels read from farther out. With factor 0.1, the top-left corner (dx = dy
                    // = -1, r2 = 2) reads from x = cx - 1.2 * cx, which is outside the image, so
                    // it stays black. The center reads from itself.
                    var invScale = 1f + (r2 * factor);
                    
                    var srcX = (int)(cx + (dx * invScale * cx));
                    var srcY = (int)(cy + (dy * invScale * cy));

                    if (srcX >= 0 && srcX < width && srcY >= 0 && srcY < height)
                    {
                        var indexDst = (y * destData.Stride) + (x * 4);
                        var indexSrc = (srcY * sourceData.Stride) + (srcX * 4);
                        dstPtr[indexDst] = srcPtr[indexSrc];
                        dstPtr[indexDst + 1] = srcPtr[indexSrc + 1];
                        dstPtr[indexDst + 2] = srcPtr[indexSrc + 2];
                        dstPtr[indexDst + 3] = srcPtr[indexSrc + 3];
                    }
                }
            }

            source.UnlockBits(sourceData);
            destination.UnlockBits(destData);
            // The caller owns the returned bitmap; the source is only read.
            return destination;
        }
    }
}
