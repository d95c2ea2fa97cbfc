/*
 * Holds a tall image as a series of horizontal PNG strips in a private temporary directory, so
 * only one strip at a time needs to be in memory as a bitmap. Append copies source pixels into new
 * strips through AppendRegion and StoreStrip, which records each strip's top row and grows Height.
 * Preview and Crop reopen only the strip files their region intersects, while ResizeWidth streams
 * every row in order through RowReader. Append, Preview, Crop and ResizeWidth throw once the
 * object is disposed, and Dispose deletes the directory with its strips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace FrameRoll {
    public sealed class CaptureImage : IDisposable {
        private readonly string directory;
        /// <summary>
        /// Strips in top-to-bottom order; each one's Top equals the sum of the heights before it,
        /// which Preview and Crop rely on to map image rows to rows inside a strip file.
        /// </summary>
        private readonly List<Strip> strips = new List<Strip>();
        private bool disposed;

        public CaptureImage(int width) {
            // The upper limit keeps Width * 3, the byte length of one 24-bit row used for the row
            // buffers, within int range.
            if (width <= 0 || width > 715827882)
                throw new ArgumentOutOfRangeException("width");
            Width = width;
            // A fresh GUID name gives each instance, including the copies made by Crop and
            // ResizeWidth, its own directory, so strip file names never collide between instances.
            directory = Path.Combine(Path.GetTempPath(), "FrameRoll-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public static CaptureImage FromBitmap(Bitmap bitmap) {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            var result = new CaptureImage(bitmap.Width);
            // If appending fails, the new instance is disposed so its temporary directory is
            // removed, and the exception is rethrown.
            try {
                result.Append(bitmap);
                return result;
            } catch {
                result.Dispose();
                throw;
            }
        }

        public void Append(Bitmap bitmap) {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            Append(bitmap, 0, bitmap.Height);
        }

        public void Append(Bitmap bitmap, int top, int height) {
            if (bitmap == null) throw new ArgumentNullException("bitmap");
            if (bitmap.Width != Width)
                throw new ArgumentException("Every capture strip must have the same width.", "bitmap");
            // The bound is written as top > bitmap.Height - height so that top + height cannot
            // overflow; for a 100-row bitmap, top 60 with height 40 passes and top 61 fails.
            if (top < 0 || height <= 0 || top > bitmap.Height - height)
                throw new ArgumentOutOfRangeException("height", "The strip must lie inside the source image.");
            AppendRegion(bitmap, new Rectangle(0, top, Width, height));
        }

        private void AppendRegion(Bitmap bitmap, Rectangle region) {
            ThrowIfDisposed();
            // Copying into a 24-bit strip of exactly the region's size fixes the stored pixel
            // format; clearing to white first means transparent source pixels end up white.
            using (var strip = new Bitmap(Width, region.Height, PixelFormat.Format24bppRgb)) {
                using (var graphics = Graphics.FromImage(strip)) {
                    graphics.Clear(Color.White);
                    // Source and destination rectangles have the same size, so nearest-neighbour
                    // with a half-pixel offset copies pixels one to one without blending
                    // neighbours.
                    graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    graphics.DrawImage(bitmap, new Rectangle(0, 0, Width, region.Height),
                        region, GraphicsUnit.Pixel);
                }
                StoreStrip(strip);
            }
        }

        private void StoreStrip(Bitmap strip) {
            // The check runs before the file is written, so a failing append leaves Height and the
            // strip list unchanged.
            if (Height > int.MaxValue - strip.Height)
                throw new InvalidOperationException(
                    "This capture has reached the PNG format's maximum height.");
            // Files are named by strip index, which is unique within this instance's directory.
            string file = Path.Combine(directory, strips.Count.ToString(CultureInfo.InvariantCulture) + ".png");
            strip.Save(file, ImageFormat.Png);
            strips.Add(new Strip { Path = file, Top = Height, Height = strip.Height });
            Height += strip.Height;
        }

        public Bitmap Preview(int maxWidth, int maxHeight) {
            return Preview(new Rectangle(0, 0, Width, Height), maxWidth, maxHeight);
        }

        public Bitmap Preview(Rectangle region, int maxWidth, int maxHeight) {
            region = GetRegion(region);
            if (maxWidth <= 0) throw new ArgumentOutOfRangeException("maxWidth");
            if (maxHeight <= 0) throw new ArgumentOutOfRangeException("maxHeight");
            // Scale is capped at 1, so a preview never enlarges; for a 1000x4000 region with
            // limits 500x500 the scale is 0.125, giving a 125x500 bitmap.
            double scale = Math.Min(1, Math.Min((double)maxWidth / region.Width, (double)maxHeight / region.Height));
            int w = Math.Max(1, (int)Math.Round(region.Width * scale));
            int h = Math.Max(1, (int)Math.Round(region.Height * scale));

            var result = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            try {
                using (var graphics = Graphics.FromImage(result)) {
                    // At scale 1 pixels are copied unchanged; any downscale uses bicubic
                    // filtering.
                    graphics.InterpolationMode = scale == 1
                        ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                    graphics.PixelOffsetMode = PixelOffsetMode.Half;
                    foreach (Strip strip in strips) {
                        Rectangle intersection = Rectangle.Intersect(region, new Rectangle(0, strip.Top, Width, strip.Height));
                        if (intersection.Height <= 0) continue;
                        // Both edges use the same rounding, so the bottom of one strip equals the
                        // top of the next and strips tile without gaps or overlap; a strip that
                        // rounds to zero destination rows is skipped.
                        int destinationTop = (int)Math.Round((intersection.Top - region.Top) * (double)h / region.Height);
                        int destinationBottom = (int)Math.Round((intersection.Bottom - region.Top) * (double)h / region.Height);
                        if (destinationTop == destinationBottom) continue;
                        // Shifts the intersection from image rows to rows within the strip file
                        // before drawing.
                        intersection.Offset(0, -strip.Top);
                        using (var source = new Bitmap(strip.Path))
                            graphics.DrawImage(source, new Rectangle(0, destinationTop, w, destinationBottom - destinationTop),
                                intersection, GraphicsUnit.Pixel);
                    }
                }
                return result;
            } catch {
                result.Dispose();
                throw;
            }
        }

        public CaptureImage Crop(Rectangle region) {
            region = GetRegion(region);
            // The copy gets its own temporary directory; each intersecting strip contributes one
            // new strip, so strip boundaries inside the region are kept.
            var result = new CaptureImage(region.Width);
            try {
                foreach (Strip strip in strips) {
                    Rectangle intersection = Rectangle.Intersect(region,
                        new Rectangle(0, strip.Top, Width, strip.Height));
                    if (intersection.Height <= 0) continue;
                    intersection.Offset(0, -strip.Top);
                    using (var source = new Bitmap(strip.Path))
                        result.AppendRegion(source, intersection);
                }
                return result;
            } catch {
                result.Dispose();
                throw;
            }
        }

        public CaptureImage ResizeWidth(int width) {
            ThrowIfDisposed();
            if (width <= 0 || width > 715827882) throw new ArgumentOutOfRangeException("width");
            // Same width returns a full copy through Crop rather than this instance, so the caller
            // always receives a separate image to dispose.
            if (width == Width) return Crop(new Rectangle(0, 0, Width, Height));
            // Height scales in proportion and is at least one row; resizing 1000x3000 to width 500
            // gives 1500 rows.
            double scaledHeight = Math.Max(1, Math.Round(Height * (double)width / Width));
            if (scaledHeight > int.MaxValue) throw new InvalidOperationException(
                "The resized image would exceed the PNG format's maximum height.");
            var result = new CaptureImage(width);
            try {
                using (RowReader reader = OpenReader())
                    WriteResizedStrips(reader, result, (int)scaledHeight);
                return result;
            } catch {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Bilinear resampling that streams source rows: upper and lower hold two adjacent source
        /// rows as RGB bytes, and each output row blends them with fixed-point weights from Sample.
        /// Because a row's vertical Start never decreases as the output row grows, the reader is
        /// only ever asked for the next row.
        /// </summary>
        private void WriteResizedStrips(RowReader reader, CaptureImage result, int height) {
            // Horizontal sample positions are the same for every output row, so they are computed
            // once.
            var samples = new Sample[result.Width];
            for (int x = 0; x < samples.Length; x++)
                samples[x] = new Sample(x, Width, result.Width);
            var upper = new byte[Width * 3];
            var lower = new byte[upper.Length];
            var output = new byte[result.Width * 3];
            int nextUpper = 0;
            reader.Read(upper);
            // A one-row image has no second row, so lower duplicates upper and the vertical blend
            // returns that row.
            if (Height > 1) reader.Read(lower);
            else Buffer.BlockCopy(upper, 0, lower, 0, upper.Length);

            // 4 MiB bounds the native bitmap's working set while amortizing PNG writes.
            int stripHeight = Math.Max(1, Math.Min(256, 4 * 1024 * 1024 / output.Length));
            // With an output width of 1000 a row takes 3000 bytes and 4 MiB allows 1398 rows, so
            // strips of 256 rows are used; a row over 4 MiB still yields one-row strips.
            for (int top = 0; top < height; top += stripHeight) {
                int rows = Math.Min(stripHeight, height - top);
                using (var strip = new Bitmap(result.Width, rows, PixelFormat.Format24bppRgb)) {
                    BitmapData data = strip.LockBits(new Rectangle(0, 0, result.Width, rows),
                        ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                    try {
                        for (int y = 0; y < rows; y++) {
                            Sample vertical = new Sample(top + y, Height, height);
                            // Advances until upper is source row vertical.Start; each step swaps
                            // the buffers so the old lower row becomes upper and only one new row
                            // is read, and past the last source row lower repeats upper.
                            while (nextUpper < vertical.Start) {
                                var current = upper;
                                upper = lower;
                                lower = current;
                                nextUpper++;
                                if (nextUpper + 1 < Height) reader.Read(lower);
                                else Buffer.BlockCopy(upper, 0, lower, 0, upper.Length);
                            }
                            for (int x = 0; x < samples.Length; x++) {
                                Sample horizontal = samples[x];
                                for (int channel = 0; channel < 3; channel++) {
                                    int left = horizontal.Start * 3 + channel;
                                    int right = horizontal.End * 3 + channel;
                                    // Each Sample's weights sum to 256, so the horizontal blends
                                    // are scaled by 256 and the vertical blend by 65536; adding
                                    // 32768 before shifting right by 16 rounds to the nearest
                                    // byte.
                                    int topValue = upper[left] * horizontal.StartWeight
                                        + upper[right] * horizontal.EndWeight;
                                    int bottomValue = lower[left] * horizontal.StartWeight
                                        + lower[right] * horizontal.EndWeight;
                                    // Input rows are RGB, while the locked 24-bit bitmap stores
                                    // each pixel as blue, green, red, hence index 2 - channel.
                                    output[x * 3 + 2 - channel] = (byte)(
                                        (topValue * vertical.StartWeight
                                        + bottomValue * vertical.EndWeight + 32768) >> 16);
                                }
                            }
                            // Each row is copied at its stride offset because locked rows can be
                            // padded beyond Width * 3 bytes.
                            Marshal.Copy(output, 0, IntPtr.Add(data.Scan0, y * data.Stride), output.Length);
                        }
                    } finally {
                        // Unlocking in finally releases the bits even if a row fails; the strip is
                        // stored only after unlocking so the written pixels are what gets saved.
                        strip.UnlockBits(data);
                    }
                    result.StoreStrip(strip);
                }
            }
        }

        /// <summary>
        /// Clips the requested region to the image; a region entirely outside, or any region while
        /// Height is 0, throws.
        /// </summary>
        private Rectangle GetRegion(Rectangle region) {
            ThrowIfDisposed();
            Rectangle result = Rectangle.Intersect(region, new Rectangle(0, 0, Width, Height));
            if (result.Width <= 0 || result.Height <= 0)
                throw new ArgumentOutOfRangeException("region", "Select an area inside the capture.");
            return result;
        }

        /// <summary>
        /// With exactly one strip, that strip's file is already a PNG of the whole image and is
        /// copied byte for byte; otherwise it returns false and writes nothing.
        /// </summary>
        internal bool CopySinglePngTo(Stream stream) {
            ThrowIfDisposed();
            if (strips.Count != 1) return false;
            using (FileStream source = File.OpenRead(strips[0].Path)) source.CopyTo(stream);
            return true;
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it to release the locked strip
        /// bitmap.
        /// </summary>
        internal RowReader OpenReader() {
            ThrowIfDisposed();
            if (Height == 0) throw new InvalidOperationException("There is no screenshot to export.");
            return new RowReader(this);
        }

        private void ThrowIfDisposed() {
            if (disposed) throw new ObjectDisposedException("CaptureImage");
        }

        public void Dispose() {
            if (disposed) return;
            disposed = true;
            // Only IO and access errors from deleting are ignored, so a file still in use can
            // leave the directory behind while disposal is still marked done.
            try { Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private sealed class Strip {
            public string Path;
            public int Top, Height;
        }

        /// <summary>
        /// Maps an output pixel to two neighbouring source pixels with 8-bit weights by aligning
        /// pixel centres. For source size 4 and target 2, pixel 0 maps to 0.5, giving Start 0, End
        /// 1 and weights 128 and 128; pixel 1 maps to 2.5, giving Start 2 and End 3. Positions are
        /// clamped to the source range, and at the last pixel End equals Start.
        /// </summary>
        private struct Sample {
            public readonly int Start, End, StartWeight, EndWeight;

            internal Sample(int pixel, int sourceSize, int targetSize) {
                double source = Math.Min(sourceSize - 1,
                    Math.Max(0.0, (pixel + 0.5) * sourceSize / targetSize - 0.5));
                Start = (int)source;
                End = Math.Min(Start + 1, sourceSize - 1);
                EndWeight = (int)Math.Round((source - Start) * 256);
                StartWeight = 256 - EndWeight;
            }
        }

        /// <summary>
        /// Returns the image's rows one at a time from top to bottom, keeping only the current
        /// strip file open and locked.
        /// </summary>
        internal sealed class RowReader : IDisposable {
            private readonly CaptureImage image;
            private readonly byte[] bgr;
            private int stripIndex, stripRow;
            private Bitmap bitmap;
            private BitmapData data;

            internal RowReader(CaptureImage image) {
                this.image = image;
                bgr = new byte[image.Width * 3];
            }

            internal void Read(byte[] rgb) {
                // When no strip is open or the current one is used up, the next strip file is
                // opened and locked; stripIndex advances only after locking succeeds.
                if (bitmap == null || stripRow == bitmap.Height) {
                    CloseStrip();
                    if (stripIndex >= image.strips.Count)
                        throw new EndOfStreamException("The screenshot ended before its last row.");
                    bitmap = new Bitmap(image.strips[stripIndex].Path);
                    // If locking fails the bitmap is disposed so the file is not held open.
                    try {
                        data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                            ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    } catch {
                        bitmap.Dispose();
                        bitmap = null;
                        throw;
                    }
                    stripIndex++;
                    stripRow = 0;
                }
                Marshal.Copy(IntPtr.Add(data.Scan0, stripRow * data.Stride), bgr, 0, bgr.Length);
                stripRow++;
                // Converts the stored blue, green, red order into RGB for the caller, whose buffer
                // must hold at least Width * 3 bytes.
                for (int i = 0; i < bgr.Length; i += 3) {
                    rgb[i] = bgr[i + 2];
                    rgb[i + 1] = bgr[i + 1];
                    rgb[i + 2] = bgr[i];
                }
            }

            private void CloseStrip() {
                if (bitmap == null) return;
                bitmap.UnlockBits(data);
                bitmap.Dispose();
                bitmap = null;
                data = null;
            }

            public void Dispose() { CloseStrip(); }
        }
    }
}
