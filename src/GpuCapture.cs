/*
 * Captures a screen rectangle into a 32-bit Bitmap by duplicating each desktop output through DXGI
 * and Direct3D 11 COM interfaces, whose methods are called through vtable slots. TryCapture holds
 * one lock for the whole call. It enumerates displays on first use, arms an idle timer, and has
 * Capture ask each intersecting Display to acquire its newest frame, copy the overlapping region
 * through a staging texture and write its rows into the locked bitmap. Display objects keep their
 * COM pointers and GPU textures until ClearDisplays disposes them. That happens on idle, on a
 * preference change, on Shutdown, on a display settings change, or after a recognized failure,
 * which also blocks retries for two seconds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FrameRoll
{
    public static class GpuCapture
    {
        /// <summary>
        /// A TryCapture call rearms the timer for this many milliseconds; if no later call comes,
        /// OnIdle releases every display.
        /// </summary>
        private const int IdleMilliseconds = 5000;
        /// <summary>
        /// Enumeration status that ends the adapter and output loops instead of being treated as a
        /// failure.
        /// </summary>
        private const int NoMoreItems = unchecked((int)0x887A0002);
        /// <summary>
        /// Acquire status meaning no new frame came within the wait; UpdateDesktop then reuses the
        /// previous frame if one exists.
        /// </summary>
        private const int WaitTimeout = unchecked((int)0x887A0027);
        /// <summary>
        /// Compared with each adapter's VendorId only to choose the Backend label.
        /// </summary>
        private const uint NvidiaVendor = 0x10DE;
        /// <summary>
        /// Format requested for created textures and required of duplicated frames; any other frame
        /// format makes UpdateDesktop throw.
        /// </summary>
        private const uint Bgra8 = 87;
        private static readonly Guid FactoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        private static readonly Guid Output1Id = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
        private static readonly Guid Texture2DId = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
        /// <summary>
        /// Guards every static field; since TryCapture holds it for the whole capture and every
        /// ClearDisplays call is made under it, Display objects are never used by two threads at
        /// once.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Created with no due time; TryCapture arms it as a one-shot and ClearDisplays disarms it.
        /// </summary>
        private static readonly System.Threading.Timer IdleTimer = new System.Threading.Timer(OnIdle);
        /// <summary>
        /// Null means not enumerated yet; TryCapture fills it and ClearDisplays sets it back to
        /// null.
        /// </summary>
        private static List<Display> displays;
        private static bool preferGpu = true;
        /// <summary>
        /// TryCapture returns false until this time; set two seconds after a failure and reset by
        /// PreferGpu and Shutdown.
        /// </summary>
        private static DateTime retryAfter;
        private static DateTime lastUse;
        private static string backend = "Ready";

        public static bool PreferGpu
        {
            get { lock (Gate) return preferGpu; }
            // Turning the preference off releases displays at once; either value clears the retry
            // delay so the next TryCapture can try immediately.
            set
            {
                lock (Gate)
                {
                    preferGpu = value;
                    if (!value) ClearDisplays();
                    retryAfter = DateTime.MinValue;
                }
            }
        }

        public static string Backend
        {
            get { lock (Gate) return backend; }
        }

        /// <summary>
        /// Only changes the label; it does not stop TryCapture from trying the GPU path.
        /// </summary>
        public static void UseFallback()
        {
            lock (Gate) backend = "Windows capture";
        }

        /// <summary>
        /// Releases all GPU resources so the next TryCapture enumerates again; it also serves as
        /// the display settings handler.
        /// </summary>
        public static void Shutdown()
        {
            lock (Gate)
            {
                ClearDisplays();
                retryAfter = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns false without throwing for empty bounds, a non-NT platform, a disabled
        /// preference, an active retry delay, or an area Capture cannot serve; on true the caller
        /// owns the bitmap.
        /// </summary>
        public static bool TryCapture(Rectangle bounds, out Bitmap result)
        {
            result = null;
            if (bounds.Width <= 0 || bounds.Height <= 0 ||
                Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            lock (Gate)
            {
                if (!preferGpu || DateTime.UtcNow < retryAfter) return false;
                try
                {
                    if (displays == null) displays = EnumerateDisplays();
                    lastUse = DateTime.UtcNow;
                    // Rearmed on every call so the idle period counts from the latest use.
                    IdleTimer.Change(IdleMilliseconds, Timeout.Infinite);
                    result = Capture(bounds);
                    return result != null;
                }
                catch (Exception exception)
                {
                    // Only these kinds, which include the COMException thrown by Check and the
                    // mismatch checks, mark GPU capture as failed; any other exception propagates
                    // and leaves displays and the delay unchanged.
                    if (!(exception is ExternalException || exception is DllNotFoundException ||
                        exception is EntryPointNotFoundException || exception is InvalidOperationException ||
                        exception is ArgumentException))
                        throw;
                    // Dropping the displays forces a fresh enumeration once the delay ends.
                    ClearDisplays();
                    retryAfter = DateTime.UtcNow.AddSeconds(2);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns null rather than throwing when bounds touch no display, touch one whose Rotation
        /// is above 1, or when a display has no frame yet. For example, 3840x1080 bounds at the
        /// origin over two side-by-side 1920x1080 displays give two overlaps, written at bitmap x
        /// offsets 0 and 1920.
        /// </summary>
        private static Bitmap Capture(Rectangle bounds)
        {
            List<Display> intersecting = new List<Display>();
            foreach (Display display in displays)
            {
                if (!display.Bounds.IntersectsWith(bounds)) continue;
                // Returns before any bitmap exists, so nothing needs disposing here.
                if (display.Rotation > 1) return null;
                intersecting.Add(display);
            }
            if (intersecting.Count == 0) return null;
            Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
            try
            {
                // Clearing to black is skipped only when one display contains the whole area and
                // will write every pixel; otherwise gaps between monitors would keep uninitialized
                // pixels.
                if (intersecting.Count != 1 || !intersecting[0].Bounds.Contains(bounds))
                    using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Black);
                // One lock over the whole bitmap lets each Display write its own rows into the
                // same BitmapData.
                BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bounds.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                bool success = true;
                try
                {
                    foreach (Display display in intersecting)
                    {
                        Rectangle overlap = Rectangle.Intersect(display.Bounds, bounds);
                        if (!display.Read(overlap, bounds, data))
                        {
                            success = false;
                            break;
                        }
                    }
                }
                finally { bitmap.UnlockBits(data); }
                // A partly filled image is discarded instead of being returned.
                if (!success)
                {
                    bitmap.Dispose();
                    return null;
                }
                // The label is updated only after every display has been copied.
                backend = intersecting.TrueForAll(display => display.Vendor == NvidiaVendor) ? "NVIDIA GPU (DXGI)" :
                    intersecting.Exists(display => display.Vendor == NvidiaVendor) ? "NVIDIA + other display GPU (DXGI)" :
                    "Display GPU (DXGI)";
                return bitmap;
            }
            catch
            {
                bitmap.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Disarms the timer before anything else and returns early when nothing is enumerated;
        /// callers hold Gate.
        /// </summary>
        private static void ClearDisplays()
        {
            IdleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (displays == null) return;
            foreach (Display display in displays) display.Dispose();
            displays = null;
        }

        /// <summary>
        /// Runs on a timer thread and may fire after a newer TryCapture, so it rechecks the elapsed
        /// time under the lock; for example, a call at t+4000 after one at t rearms the timer, and
        /// nothing is released until t+9000.
        /// </summary>
        private static void OnIdle(object unused)
        {
            lock (Gate)
            {
                if ((DateTime.UtcNow - lastUse).TotalMilliseconds >= IdleMilliseconds)
                    ClearDisplays();
            }
        }

        /// <summary>
        /// Walks every adapter and every output, keeping outputs attached to the desktop with a
        /// positive size. Each becomes a Display that adds its own references, so the loop still
        /// releases its own. Any Screen whose bounds match no Display throws
        /// InvalidOperationException, which TryCapture treats as a failure.
        /// </summary>
        private static List<Display> EnumerateDisplays()
        {
            List<Display> result = new List<Display>();
            IntPtr factory = IntPtr.Zero;
            try
            {
                Guid id = FactoryId;
                Check(CreateDXGIFactory1(ref id, out factory));
                FactoryEnumAdapters1 enumAdapters =
                    Slot<FactoryEnumAdapters1>(factory, 12);
                // The loop ends only on NoMoreItems; any other negative status throws through
                // Check.
                for (uint adapterIndex = 0; ; adapterIndex++)
                {
                    IntPtr adapter = IntPtr.Zero;
                    try
                    {
                        int status = enumAdapters(factory, adapterIndex, out adapter);
                        if (status == NoMoreItems) break;
                        Check(status);
                        AdapterDesc1 adapterDescription;
                        // Read once per adapter; its VendorId is shared by all of that adapter's
                        // outputs.
                        Check(Slot<AdapterGetDesc1>(adapter, 10)(adapter, out adapterDescription));
                        AdapterEnumOutputs enumOutputs =
                            Slot<AdapterEnumOutputs>(adapter, 7);
                        for (uint outputIndex = 0; ; outputIndex++)
                        {
                            IntPtr output = IntPtr.Zero;
                            try
                            {
                                status = enumOutputs(adapter, outputIndex, out output);
                                if (status == NoMoreItems) break;
                                Check(status);
                                OutputDesc outputDescription;
                                Check(Slot<OutputGetDesc>(output, 7)(output, out outputDescription));
                                if (outputDescription.AttachedToDesktop != 0)
                                {
                                    Rectangle bounds = Rectangle.FromLTRB(
                                        outputDescription.Left, outputDescription.Top,
                                        outputDescription.Right, outputDescription.Bottom);
                                    if (bounds.Width > 0 && bounds.Height > 0)
                                        result.Add(new Display(adapter, output, bounds,
                                            outputDescription.Rotation, adapterDescription.VendorId));
                                }
                            }
                            finally { Release(ref output); }
                        }
                    }
                    finally { Release(ref adapter); }
                }
                // Each Windows screen must equal some DXGI output exactly, so both sources agree
                // on the coordinates Capture uses.
                foreach (Screen screen in Screen.AllScreens)
                    if (!result.Exists(display => display.Bounds == screen.Bounds))
                        throw new InvalidOperationException("Windows and DXGI reported different monitor bounds.");
                // Removing before adding keeps a single subscription even though enumeration
                // repeats after every ClearDisplays.
                SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
                SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
                return result;
            }
            catch
            {
                // Disposes displays built before the failure, since the caller never receives the
                // list.
                foreach (Display display in result) display.Dispose();
                throw;
            }
            finally { Release(ref factory); }
        }

        private static void DisplaySettingsChanged(object sender, EventArgs args)
        {
            Shutdown();
        }

        /// <summary>
        /// Any negative status becomes a COMException carrying that code, which TryCapture catches
        /// as an ExternalException; zero and positive statuses pass.
        /// </summary>
        private static void Check(int status)
        {
            if (status < 0) throw new COMException("Windows GPU capture is unavailable.", status);
        }

        /// <summary>
        /// Zeroing the field makes repeated releases of the same field, as in Dispose and
        /// CopyPixels, no-ops.
        /// </summary>
        private static void Release(ref IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return;
            Marshal.Release(pointer);
            pointer = IntPtr.Zero;
        }

        /// <summary>
        /// Reads the object's vtable pointer at offset zero, then the function pointer at index
        /// slot; for example, slot 7 reads vtable plus 56 bytes in a 64-bit process. A wrong index
        /// calls a different method.
        /// </summary>
        private static T Slot<T>(IntPtr pointer, int slot) where T : class
        {
            IntPtr vtable = Marshal.ReadIntPtr(pointer);
            IntPtr method = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
            return (T)(object)Marshal.GetDelegateForFunctionPointer(method, typeof(T));
        }

        /// <summary>
        /// Owns one desktop output. The device and duplication are created on the first Read;
        /// latest keeps the newest frame so a Read still works when no new frame arrives, and
        /// staging is sized to the last overlap.
        /// </summary>
        private sealed class Display : IDisposable
        {
            public readonly Rectangle Bounds;
            public readonly uint Rotation;
            public readonly uint Vendor;
            private IntPtr adapter, output, device, context, duplication, latest, staging;
            private int stagingWidth, stagingHeight;
            private byte[] row;
            /// <summary>
            /// True once latest holds a frame; it selects the shorter wait and lets a timeout reuse
            /// the old frame.
            /// </summary>
            private bool frameAvailable;

            /// <summary>
            /// Adds a reference to each pointer so the Display owns references that Dispose
            /// releases.
            /// </summary>
            public Display(IntPtr adapter, IntPtr output, Rectangle bounds, uint rotation, uint vendor)
            {
                Marshal.AddRef(adapter);
                Marshal.AddRef(output);
                this.adapter = adapter;
                this.output = output;
                Bounds = bounds;
                Rotation = rotation;
                Vendor = vendor;
            }

            /// <summary>
            /// Does nothing once duplication exists. Otherwise it creates a device on this
            /// display's adapter and duplicates the output through the queried interface, which is
            /// released on every path; only the duplication pointer is kept.
            /// </summary>
            private void Initialize()
            {
                if (duplication != IntPtr.Zero) return;
                uint level;
                Check(D3D11CreateDevice(adapter, 0, IntPtr.Zero, 32, IntPtr.Zero, 0, 7,
                    out device, out level, out context));
                IntPtr duplicatedOutput = IntPtr.Zero;
                try
                {
                    Guid id = Output1Id;
                    Check(Marshal.QueryInterface(output, ref id, out duplicatedOutput));
                    Check(Slot<OutputDuplicate>(duplicatedOutput, 22)(duplicatedOutput, device, out duplication));
                }
                finally { Release(ref duplicatedOutput); }
            }

            /// <summary>
            /// Single-level, single-sample texture; cpuReadable switches the usage and CPU flags so
            /// the staging copy can be mapped, while false gives the texture kept in latest.
            /// </summary>
            private IntPtr CreateTexture(int width, int height, bool cpuReadable)
            {
                TextureDesc description = new TextureDesc {
                    Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                    Format = Bgra8, SampleCount = 1, Usage = cpuReadable ? 3u : 0u,
                    CpuFlags = cpuReadable ? 0x20000u : 0u
                };
                IntPtr texture;
                Check(Slot<DeviceCreateTexture2D>(device, 5)(device, ref description, IntPtr.Zero, out texture));
                return texture;
            }

            /// <summary>
            /// Returns whether latest holds a usable frame; acquired tells Read it must release a
            /// frame. It waits 160 ms before the first frame and 24 ms after, and a timeout returns
            /// false only if no frame was ever copied.
            /// </summary>
            private bool UpdateDesktop(out bool acquired)
            {
                IntPtr frame = IntPtr.Zero;
                IntPtr texture = IntPtr.Zero;
                acquired = false;
                try
                {
                    FrameInfo info;
                    int status = Slot<DuplicationAcquire>(duplication, 8)(duplication,
                        (uint)(frameAvailable ? 24 : 160), out info, out frame);
                    if (status == WaitTimeout) return frameAvailable;
                    Check(status);
                    acquired = true;
                    // With an earlier frame kept, a zero LastPresentTime is treated as nothing
                    // new, so latest stays as is.
                    if (frameAvailable && info.LastPresentTime == 0) return true;
                    Guid id = Texture2DId;
                    Check(Marshal.QueryInterface(frame, ref id, out texture));
                    // On the first frame, checking size and format against Bounds ensures later
                    // whole-resource copies into latest match it.
                    if (latest == IntPtr.Zero)
                    {
                        TextureDesc description;
                        Slot<TextureGetDesc>(texture, 10)(texture, out description);
                        if ((int)description.Width != Bounds.Width || (int)description.Height != Bounds.Height ||
                            description.Format != Bgra8)
                            throw new InvalidOperationException("The display cannot be captured as a native BGRA image.");
                        latest = CreateTexture(Bounds.Width, Bounds.Height, false);
                    }
                    // Copying into latest lets Read release the frame while its pixels stay
                    // available for later reads.
                    Slot<ContextCopyResource>(context, 47)(context, latest, texture);
                    frameAvailable = true;
                    return true;
                }
                finally { Release(ref texture); Release(ref frame); }
            }

            /// <summary>
            /// Overlap and target are desktop coordinates, and overlap lies inside both Bounds and
            /// target. An acquired frame is released in the finally block after copying, and a
            /// failed release there throws through Check.
            /// </summary>
            public bool Read(Rectangle overlap, Rectangle target, BitmapData destination)
            {
                Initialize();
                bool acquired = false;
                try
                {
                    if (!UpdateDesktop(out acquired)) return false;
                    CopyPixels(overlap, target, destination);
                    return true;
                }
                finally
                {
                    if (acquired)
                        Check(Slot<DuplicationRelease>(duplication, 14)(duplication));
                }
            }

            private void CopyPixels(Rectangle overlap, Rectangle target, BitmapData destination)
            {
                // Staging is recreated only when the overlap size changes, and the row buffer is
                // sized at 4 bytes per pixel to match.
                if (staging == IntPtr.Zero || stagingWidth != overlap.Width || stagingHeight != overlap.Height)
                {
                    Release(ref staging);
                    staging = CreateTexture(overlap.Width, overlap.Height, true);
                    stagingWidth = overlap.Width;
                    stagingHeight = overlap.Height;
                    row = new byte[overlap.Width * 4];
                }
                // Converts desktop coordinates to display-local ones; for example, Bounds.Left
                // 1920 and overlap.Left 2000 give a source Left of 80.
                TextureBox source = new TextureBox {
                    Left = (uint)(overlap.Left - Bounds.Left),
                    Top = (uint)(overlap.Top - Bounds.Top),
                    Right = (uint)(overlap.Right - Bounds.Left),
                    Bottom = (uint)(overlap.Bottom - Bounds.Top),
                    Back = 1
                };
                Slot<ContextCopyRegion>(context, 46)(context, staging, 0, 0, 0, 0, latest, 0, ref source);
                MappedTexture map;
                Check(Slot<ContextMap>(context, 14)(context, staging, 0, 1, 0, out map));
                try
                {
                    // Byte offset into each bitmap row; for example, target.Left 1800 and
                    // overlap.Left 1920 give 480.
                    int offset = (overlap.Left - target.Left) * 4;
                    int yOffset = overlap.Top - target.Top;
                    int pitch = (int)map.RowPitch;
                    // Rows are copied one at a time because RowPitch and Stride can exceed the 4
                    // bytes per pixel that each row holds.
                    for (int line = 0; line < overlap.Height; line++)
                    {
                        IntPtr from = IntPtr.Add(map.Data, line * pitch);
                        IntPtr to = IntPtr.Add(destination.Scan0, (yOffset + line) * destination.Stride + offset);
                        Marshal.Copy(from, row, 0, row.Length);
                        Marshal.Copy(row, 0, to, row.Length);
                    }
                }
                finally { Slot<ContextUnmap>(context, 15)(context, staging, 0); }
            }

            /// <summary>
            /// Releases in reverse order of creation; each field is zeroed, so a second Dispose
            /// does nothing.
            /// </summary>
            public void Dispose()
            {
                Release(ref staging);
                Release(ref latest);
                Release(ref duplication);
                Release(ref context);
                Release(ref device);
                Release(ref output);
                Release(ref adapter);
            }
        }

        /// <summary>
        /// These layouts must match the native descriptors field for field, because native calls
        /// fill them through out and ref parameters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AdapterDesc1
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
            public uint VendorId, DeviceId, SubSystemId, Revision;
            public UIntPtr DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
            public uint LuidLow; public int LuidHigh; public uint Flags;
        }
        [StructLayout(LayoutKind.Sequential)] private struct FrameInfo
        {
            public long LastPresentTime, LastMouseUpdateTime;
            public uint AccumulatedFrames;
            public int RectsCoalesced, ProtectedContentMaskedOut;
            public int PointerX, PointerY, PointerVisible;
            public uint MetadataSize, PointerShapeSize;
        }
        [StructLayout(LayoutKind.Sequential)] private struct MappedTexture
        { public IntPtr Data; public uint RowPitch, DepthPitch; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OutputDesc
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public int Left, Top, Right, Bottom;
            public int AttachedToDesktop;
            public uint Rotation;
            public IntPtr Monitor;
        }
        [StructLayout(LayoutKind.Sequential)] private struct TextureBox
        { public uint Left, Top, Front, Right, Bottom, Back; }
        [StructLayout(LayoutKind.Sequential)] private struct TextureDesc
        {
            public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality,
                Usage, BindFlags, CpuFlags, MiscFlags;
        }

        /// <summary>
        /// Each delegate takes the interface pointer as its first argument, which is how Slot
        /// results are invoked.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int AdapterEnumOutputs(IntPtr self, uint index, out IntPtr output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int AdapterGetDesc1(IntPtr self, out AdapterDesc1 description);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ContextCopyRegion(IntPtr self, IntPtr destination, uint subresource,
            uint x, uint y, uint z, IntPtr source, uint sourceSubresource, ref TextureBox sourceBox);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ContextCopyResource(IntPtr self, IntPtr destination, IntPtr source);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int ContextMap(IntPtr self, IntPtr resource, uint subresource,
            uint access, uint flags, out MappedTexture mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void ContextUnmap(IntPtr self, IntPtr resource, uint subresource);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DeviceCreateTexture2D(IntPtr self, ref TextureDesc description,
            IntPtr data, out IntPtr texture);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DuplicationAcquire(IntPtr self, uint milliseconds,
            out FrameInfo info, out IntPtr resource);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int DuplicationRelease(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int FactoryEnumAdapters1(IntPtr self, uint index, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int OutputDuplicate(IntPtr self, IntPtr device, out IntPtr duplication);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int OutputGetDesc(IntPtr self, out OutputDesc description);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void TextureGetDesc(IntPtr self, out TextureDesc description);
        /// <summary>
        /// A missing library or entry point throws an exception that TryCapture catches and treats
        /// as a failure.
        /// </summary>
        [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1", ExactSpelling = true)]
        private static extern int CreateDXGIFactory1(ref Guid id, out IntPtr factory);
        [DllImport("d3d11.dll", EntryPoint = "D3D11CreateDevice", ExactSpelling = true)]
        private static extern int D3D11CreateDevice(IntPtr adapter, uint driverType, IntPtr software,
            uint flags, IntPtr levels, uint levelCount, uint sdkVersion, out IntPtr device,
            out uint selectedLevel, out IntPtr context);
    }
}
