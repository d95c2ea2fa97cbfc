/*
 * Writes a captured image to disk, either as a PNG or as a PDF whose pages each hold a horizontal
 * band of the image. Both formats use one path: rows come from the image's row reader, are
 * PNG-filtered one row at a time, and are deflated inside a hand-built zlib wrapper. The result is
 * then wrapped in IDAT chunks or in PDF image streams. PdfLayout decides how many rows go on each
 * page and where each band sits, before any file is touched. All writing goes through WriteFile,
 * which fills a temporary file beside the target and only then moves it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace FrameRoll {
    public static class Export {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly byte[] Empty = new byte[0];
        /// <summary>
        /// Built once, when the class is first used; WriteChunk looks up one entry per byte.
        /// </summary>
        private static readonly uint[] CrcTable = MakeCrcTable();

        public static void WritePng(CaptureImage image, string path) {
            if (image == null) throw new ArgumentNullException("image");
            WriteFile(path, delegate(Stream output) {
                // When the image can hand over a single ready PNG, that copy is the whole file and
                // nothing below is written.
                if (image.CopySinglePngTo(output)) return;
                using (CaptureImage.RowReader reader = image.OpenReader()) {
                output.Write(PngSignature, 0, PngSignature.Length);
                // Bytes 10 to 12 stay zero from the array initialisation, which in PNG selects
                // deflate compression, adaptive filtering and no interlace.
                byte[] header = new byte[13];
                SetUInt32(header, 0, (uint)image.Width);
                SetUInt32(header, 4, (uint)image.Height);
                // Bit depth 8 with colour type 2 means three 8-bit samples per pixel, matching the
                // width * 3 row buffers in WriteFilteredRows.
                header[8] = 8;
                header[9] = 2;
                WriteChunk(output, "IHDR", header, header.Length);
                // The whole zlib stream passes through this buffer, so it is split into IDAT
                // chunks of at most 65536 bytes; disposing writes the last partial chunk before
                // IEND.
                using (ImageDataChunks imageData = new ImageDataChunks(output)) {
                    WriteFilteredRows(imageData, reader, image.Width, image.Height);
                }
                WriteChunk(output, "IEND", Empty, 0);
                }
            });
        }

        /// <summary>
        /// Returns the number of pages written. paper must be "A4", "Letter" or "Fit image" in any
        /// letter case; pageHeights, when given, sets each page's image rows in order.
        /// </summary>
        public static int WritePdf(CaptureImage image, string path, string paper = "A4",
            bool landscape = false, IList<int> pageHeights = null) {
            if (image == null) throw new ArgumentNullException("image");
            if (image.Height == 0) throw new InvalidOperationException("There is no screenshot to export.");
            // Built before WriteFile, so a bad paper name or bad page heights throws before any
            // temporary file exists.
            PdfLayout layout = new PdfLayout(image, paper, landscape, pageHeights);
            WriteFile(path, delegate(Stream output) {
                using (CaptureImage.RowReader reader = image.OpenReader()) {
                    WritePdfDocument(output, image, reader, layout);
                }
            });
            return layout.PageCount;
        }

        /// <summary>
        /// Write-only stream that buffers everything written to it and emits each full 64 KiB
        /// buffer as one IDAT chunk; reading and seeking are unsupported.
        /// </summary>
        private sealed class ImageDataChunks : Stream {
            private readonly Stream output;
            private readonly byte[] chunk = new byte[65536];
            private int filled;

            internal ImageDataChunks(Stream output) {
                this.output = output;
            }

            public override bool CanWrite { get { return true; } }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override long Seek(long offset, SeekOrigin origin) {
                throw new NotSupportedException();
            }

            public override int Read(byte[] buffer, int offset, int count) {
                throw new NotSupportedException();
            }

            public override void SetLength(long value) {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Copies in pieces that fit the free space; writing 70000 bytes into an empty buffer
            /// emits one 65536-byte chunk and leaves 4464 bytes buffered.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count) {
                while (count != 0) {
                    int part = Math.Min(count, chunk.Length - filled);
                    Buffer.BlockCopy(buffer, offset, chunk, filled, part);
                    count -= part;
                    offset += part;
                    filled += part;
                    if (filled == chunk.Length) Flush();
                }
            }

            /// <summary>
            /// Returns early on an empty buffer, so flushing twice or disposing after a flush never
            /// writes a zero-length IDAT. It does not flush the underlying output.
            /// </summary>
            public override void Flush() {
                if (filled == 0) return;
                WriteChunk(output, "IDAT", chunk, filled);
                filled = 0;
            }

            protected override void Dispose(bool disposing) {
                if (disposing) Flush();
                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// Runs write against a new temporary file and moves it over path only after write returns
        /// and the stream is closed. An exception from write leaves any existing file at path
        /// untouched.
        /// </summary>
        private static void WriteFile(string path, Action<Stream> write) {
            string fullPath = Path.GetFullPath(path);
            string folder = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(folder)) throw new IOException("Choose a filename for the screenshot.");
            // Keeping it in the target's folder keeps it on the same volume, which File.Replace
            // requires.
            string temporary = Path.Combine(folder, ".FrameRoll-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // CreateNew fails instead of overwriting if the name already exists.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 65536)) {
                    write(output);
                }
                if (File.Exists(fullPath)) File.Replace(temporary, fullPath, null);
                else File.Move(temporary, fullPath);
            } finally { // Never leave an orphaned temporary file.
                // After a successful Replace or Move the temporary name is gone, and File.Delete
                // on a missing file does not throw; otherwise this removes the partial file.
                // Errors are swallowed so they cannot hide an exception from the try block.
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Writes a complete zlib stream of height filtered rows: a two-byte header, raw deflate
        /// data, then the big-endian Adler-32 of the uncompressed filtered bytes. output stays open
        /// afterwards.
        /// </summary>
        private static void WriteFilteredRows(Stream output, CaptureImage.RowReader reader,
            int width, int height) {
            // Three bytes per pixel; filtered has one more for the filter-type byte. previous
            // starts all zero.
            byte[] row = new byte[width * 3];
            byte[] previous = new byte[row.Length];
            byte[] filtered = new byte[row.Length + 1];
            uint sum1 = 1, sum2 = 0;
            output.WriteByte(120); // zlib, deflate, 32K window
            output.WriteByte(156);
            // leaveOpen keeps output usable for the trailer. Disposing the deflater flushes its
            // last block, so the checksum must come after this block.
            using (DeflateStream deflate = new DeflateStream(output,
                CompressionLevel.Optimal, true)) {
                for (int y = 0; y < height; y++) {
                    reader.Read(row);
                    FilterRow(row, previous, filtered, y == 0);
                    // The checksum covers exactly the bytes fed to the deflater, filter-type byte
                    // included.
                    AddAdler(filtered, ref sum1, ref sum2);
                    deflate.Write(filtered, 0, filtered.Length);
                    // The raw row just read becomes previous for the next row's Up filter, and the
                    // old previous buffer is reused for the next read, so the loop allocates
                    // nothing.
                    byte[] swap = previous;
                    previous = row;
                    row = swap;
                }
            }
            WriteUInt32(output, (sum2 << 16) | sum1);
        }

        /// <summary>
        /// Picks Sub or Up for one row by an estimated cost and writes the filter-type byte
        /// followed by the residues into filtered.
        /// </summary>
        private static void FilterRow(byte[] row, byte[] previous, byte[] filtered,
            bool first) {
            long subCost = 0, upCost = 0;
            for (int i = 0; i < row.Length; i++) {
                int left = i < 3 ? 0 : row[i - 3];
                // Minus binds tighter than &, so this is (row[i] - left) & 255, the Sub residue.
                int sub = row[i] - left & 255;
                int up = row[i] - previous[i] & 255;
                // Each residue is read as a signed byte and its magnitude summed, so small wraps
                // count as cheap. row[i] 10 with left 250 gives (10 - 250) & 255 = 16, cost 16; a
                // residue of 250 costs 6. Equal costs choose Up.
                subCost += sub < 128 ? sub : 256 - sub;
                upCost += up < 128 ? up : 256 - up;
            }
            // subFilter true selects PNG filter type 1 (Sub: subtract the same channel one pixel
            // left), otherwise type 2 (Up: subtract the byte above). The first row always takes
            // Sub because previous is still all zero there.
            bool subFilter = first || subCost < upCost;
            filtered[0] = (byte)(subFilter ? 1 : 2);
            if (subFilter) {
                for (int i = 0; i < 3; i++) filtered[i + 1] = row[i];
                for (int i = 3; i < row.Length; i++) filtered[i + 1] = (byte)(row[i] - row[i - 3]);
            } else {
                for (int i = 0; i < row.Length; i++) filtered[i + 1] = (byte)(row[i] - previous[i]);
            }
        }

        /// <summary>
        /// Adds values to a running Adler-32 held in sum1 and sum2. Calls over consecutive rows
        /// give the same result as one call over their concatenation; an empty array changes
        /// nothing.
        /// </summary>
        private static void AddAdler(byte[] values, ref uint sum1, ref uint sum2) {
            int start = 0;
            while (start < values.Length) {
                // 5552 bytes is the longest run the sums can absorb without 32-bit overflow, even
                // with every byte 255 and both sums starting just below 65521. Reducing after each
                // run keeps them in range.
                int end = start + Math.Min(5552, values.Length - start);
                while (start < end) {
                    sum1 += values[start++];
                    sum2 += sum1;
                }
                sum1 %= 65521;
                sum2 %= 65521;
            }
        }

        /// <summary>
        /// Writes a PDF 1.5 with catalog object 1 and page tree 2, then four objects per page, then
        /// a cross-reference stream. Page p owns objects 3 + 4p to 6 + 4p: page, content, image and
        /// image length. Page 0 gets 3 to 6 and page 1 gets 7 to 10.
        /// </summary>
        private static void WritePdfDocument(Stream output, CaptureImage image,
            CaptureImage.RowReader reader, PdfLayout layout) {
            // This bound keeps every object number computed below, the xref object included,
            // within int range.
            if (layout.PageCount > 0x1FFFFFFE) throw new InvalidOperationException("The PDF has too many pages. Choose a larger paper size or Fit image.");
            // Slot 0 stands for object 0, so each object's number equals its index here.
            List<long> offsets = new List<long> { 0 };
            WriteAscii(output, "%PDF-1.5\n");
            // A comment line with bytes above 127, the usual way a PDF marks itself as binary.
            byte[] marker = { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' };
            output.Write(marker, 0, marker.Length);
            BeginObject(output, offsets);
            WriteAscii(output, "<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            BeginObject(output, offsets);
            WriteAscii(output, "<< /Type /Pages /Count " + Whole(layout.PageCount) + " /Kids [");
            for (int p = 0; p < layout.PageCount; p++) WriteAscii(output, " " + Whole(3 + 4 * p) + " 0 R");
            WriteAscii(output, " ] >>\nendobj\n");
            int rows = image.Height;
            for (int p = 0; p < layout.PageCount; p++) {
                PageGeometry geometry = layout.GetPage(p, rows, image.Width);
                int pageNumber = BeginObject(output, offsets);
                WriteAscii(output, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "
                    + Measure(geometry.Width) + " " + Measure(geometry.Height)
                    + "] /Contents " + Whole(pageNumber + 1) + " 0 R /Resources << /XObject << /Image "
                    + Whole(pageNumber + 2) + " 0 R >> >> >>\nendobj\n");
                BeginObject(output, offsets);
                // cm scales the unit square to the drawn size and moves it to X, Y, so Do paints
                // the whole image there. content is ASCII only, so its character count equals its
                // byte count.
                string content = "q\n" + Measure(geometry.ImageWidth) + " 0 0 "
                    + Measure(geometry.ImageHeight) + " " + Measure(geometry.X) + " "
                    + Measure(geometry.Y) + " cm\n/Image Do\nQ\n";
                WriteAscii(output, "<< /Length " + Whole(content.Length) + " >>\nstream\n" + content + "endstream\nendobj\n");
                BeginObject(output, offsets);
                // Predictor 15 tells the reader that each row starts with a PNG filter-type byte,
                // matching WriteFilteredRows. /Length points to object pageNumber + 3 because the
                // compressed size is known only after writing.
                WriteAscii(output, "<< /Type /XObject /Subtype /Image /Width "
                    + Whole(image.Width) + " /Height " + Whole(geometry.Rows)
                    + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length "
                    + Whole(pageNumber + 3) + " 0 R /DecodeParms << /Predictor 15 /Colors 3 /BitsPerComponent 8 /Columns "
                    + Whole(image.Width) + " >> >>\nstream\n");
                // Needs a stream that reports Position; WriteFile supplies a FileStream.
                long imageStart = output.Position;
                WriteFilteredRows(output, reader, image.Width, geometry.Rows);
                long imageLength = output.Position - imageStart;
                WriteAscii(output, "\nendstream\nendobj\n");
                BeginObject(output, offsets);
                WriteAscii(output, Whole(imageLength) + "\nendobj\n");
                // One reader serves all pages, so each page consumes the next geometry.Rows rows,
                // and GetPage sees only what remains.
                rows -= geometry.Rows;
            }
            long xref = output.Position;
            // BeginObject records the xref object's own offset first, so /Size and the entries
            // below include it.
            BeginObject(output, offsets);
            WriteAscii(output, "<< /Type /XRef /Size " + Whole(offsets.Count) + " /Root 1 0 R /W [1 8 2] /Length "
                + Whole(offsets.Count * 11L) + " >>\nstream\n");
            byte[] entry = new byte[11];
            // Each entry follows /W [1 8 2]: a 1-byte type, an 8-byte big-endian offset and a
            // 2-byte generation, 11 bytes in all. Object 0 is written as type 0 with generation
            // 65535.
            entry[9] = entry[10] = 0xFF;
            output.Write(entry, 0, entry.Length);
            // Every other object is type 1, in use at a byte offset, with generation 0.
            entry[0] = 1;
            entry[9] = entry[10] = 0;
            for (int i = 1; i < offsets.Count; i++) {
                long offset = offsets[i];
                // Fills bytes 8 down to 1 from the low end, giving a big-endian offset.
                for (int b = 8; b > 0; b--) {
                    entry[b] = (byte)(offset & 255);
                    offset >>= 8;
                }
                output.Write(entry, 0, entry.Length);
            }
            // startxref gives the xref object's offset, taken before its header was written.
            WriteAscii(output, "\nendstream\nendobj\nstartxref\n" + Whole(xref) + "\n%%EOF\n");
        }

        /// <summary>
        /// The object number is the next list index; the current byte position is recorded for the
        /// cross-reference entry.
        /// </summary>
        private static int BeginObject(Stream output, List<long> offsets) {
            int number = offsets.Count;
            offsets.Add(output.Position);
            WriteAscii(output, Whole(number) + " 0 obj\n");
            return number;
        }

        /// <summary>
        /// Turns the paper choice and image size into a scale in points per pixel and a row count
        /// per page, then gives each page's size and placement.
        /// </summary>
        private sealed class PdfLayout {
            /// <summary>
            /// Neither side of a Fit image page exceeds this many points.
            /// </summary>
            private const double MaxPageSize = 14400;
            private const double PointsPerPixel = 0.75;
            private readonly bool fitImage;
            private readonly int rowsPerPage;
            private readonly int[] customRows;
            private readonly double width, height;
            private readonly double normalScale;

            internal PdfLayout(CaptureImage image, string paper, bool landscape,
                IList<int> pageHeights) {
                fitImage = string.Equals(paper, "Fit image", StringComparison.OrdinalIgnoreCase);
                if (fitImage) {
                    // For an image 1920 wide, min(0.75, 7.5) = 0.75, giving a 1440-point page and
                    // floor(14400 / 0.75) = 19200 rows per page. An image 40000 wide gets 0.36 and
                    // a 14400-point page.
                    normalScale = Math.Min(PointsPerPixel, MaxPageSize / image.Width);
                    width = image.Width * normalScale;
                    height = MaxPageSize;
                    rowsPerPage = (int)Math.Min(int.MaxValue,
                        Math.Floor(height / normalScale));
                } else {
                    // A null paper fails all three comparisons and throws below.
                    bool letter = string.Equals(paper, "Letter", StringComparison.OrdinalIgnoreCase);
                    if (!letter && !string.Equals(paper, "A4", StringComparison.OrdinalIgnoreCase)) {
                        throw new ArgumentException("Choose A4, Letter, or Fit image.", "paper");
                    }
                    // A4 is 210 by 297 mm expressed in points.
                    width = letter ? 612 : 595.275591;
                    height = letter ? 792 : 841.889764;
                    if (landscape) {
                        double swap = width; width = height; height = swap;
                    }
                    // A 18-point margin is kept on every side. A4 portrait, 1920 pixels wide:
                    // 559.28 / 1920 ≈ 0.2913, so floor(805.89 / 0.2913) = 2766 rows per page.
                    // A narrow image keeps 0.75 points per pixel, as Fit image does.
                    normalScale = Math.Min((width - 36) / image.Width, PointsPerPixel);
                    // Keeps at least one row per page, even if one scaled row is taller than the
                    // usable height.
                    rowsPerPage = Math.Max(1, (int)Math.Min(int.MaxValue,
                        Math.Floor((height - 36) / normalScale)));
                }
                if (pageHeights == null) {
                    // Ceiling division: 5000 rows at 2766 per page gives 1 + 4999 / 2766 = 2
                    // pages. WritePdf has already rejected a zero height.
                    PageCount = 1 + (image.Height - 1) / rowsPerPage;
                } else {
                    customRows = new int[pageHeights.Count];
                    // Summed as long so many large heights cannot overflow. An empty list sums to
                    // 0 and fails the height check for any non-empty image.
                    long total = 0;
                    for (int i = 0; i < customRows.Length; i++) {
                        int rows = pageHeights[i];
                        if (rows <= 0) throw new ArgumentException("Every PDF page must have at least one image row.", "pageHeights");
                        total += rows;
                        customRows[i] = rows;
                    }
                    if (total != image.Height) throw new ArgumentException("The page heights must add up to the full screenshot height.", "pageHeights");
                    PageCount = customRows.Length;
                }
            }

            internal int PageCount { get; private set; }

            /// <summary>
            /// remainingRows matters only without custom heights, where it shortens the last page.
            /// </summary>
            internal PageGeometry GetPage(int pageIndex, int remainingRows, int imageWidth) {
                int rows = customRows == null ? Math.Min(rowsPerPage, remainingRows) : customRows[pageIndex];
                if (fitImage) {
                    // Only custom heights can push rows * normalScale past 14400; then the scale
                    // shrinks so the page stays 14400 points tall. The page is exactly the drawn
                    // image, placed at the origin.
                    double scale = Math.Min(normalScale, MaxPageSize / rows);
                    return new PageGeometry(rows, imageWidth * scale, rows * scale,
                        imageWidth * scale, rows * scale, 0, 0);
                }
                // Shrinks a tall custom page so its image fits between the top and bottom margins.
                double factor = Math.Min(normalScale, (height - 36) / rows);
                double drawWidth = imageWidth * factor, drawHeight = rows * factor;
                // Centred horizontally. PDF y grows upward, so Y puts the image top 18 points
                // below the page top; the second A4 page above holds 2234 rows, about 650.74
                // points, so Y ≈ 173.15.
                return new PageGeometry(rows, width, height, drawWidth, drawHeight,
                    (width - drawWidth) / 2, height - 18 - drawHeight);
            }
        }

        private sealed class PageGeometry {
            internal readonly int Rows;
            internal readonly double Width, Height, ImageWidth, ImageHeight, X, Y;

            internal PageGeometry(int rows, double width, double height, double imageWidth,
                double imageHeight, double x, double y) {
                Rows = rows; Width = width; Height = height; ImageWidth = imageWidth;
                ImageHeight = imageHeight; X = x; Y = y;
            }
        }

        /// <summary>
        /// Invariant culture keeps the digits and sign the same on every machine's locale, as PDF
        /// syntax needs.
        /// </summary>
        private static string Whole(long value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Up to six decimals with trailing zeros dropped and a period as separator: 595.275591
        /// stays as written, 612.0 becomes "612".
        /// </summary>
        private static string Measure(double value) { return value.ToString("0.######", CultureInfo.InvariantCulture); }
        private static void WriteAscii(Stream output, string value) {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(value);
            output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// The reflected CRC-32 table that PNG chunk checksums use.
        /// </summary>
        private static uint[] MakeCrcTable() {
            uint[] table = new uint[256];
            for (uint i = 0; i < table.Length; i++) {
                uint v = i;
                for (int b = 0; b < 8; b++) v = (v & 1) == 1 ? 0xEDB88320U ^ (v >> 1) : v >> 1;
                table[i] = v;
            }
            return table;
        }

        /// <summary>
        /// Writes one PNG chunk: the big-endian length, the four-letter type, the first length
        /// bytes of data, then a CRC-32 over type and data but not the length.
        /// </summary>
        private static void WriteChunk(Stream output, string kind, byte[] bytes, int length) {
            byte[] kindBytes = System.Text.Encoding.ASCII.GetBytes(kind);
            WriteUInt32(output, (uint)length);
            output.Write(kindBytes, 0, kindBytes.Length);
            output.Write(bytes, 0, length);
            uint crc = 0xffffffffu;
            for (int i = 0; i < kindBytes.Length; i++) crc = CrcTable[(crc ^ kindBytes[i]) & 255] ^ (crc >> 8);
            for (int i = 0; i < length; i++) crc = CrcTable[(crc ^ bytes[i]) & 255] ^ (crc >> 8);
            WriteUInt32(output, crc ^ 0xffffffffu);
        }

        /// <summary>
        /// Most significant byte first, as PNG fields and the zlib trailer require.
        /// </summary>
        private static void SetUInt32(byte[] bytes, int offset, uint value) {
            bytes[offset] = (byte)(value >> 24);
            bytes[offset + 1] = (byte)(value >> 16);
            bytes[offset + 2] = (byte)(value >> 8);
            bytes[offset + 3] = (byte)value;
        }

        private static void WriteUInt32(Stream output, uint value) {
            byte[] bytes = new byte[4];
            SetUInt32(bytes, 0, value);
            output.Write(bytes, 0, 4);
        }
    }
}
