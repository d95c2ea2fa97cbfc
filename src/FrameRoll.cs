/*
 * Builds one tall image from repeated captures of a fixed screen rectangle. RollingSession drives
 * the sequence: Start takes the first frame, and each CaptureNext captures again.
 * ScrollFingerprint reduces each frame to greyscale column samples, and MeasureShift reports how
 * many rows the content moved up; only a positive shift appends rows to the CaptureImage. The
 * fingerprint of the last accepted frame and the latest bottom-inset strip carry over between
 * calls. Calls must run Start, any number of CaptureNext, then Finish, which hands the image to
 * the caller.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace FrameRoll
{
    // Stitches successive captures of a scrolling screen area into one tall
    // image. Rows covered by the top inset are taken from the first capture
    // only. Each later capture contributes the rows that scrolled into view
    // above the bottom inset. The last bottom-inset strip is appended when
    // the capture finishes.
    public sealed class RollingSession : IDisposable
    {
        readonly int topInset;
        readonly int bottomInset;
        /// <summary>
        /// Non-null only between a successful Start and Finish or Dispose, so it doubles as the
        /// started flag checked by RequireStarted.
        /// </summary>
        CaptureImage image;
        /// <summary>
        /// Fingerprint of the last frame that was added, so Unchanged or Unmatched frames never
        /// replace the comparison baseline.
        /// </summary>
        ScrollFingerprint previous;
        /// <summary>
        /// Bottom-inset strip of the newest added frame, held back until Finish so that only the
        /// final one reaches the image.
        /// </summary>
        Bitmap footer;
        bool disposed;
        bool finished;

        public RollingSession(Rectangle bounds, int topInset, int bottomInset)
        {
            if (bounds.Width < 16 || bounds.Height < 48)
                throw new ArgumentException(
                    "Choose a scroll area at least 16 × 48 pixels.", "bounds");
            // The long cast keeps a huge inset sum from overflowing past the check; the rule
            // guarantees MeasureShift an overlap of at least 48 rows.
            if (topInset < 0 || bottomInset < 0 ||
                (long)topInset + bottomInset > bounds.Height - 48)
                throw new ArgumentException(
                    "Keep at least 48 pixels between the top and bottom insets.");
            Bounds = bounds;
            this.topInset = topInset;
            this.bottomInset = bottomInset;
        }

        public Rectangle Bounds { get; private set; }
        /// <summary>
        /// Counts the full first frame plus every shift, which matches the image height after
        /// Finish appends the footer. Example: height 600, bottom inset 50, one shift of 30 gives
        /// 550 + 30 + 50 = 630.
        /// </summary>
        public int Height { get; private set; }
        public int CapturedFrames { get; private set; }

        public void Start()
        {
            ThrowIfUnavailable();
            if (image != null) throw new InvalidOperationException(
                "This rolling capture has already started.");
            using (var first = CaptureEngine.Capture(Bounds))
            {
                var firstPrint = new ScrollFingerprint(first);
                var captured = new CaptureImage(Bounds.Width);
                Bitmap stationaryFooter = null;
                // Fields are assigned only after both steps succeed, so a failed Start leaves the
                // session unstarted and it can be retried.
                try
                {
                    stationaryFooter = ExtractFooter(first);
                    // Passes start row 0 and a row count that stops above the bottom inset; the
                    // footer strip is appended later.
                    captured.Append(first, 0, Bounds.Height - bottomInset);
                }
                catch
                {
                    captured.Dispose();
                    if (stationaryFooter != null) stationaryFooter.Dispose();
                    throw;
                }
                footer = stationaryFooter;
                image = captured;
                previous = firstPrint;
                Height = Bounds.Height;
                CapturedFrames = 1;
            }
        }

        public RollingFrameStatus CaptureNext()
        {
            RequireStarted();
            using (var current = CaptureEngine.Capture(Bounds))
            {
                var currentPrint = new ScrollFingerprint(current);
                // Compares only the band between the insets, so a fixed header or footer cannot
                // mask the motion.
                var shift = ScrollFingerprint.MeasureShift(
                    previous, currentPrint, topInset,
                    Bounds.Height - bottomInset);
                if (shift == 0) return RollingFrameStatus.Unchanged;
                if (shift < 0) return RollingFrameStatus.Unmatched;
                // The checked sum runs before any append, so an overflow throws while the session
                // is still unchanged.
                var nextHeight = checked(Height + shift);
                var nextFooter = ExtractFooter(current);
                try
                {
                    // The shifted-in rows are the last shift rows above the bottom inset. Example:
                    // height 600, inset 50, shift 30 gives start row 520 and count 30.
                    image.Append(current,
                        Bounds.Height - bottomInset - shift, shift);
                }
                catch
                {
                    if (nextFooter != null) nextFooter.Dispose();
                    throw;
                }
                // The old strip is released only after the append succeeds, so a failure keeps the
                // previous footer valid.
                if (footer != null) footer.Dispose();
                footer = nextFooter;
                previous = currentPrint;
                Height = nextHeight;
                CapturedFrames++;
                return RollingFrameStatus.Added;
            }
        }

        public CaptureImage Finish()
        {
            RequireStarted();
            if (footer != null)
            {
                image.Append(footer, 0, bottomInset);
                footer.Dispose();
                footer = null;
            }
            // Ownership passes to the caller; image is cleared so that Dispose will not release
            // the returned object.
            var result = image;
            image = null;
            previous = null;
            // Any later Start, CaptureNext or Finish now throws through ThrowIfUnavailable.
            finished = true;
            return result;
        }

        Bitmap ExtractFooter(Bitmap frame)
        {
            if (bottomInset == 0) return null;
            var area = new Rectangle(
                0, frame.Height - bottomInset, frame.Width, bottomInset);
            // Copies the strip to a separate bitmap, so it stays valid after the source frame is
            // disposed.
            return frame.Clone(area, PixelFormat.Format32bppRgb);
        }

        void RequireStarted()
        {
            ThrowIfUnavailable();
            if (image == null) throw new InvalidOperationException(
                "Start the rolling capture first.");
        }

        void ThrowIfUnavailable()
        {
            // Disposal is checked before completion, so a session that was finished and then
            // disposed reports ObjectDisposedException.
            if (disposed) throw new ObjectDisposedException("RollingSession");
            if (finished) throw new InvalidOperationException(
                "This rolling capture has finished.");
        }

        /// <summary>
        /// Safe to call more than once and before Start, since each release is guarded by a null
        /// check.
        /// </summary>
        public void Dispose()
        {
            if (image != null) image.Dispose();
            if (footer != null) footer.Dispose();
            image = null;
            footer = null;
            previous = null;
            disposed = true;
        }
    }
    // Measures vertical motion between two captures of the same area by
    // comparing greyscale samples taken from evenly spaced columns. A coarse
    // pass ranks every candidate shift, the best few are compared again at
    // full resolution, and an ambiguous or poor match is rejected.
    internal sealed class ScrollFingerprint
    {
        /// <summary>
        /// Size of the shortlist carried from the coarse pass to the full-resolution pass; it is
        /// also the smallest overlap MeasureShift allows.
        /// </summary>
        private const int CandidateCount = 16;

        private struct Match
        {
            /// <summary>
            /// An infinite rank means this never wins a comparison, so a shortlist with no usable
            /// entry fails the rank test.
            /// </summary>
            public static readonly Match Invalid = new Match {
                Shift = -1, Rank = double.PositiveInfinity,
                MeanError = double.PositiveInfinity };

            public int Shift;
            public double MeanError;
            public double MeanContrast;
            public double Rank;
        }

        /// <summary>
        /// Row-major greyscale samples, columns values per image row.
        /// </summary>
        readonly byte[] samples;
        readonly int columns;

        public ScrollFingerprint(Bitmap bitmap)
        {
            // Skips a thin strip at each edge, wider on the right, so edge content does not enter
            // the samples.
            var leftMargin = Math.Min(20, bitmap.Width / 20);
            var rightMargin = Math.Min(25, bitmap.Width / 12);
            var usable = bitmap.Width - leftMargin - rightMargin;
            columns = Math.Min(60, usable);
            samples = new byte[columns * bitmap.Height];
            var columnOffsets = new int[columns];
            for (var column = 0; column < columns; column++)
            {
                // Takes the centre of each of columns equal bands. Example: width 800 gives
                // margins 20 and 25, usable 755, 60 columns; column 0 lands at x 26.
                var x = leftMargin + (2 * column + 1) * usable / (2 * columns);
                columnOffsets[column] = x * 4;
            }

            var bitmapData = bitmap.LockBits(
                new Rectangle(Point.Empty, bitmap.Size),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                // Each row is copied separately because Stride can include padding beyond Width *
                // 4 bytes.
                var row = new byte[bitmap.Width * 4];
                for (var y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(
                        bitmapData.Scan0, y * bitmapData.Stride),
                        row, 0, row.Length);
                    var destinationRow = y * columns;
                    for (var column = 0; column < columns; column++)
                    {
                        var offset = columnOffsets[column];
                        // In 32bppRgb memory the bytes run blue, green, red, so this is a
                        // luma-style weighting whose weights sum to 256 before the shift by 8.
                        var grey = (row[offset] * 29 +
                            row[offset + 1] * 150 +
                            row[offset + 2] * 77) >> 8;
                        samples[destinationRow + column] = (byte)grey;
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Returns 0 for no motion, a positive row count when content moved up, and -1 when no
        /// shift can be trusted. Content at row y + shift in before is expected at row y in after.
        /// </summary>
        public static int MeasureShift(
            ScrollFingerprint before, ScrollFingerprint after,
            int top, int bottom)
        {
            var overlap = bottom - top;
            // Shifts must leave about a sixth of the band overlapping, bounded to 16..128 rows.
            // Example: overlap 552 gives 92, so shifts run up to 460.
            var minimumOverlap = Math.Min(128,
                Math.Max(CandidateCount, overlap / 6));
            var maxShift = overlap - minimumOverlap;
            var identity = Compare(before, after, top, bottom, 0, true);
            // A near-perfect zero-shift match ends the search early.
            if (identity.MeanError < 0.2) return 0;
            var candidates = new Match[CandidateCount];
            var candidateCount = 0;
            for (var shift = 1; shift <= maxShift; shift++)
            {
                var candidate = Compare(
                    before, after, top, bottom, shift, false);
                // Low-texture overlaps such as blank areas match any shift, so they are skipped.
                if (candidate.MeanContrast < 0.25) continue;
                // Insertion sort keeps the 16 lowest ranks in ascending order. Ties go after
                // existing entries, so the smaller shift stays ahead; once the list is full, a new
                // entry pushes the last one out.
                var insert = candidateCount;
                while (insert > 0 &&
                    candidate.Rank < candidates[insert - 1].Rank)
                {
                    insert--;
                }
                if (insert == candidates.Length) continue;
                candidateCount = Math.Min(
                    candidateCount + 1, candidates.Length);
                for (var move = candidateCount - 1; move > insert; move--)
                    candidates[move] = candidates[move - 1];
                candidates[insert] = candidate;
            }
            var best = Match.Invalid;
            for (var index = 0; index < candidateCount; index++)
            {
                var exact = Compare(before, after, top, bottom,
                    candidates[index].Shift, true);
                // A low-contrast refined match becomes Invalid, so it can become neither best nor
                // alternate.
                if (exact.MeanContrast < 0.25) exact = Match.Invalid;
                candidates[index] = exact;
                if (exact.Rank < best.Rank) best = exact;
            }
            var alternate = Match.Invalid;
            for (var index = 0; index < candidateCount; index++)
            {
                var candidate = candidates[index];
                // Shifts within 4 rows of the best count as the same answer; anything farther is a
                // rival.
                if (Math.Abs(candidate.Shift - best.Shift) <= 4) continue;
                if (candidate.Rank < alternate.Rank) alternate = candidate;
            }
            // Rejects a weak match, one that barely beats no motion, or one with a rival within
            // 12% plus 0.009. Example: best rank 0.10 fails if any rival ranks below 0.121.
            if (best.Rank > 0.48 ||
                best.MeanError > 10 ||
                best.MeanError > identity.MeanError * 0.8 ||
                alternate.Rank < best.Rank * 1.12 + 0.009)
            {
                // A failed match with small zero-shift error is read as an unchanged frame rather
                // than a mismatch.
                return identity.MeanError < 1 ? 0 : -1;
            }
            return best.Shift;
        }

        static Match Compare(ScrollFingerprint before,
            ScrollFingerprint after, int top, int bottom,
            int shift, bool refine)
        {
            var overlap = bottom - top - shift;
            // The coarse pass reads about 92 rows, the refined pass about 340. The minimum overlap
            // of 16 keeps sampleCount above zero.
            var rowStep = refine ? Math.Max(1, overlap / 340) :
                Math.Max(2, overlap / 92);
            var columnStep = refine ? 1 : 2;
            var columnTotal = before.columns;
            long error = 0;
            long contrast = 0;
            var sampleCount = 0;
            // Starting one row below top and stopping two rows above the end keeps every row
            // neighbour used for contrast inside the band.
            for (var y = top + 1; y < bottom - shift - 1; y += rowStep)
            {
                var sourceRow = (y + shift) * columnTotal;
                var targetRow = y * columnTotal;
                // The coarse pass alternates the starting column by row, forming a checkerboard
                // that halves the work.
                var startColumn = refine ? 0 :
                    (y / rowStep) % columnStep;
                for (var column = startColumn;
                     column < columnTotal; column += columnStep)
                {
                    var sourceIndex = sourceRow + column;
                    var targetIndex = targetRow + column;
                    var difference = Math.Abs(
                        before.samples[sourceIndex] -
                        after.samples[targetIndex]);
                    // Capping each difference at 64 keeps a few changed pixels, such as a cursor,
                    // from swamping the mean.
                    error += Math.Min(64, difference);
                    // Vertical gradient in both frames measures texture; matches in flat areas get
                    // a small contrast and so a larger rank.
                    contrast += Math.Min(96,
                        Math.Abs(
                            before.samples[sourceIndex - columnTotal] -
                            before.samples[sourceIndex + columnTotal]) +
                        Math.Abs(
                            after.samples[targetIndex - columnTotal] -
                            after.samples[targetIndex + columnTotal]));
                    sampleCount++;
                }
            }
            var meanError = (double)error / sampleCount;
            var meanContrast = (double)contrast / sampleCount;
            // bottom - top - overlap equals shift, so larger jumps pay a slight penalty. Example:
            // shift 100 in a 552-row band adds about 0.0011.
            var overlapPenalty = 0.006 *
                (bottom - top - overlap) / (bottom - top);
            // Dividing error by 2 plus contrast scales tolerance to texture. Example: error 4 and
            // contrast 18 give 0.2 before the penalty.
            return new Match {
                Shift = shift,
                MeanError = meanError,
                MeanContrast = meanContrast,
                Rank = meanError / (2 + meanContrast) + overlapPenalty };
        }
    }
}
