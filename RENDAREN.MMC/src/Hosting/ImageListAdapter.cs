using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.MMC.Interop;
using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting
{
    /// <summary>
    /// COM exposure of a standard <see cref="ImageList"/> and an optional large one.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IImageList))]
    internal sealed class ImageListAdapter : IImageList
    {
        // ILSIF_LEAVE_* flags from MMC.
        private const int IlsifLeaveLargeIcon = 0x40000000;
        private const int IlsifLeaveSmallIcon = 0x20000000;
        private const int IlsifLeaveMask = 0x60000000;

        private readonly ImageList _target;
        private readonly ImageList? _largeTarget;

        /// <summary>Base added to a raw <c>nLoc</c> when there is no source item.</summary>
        private readonly Func<int> _currentIndexBase;

        /// <summary>
        /// Physical large-list indices written through the large target or through
        /// a write that supplied its own large image (see <c>SetPhysical</c>). These
        /// are the only large slots with real glyphs; every other large slot is
        /// populated from the standard write.
        /// </summary>
        private readonly HashSet<int> _realLargeIndices = [];

        /// <summary>
        /// Raw positions this list has been given an image for, used to describe the
        /// contents to the host. <see cref="ImageList.Images"/> cannot provide that
        /// view — the first write pads every lower position with empty bitmaps — so
        /// the record is by position. Records <c>(IndexBase, rawIndex)</c>; the
        /// physical index is <c>rawIndex + IndexBase</c>.
        /// </summary>
        private readonly HashSet<(int IndexBase, int RawIndex)> _writtenPositions = [];

        public ImageListAdapter(ImageList target, ImageList? largeTarget, Func<int> currentIndexBase)
        {
            _target = target;
            _largeTarget = largeTarget;
            _currentIndexBase = currentIndexBase;
        }

        private ImageListAdapter(ImageListAdapter shared, Func<int> indexBase)
            : this(shared._target, shared._largeTarget, indexBase)
        {
            _writtenPositions = shared._writtenPositions;
            _realLargeIndices = shared._realLargeIndices;
        }

        /// <summary>
        /// A view onto the same underlying image lists whose writes shift indices by
        /// <paramref name="indexBase"/>. It shares the lists and the write record with
        /// this instance.
        /// </summary>
        public ImageListAdapter BoundTo(Func<int> indexBase) => new(this, indexBase);

        public void ImageListSetIcon(nint pIcon, int nLoc)
        {
            SnapInDiagnostics.Trace($"ImageListSetIcon: pIcon=0x{pIcon:X}, nLoc=0x{nLoc:X}");
            if (pIcon == 0)
            {
                return;
            }

            bool leaveLarge = (nLoc & IlsifLeaveLargeIcon) != 0;
            bool leaveSmall = (nLoc & IlsifLeaveSmallIcon) != 0;
            int index = nLoc & ~IlsifLeaveMask;

            try
            {
                using var icon = Icon.FromHandle(pIcon);
                using var source = icon.ToBitmap();
                if (!leaveSmall)
                {
                    SetImage(_target, index, FitToSize(source, _target.ImageSize));
                }

                if (!leaveLarge && _largeTarget is not null)
                {
                    SetImage(_largeTarget, index, FitToSize(source, _largeTarget.ImageSize));
                }
            }
            catch (Exception ex)
            {
                SnapInDiagnostics.Trace("ImageListSetIcon: threw " + ex.GetType().Name + ": " + ex.Message);
                throw;
            }
            finally
            {
                // Managed code always owns and destroys the source handle.
                Native.Win32.DestroyIcon(pIcon);
            }
        }

        /// <summary>
        /// Scales the bitmap to the requested size; a bitmap that already has that
        /// size is copied as it is.
        /// </summary>
        private static Bitmap FitToSize(Bitmap source, Size targetSize)
        {
            if (source.Size == targetSize)
            {
                return new Bitmap(source);
            }

            var fit = new Bitmap(targetSize.Width, targetSize.Height);
            using (var g = Graphics.FromImage(fit))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(source, new Rectangle(Point.Empty, targetSize));
            }

            return fit;
        }

        public void ImageListSetStrip(nint pBMapSm, nint pBMapLg, int nStartLoc, int cMask)
        {
            SnapInDiagnostics.Trace($"ImageListSetStrip: pBMapSm=0x{pBMapSm:X}, pBMapLg=0x{pBMapLg:X}, nStartLoc={nStartLoc}, cMask=0x{cMask:X6}, target.ImageSize={_target.ImageSize}");
            if (pBMapSm == 0)
            {
                return;
            }

            try
            {
                // The large strip is only applied when this adapter has a large list
                // and the snap-in supplied one.
                SplitStrip(_target, pBMapSm, nStartLoc, cMask);
                if (_largeTarget is not null && pBMapLg != 0)
                {
                    SplitStrip(_largeTarget, pBMapLg, nStartLoc, cMask);
                }
            }
            catch (Exception ex)
            {
                SnapInDiagnostics.Trace("ImageListSetStrip: threw " + ex.GetType().Name + ": " + ex.Message);
                throw;
            }
            finally
            {
                Native.Win32.DeleteObject(pBMapSm);
                if (pBMapLg != 0)
                {
                    Native.Win32.DeleteObject(pBMapLg);
                }
            }
        }

        /// <summary>
        /// Splits a horizontal strip into square cells as tall as the strip and writes
        /// each cell to its own position, starting at <paramref name="nStartLoc"/>.
        /// Opaque strips are color-keyed on <paramref name="cMask"/>; strips carrying
        /// real alpha are taken as they are.
        /// </summary>
        private void SplitStrip(ImageList target, nint hBitmap, int nStartLoc, int cMask)
        {
            Bitmap? convertedArgb = TryExtractRealArgbBitmap(hBitmap);
            bool preConverted = convertedArgb is not null;
            convertedArgb ??= Image.FromHbitmap(hBitmap);
            using var strip = convertedArgb;
            // A strip that reports no height must not divide by zero.
            int tall = Math.Max(1, strip.Height);
            int cell = tall;
            int count = strip.Width / cell;

            var key = ColorTranslator.FromWin32(cMask);

            // Appended as a run so the ones past the end exist before they are
            // written — one reserve per run, not one add per cell.
            if (nStartLoc >= 0)
            {
                ReserveImages(checked(_currentIndexBase() + nStartLoc), count);
            }

            for (int i = 0; i < count; i++)
            {
                var image = new Bitmap(cell, tall);
                using (var g = Graphics.FromImage(image))
                {
                    g.DrawImage(strip, new Rectangle(0, 0, cell, tall), new Rectangle(i * cell, 0, cell, tall), GraphicsUnit.Pixel);
                }

                if (!preConverted)
                {
                    image.MakeTransparent(key);
                }

                var fitted = image.Size == target.ImageSize ? image : FitToSize(image, target.ImageSize);
                if (!ReferenceEquals(fitted, image))
                {
                    image.Dispose();
                }

                SetImage(target, nStartLoc + i, fitted);
            }
        }

        public void SetBitmapWithTransparency(int nLoc, nint hBitmap, int transparentColorRef)
        {
            if (hBitmap == 0)
            {
                return;
            }

            try
            {
                var image = TryExtractRealArgbBitmap(hBitmap)
                    ?? ColorKeyedFallback(hBitmap, transparentColorRef);
                SetImage(_target, nLoc, image);
            }
            finally
            {
                Native.Win32.DeleteObject(hBitmap);
            }
        }

        public void SetLargeBitmapWithTransparency(int nLoc, nint hBitmap, int transparentColorRef)
        {
            if (hBitmap == 0)
            {
                return;
            }

            try
            {
                if (_largeTarget is not null)
                {
                    using var image = TryExtractRealArgbBitmap(hBitmap)
                        ?? ColorKeyedFallback(hBitmap, transparentColorRef);
                    SetImage(_largeTarget, nLoc, FitToSize(image, _largeTarget.ImageSize));
                }
            }
            finally
            {
                Native.Win32.DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Copies the bitmap: a bitmap carrying real alpha is copied as 32bpp ARGB,
        /// any other bitmap is color-keyed on <paramref name="transparentColorRef"/>.
        /// </summary>
        internal static Bitmap CopyBitmap(nint hBitmap, int transparentColorRef)
        {
            return TryExtractRealArgbBitmap(hBitmap)
                ?? ColorKeyedFallback(hBitmap, transparentColorRef);
        }

        private static Bitmap ColorKeyedFallback(nint hBitmap, int transparentColorRef)
        {
            var image = Image.FromHbitmap(hBitmap);
            image.MakeTransparent(ColorTranslator.FromWin32(transparentColorRef));
            return image;
        }

        /// <summary>
        /// Reads the bitmap's pixels as top-down 32bpp and returns them as a
        /// <see cref="PixelFormat.Format32bppArgb"/> bitmap, or <c>null</c> when the
        /// bitmap cannot be read or carries no alpha at all.
        /// </summary>
        internal static Bitmap? TryExtractRealArgbBitmap(nint hBitmap)
        {
            var info = default(Native.Win32.BITMAP);
            if (Native.Win32.GetObject(hBitmap, Marshal.SizeOf<Native.Win32.BITMAP>(), ref info) == 0
                || info.bmWidth <= 0 || info.bmHeight <= 0)
            {
                return null;
            }

            int width = info.bmWidth;
            int height = info.bmHeight;
            var header = new Native.Win32.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<Native.Win32.BITMAPINFOHEADER>(),
                biWidth = width,
                biHeight = -height, // top-down rows
                biPlanes = 1,
                biBitCount = 32,
                biCompression = Native.Win32.BI_RGB,
            };

            var raw = new byte[width * height * 4];
            var screen = Native.Win32.GetDC(0);
            if (screen == 0)
            {
                return null;
            }

            try
            {
                if (Native.Win32.GetDIBits(screen, hBitmap, 0, (uint)height, raw, ref header, 0) == 0)
                {
                    return null;
                }
            }
            finally
            {
                Native.Win32.ReleaseDC(0, screen);
            }

            bool hasAlpha = false;
            for (int i = 3; i < raw.Length; i += 4)
            {
                if (raw[i] != 0)
                {
                    hasAlpha = true;
                    break;
                }
            }

            if (!hasAlpha)
            {
                return null; // opaque artwork: the color-keyed path wins
            }

            var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var rect = new Rectangle(0, 0, width, height);
            var data = result.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                Marshal.Copy(raw, 0, data.Scan0, raw.Length);
            }
            finally
            {
                result.UnlockBits(data);
            }

            return result;
        }

        public bool HasImageAt(int indexBase, int rawIndex) => _writtenPositions.Contains((indexBase, rawIndex));

        public Image? GetImageAt(int indexBase, int rawIndex) => GetPhysical(_target, rawIndex + indexBase);

        public Image? GetLargeImageAt(int indexBase, int rawIndex)
        {
            return _largeTarget is not null ? GetPhysical(_largeTarget, rawIndex + indexBase) : null;
        }

        public bool HasRealLargeImage(int physicalIndex) => _realLargeIndices.Contains(physicalIndex);

        public void SetImageAt(int indexBase, int rawIndex, Image image, Image? largeImage = null)
        {
            _writtenPositions.Add((indexBase, rawIndex));
            SetPhysical(rawIndex + indexBase, image, largeImage);
        }

        private void SetImage(ImageList target, int index, Image image)
        {
            if (index < 0)
            {
                return;
            }

            // Resolve once, before the index is offset, so the recorded position is
            // the raw one the snap-in asked for.
            int indexBase = _currentIndexBase();
            _writtenPositions.Add((indexBase, index));
            index += indexBase;

            if (target == _largeTarget)
            {
                PutPhysical(target, index, image);
                _realLargeIndices.Add(index);

                // When the standard list is drawn larger than 16 px, the large image
                // also replaces the standard one at the same position.
                if (_target.ImageSize.Width > 16)
                {
                    using var copy = new Bitmap(image);
                    PutPhysical(_target, index, FitToSize(copy, _target.ImageSize));
                }
            }
            else
            {
                SetPhysical(index, image, largeImage: null);
            }
        }

        /// <summary>
        /// Writes an image at a physical index, growing the list as needed.
        /// </summary>
        public void SetPhysical(int index, Image image, Image? largeImage)
        {
            // A negative location is not a valid index.
            if (index < 0)
            {
                return;
            }

            var standard = largeImage is not null && _target.ImageSize.Width > 16
                ? largeImage
                : image;

            using var standardCopy = standard.Size == _target.ImageSize ? null : new Bitmap(standard);
            PutPhysical(_target, index, standardCopy is null
                ? standard
                : FitToSize(standardCopy, _target.ImageSize));

            if (_largeTarget is null)
            {
                return;
            }

            if (largeImage is not null)
            {
                using var largeCopy = new Bitmap(largeImage);
                PutPhysical(_largeTarget, index, FitToSize(largeCopy, _largeTarget.ImageSize));
                _realLargeIndices.Add(index);
            }
            else if (!_realLargeIndices.Contains(index))
            {
                using var copy = new Bitmap(image);
                PutPhysical(_largeTarget, index, FitToSize(copy, _largeTarget.ImageSize));
            }
        }

        private static Image? GetPhysical(ImageList list, int index)
        {
            return index >= 0 && index < list.Images.Count ? list.Images[index] : null;
        }

        /// <summary>
        /// Grows both lists so the run <paramref name="start"/> ..
        /// <c>start + count - 1</c> is addressable.
        /// </summary>
        internal void ReserveImages(int start, int count)
        {
            if (count <= 0)
            {
                return;
            }

            int end = checked(start + count - 1);
            GrowPhysical(_target, end, null);
            if (_largeTarget is not null)
            {
                GrowPhysical(_largeTarget, end, null);
            }
        }

        /// <summary>
        /// Puts an image at a position: appends it when the list has to grow,
        /// otherwise replaces the existing image without disposing it.
        /// </summary>
        private static void PutPhysical(ImageList list, int index, Image image)
        {
            if (GrowPhysical(list, index, image))
            {
                return;
            }

            list.Images[index] = image;
        }

        /// <summary>
        /// Extends a list with empty images so <paramref name="index"/> becomes
        /// addressable; the last new position takes <paramref name="lastImage"/> when
        /// given. Returns true if the list had to grow.
        /// </summary>
        private static bool GrowPhysical(ImageList list, int index, Image? lastImage)
        {
            if (index < list.Images.Count)
            {
                return false;
            }

            var missing = new Image[index - list.Images.Count + 1];
            for (int i = 0; i < missing.Length - 1; i++)
            {
                missing[i] = new Bitmap(list.ImageSize.Width, list.ImageSize.Height);
            }

            missing[^1] = lastImage ?? new Bitmap(list.ImageSize.Width, list.ImageSize.Height);
            list.Images.AddRange(missing);
            return true;
        }
    }
}
