using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.Direct3D11;
using Vortice.Direct3D9;
using Vortice.DXGI;
using Format = Vortice.Direct3D9.Format;
using MapFlags = Vortice.Direct3D11.MapFlags;
using PresentParameters = Vortice.Direct3D9.PresentParameters;
using SwapEffect = Vortice.Direct3D9.SwapEffect;
using Usage = Vortice.Direct3D9.Usage;

namespace WelroVex.Studio.Preview;

/// <summary>
/// WPF <see cref="D3DImage"/> fed from an NDI/GPU shared NT handle (D3D9Ex path).
/// Falls back to D3D11 WriteableBitmap present when D3D9 open fails.
/// </summary>
public sealed partial class SharedTexturePresenter : IDisposable
{
    // WELROVEX_PREVIEW_D3D9=1 → opt-in GPU preview (D3DImage, ~0% CPU present).
    // Default: CPU WritableBitmap from JPEG/BGRx in the capture host.
    private static readonly bool PreferD3D9 = string.Equals(
        Environment.GetEnvironmentVariable("WELROVEX_PREVIEW_D3D9"),
        "1", StringComparison.Ordinal);

    // WELROVEX_D3DIMAGE_SWFALLBACK=1 → allow the D3DImage software fallback.
    private static readonly bool SoftwareFallback = string.Equals(
        Environment.GetEnvironmentVariable("WELROVEX_D3DIMAGE_SWFALLBACK"),
        "1", StringComparison.Ordinal);

    private enum Mode { None, D3DImage, WriteableBitmap }

    private Mode _mode;
    private IDirect3D9Ex? _d3d9;
    private IDirect3DDevice9Ex? _device9;
    private IDirect3DTexture9? _texture9;
    private IDirect3DSurface9? _surface9;

    private ID3D11Device? _device11;
    private ID3D11DeviceContext? _context11;
    private ID3D11Texture2D? _shared11;    // shared view of PRODUCER GPU texture (refreshed best-effort)
    private ID3D11Texture2D? _staging11;
    private long _ringWrites;
    // Ring: staging textures[_ringWrites % 3]. Producer copies here
    // under keyed mutex; consumer reads the oldest un-read slot with
    // MAP_FLAG_DO_NOT_WAIT. Slow reader never stalls producer; dropped
    // slots just leave the previous bitmap up.
    private ID3D11Texture2D[] _ring = Array.Empty<ID3D11Texture2D>();
    private readonly object _gpuLock = new();
    private long _ringReads;
    private WriteableBitmap? _flip;
    private IDXGIKeyedMutex? _keyedMutex;
    private WriteableBitmap? _bitmap;
    private byte[]? _cpuPixels;     // CPU frame buffer
    private int _grabBusy;
    private int _width;
    private int _height;
    private int _presentW;
    private int _presentH;
    private bool _forceOpaqueAlpha;

    /// <summary>D3DImage — GPU interop (Studio host).</summary>
    public D3DImage D3DImage { get; } = new D3DImage();

    /// <summary>Last presented frame (D3D11 preview only). Used for Grid group closeups via RenderTargetBitmap.</summary>
    public BitmapSource? LastFrame { get; private set; }
    private ulong _handle;
    private bool _d3dImageBackBufferBound;
    private static bool _d3d9KnownBad;

    /// <summary>D3D9 HWND — UI thread message pump. NDI same-LUID init can stall inside QI/StartCapture.</summary>
    private static HwndSource? _deviceWindow;

    public static bool D3d9IsKnownBad => _d3d9KnownBad;

    /// <summary>
    /// CPU preview active — virtualized group grid caps UHD off-center renders.
    /// </summary>
    public static bool PreferJpegPreview =>
        _d3d9KnownBad
        || string.Equals(
            Environment.GetEnvironmentVariable("WELROVEX_PREVIEW_JPEG"),
            "1", StringComparison.Ordinal);

    private static IntPtr GetDeviceHwnd()
    {
        try
        {
            // Created once per process and shared by all presenters; a failed creation returns
            // zero so the caller's own HWND is used instead.
            _deviceWindow ??= new HwndSource(new HwndSourceParameters("WelroVex.D3D9Device")
            {
                Width = 1, Height = 1,
                WindowStyle = unchecked((int)0x80000000), // WS_POPUP
            });
            return _deviceWindow.Handle;
        }
        catch { return IntPtr.Zero; }
    }
    /// <summary>D3DImage on the GPU D3D9Ex path, else current CPU WriteableBitmap.</summary>
    public ImageSource? ImageSource { get; private set; }
    public bool IsOpen => _mode != Mode.None;
    public string ModeName => _mode switch
    {
        Mode.D3DImage => "d3d9",
        Mode.WriteableBitmap => "d3d11-bitmap",
        _ => "none",
    };

    /// <returns>false → caller should use GDI JPEG preview (D3D11 COM path has known AV/BSOD risk on some systems).</returns>
    public bool TryOpen(IntPtr hwnd, ulong sharedHandle, int width, int height)
    {
        if (sharedHandle == 0 || width <= 0 || height <= 0) return false;
        // The pump and all GPU objects are released first, so any open, even with a new handle or
        // size, starts from Mode.None.
        StopFramePump();
        DisposeGpu();
        var gpuHwnd = GetDeviceHwnd();
        if (gpuHwnd == IntPtr.Zero) gpuHwnd = hwnd;

        // The D3D9 path needs the env opt-in, no earlier D3D9 failure in this process, and some
        // non-zero HWND.
        if (PreferD3D9 && !_d3d9KnownBad && gpuHwnd != IntPtr.Zero
            && TryOpenD3D9(gpuHwnd, sharedHandle, width, height))
        {
            _mode = Mode.D3DImage;
            ImageSource = D3DImage;
            _handle = sharedHandle;
            _width = width;
            _height = height;
            return true;
        }

        // D3D9 unavailable or AV-prone — do not touch D3D11 here (crashed some RTX/NDI setups).
        if (PreferJpegPreview
            && !string.Equals(Environment.GetEnvironmentVariable("WELROVEX_FORCE_D3D11_BITMAP"), "1", StringComparison.Ordinal))
            return false;

        if (TryOpenD3D11Bitmap(sharedHandle, width, height))
        {
            _mode = Mode.WriteableBitmap;
            _handle = sharedHandle;
            _width = width;
            _height = height;
            ImageSource = _bitmap;
            return true;
        }
        return false;
    }

    /// <summary>Quick average-luma sample over the presented bitmap surface. −1 if unavailable.</summary>
    public double SampleAverageLuma()
    {
        if (_mode != Mode.WriteableBitmap || _bitmap == null || _presentW <= 0 || _presentH <= 0) return -1;
        try
        {
            _bitmap.Lock();
            try
            {
                var stride = _bitmap.BackBufferStride;
                var ptr = _bitmap.BackBuffer;
                long sum = 0;
                int count = 0;
                // The grid starts at one eighth and steps by one eighth, giving 7x7 = 49 samples
                // at 1080 rows; under 8 pixels the step becomes 1. Weights 3:6:1 in integer math:
                // r=g=b=200 gives 200.
                for (int y = _presentH / 8; y < _presentH; y += Math.Max(1, _presentH / 8))
                    for (int x = _presentW / 8; x < _presentW; x += Math.Max(1, _presentW / 8))
                    {
                        var px = IntPtr.Add(ptr, y * stride + x * 4);
                        byte b = Marshal.ReadByte(px, 0), g = Marshal.ReadByte(px, 1), r = Marshal.ReadByte(px, 2);
                        sum += (r * 3 + g * 6 + b) / 10;
                        count++;
                    }
                return count <= 0 ? -1 : (double)sum / count;
            }
            finally { _bitmap.Unlock(); }
        }
        catch { return -1; }
    }

    public bool TryInvalidate(bool sampleLuma, out double luma)
    {
        luma = -1;
        if (_mode == Mode.D3DImage)
        {
            if (_surface9 == null) return false;
            try
            {
                D3DImage.Lock();
                // The surface is bound once per open; later calls only mark the full frame dirty.
                if (!_d3dImageBackBufferBound)
                {
                    D3DImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9,
                        _surface9.NativePointer, enableSoftwareFallback: SoftwareFallback);
                    _d3dImageBackBufferBound = true;
                }
                D3DImage.AddDirtyRect(new Int32Rect(0, 0, _width, _height));
                D3DImage.Unlock();
            }
            catch { return false; }
            return true;
        }
        if (_mode == Mode.WriteableBitmap)
        {
            if (!TryGrabFrameToCpu()) return false;
            if (!TryPresentCpuFrame()) return false;
            luma = sampleLuma ? SampleAverageLuma() : -1;
            return true;
        }
        return false;
    }

    public double Invalidate(bool sampleLuma = false)
    {
        // Returns -1 whenever luma was not sampled or presenting failed.
        _ = TryInvalidate(sampleLuma, out var v);
        return v;
    }

    /// <summary>
    /// True only for an open presenter whose handle and size all match; any difference needs a new
    /// TryOpen.
    /// </summary>
    public bool Matches(ulong handle, int width, int height)
        => IsOpen && _handle == handle && _width == width && _height == height;

    /// <summary>Release D3D11 shared open only (producer resize). Do not call DisposeGpu on the presenter panel.</summary>
    public void ReleaseSharedView()
    {
        lock (_gpuLock)
        {
            try { _shared11?.Dispose(); } catch { }
            _shared11 = null;
        }
    }

    /// <summary>
    /// Cheap per-frame content hash over the presented bitmap (sparse
    /// sample). Used to skip Invalidate when the producer repeats a frame —
    /// the per-frame cost of a full-screen repaint must scale with actual
    /// motion, not with PreviewMaxFps. 0 if unreadable.
    /// </summary>
    public int SampleContentFingerprint()
    {
        if (_mode != Mode.WriteableBitmap || _bitmap == null || _presentW <= 0 || _presentH <= 0) return 0;
        try
        {
            _bitmap.Lock();
            try
            {
                var stride = _bitmap.BackBufferStride;
                var ptr = _bitmap.BackBuffer;
                int h = 17;
                // A 1/6 grid gives 5x5 = 25 samples at 1920x1080. Seeded with 17 and folded by 31
                // per channel; any read fault returns 0.
                for (int y = _presentH / 6; y < _presentH; y += Math.Max(1, _presentH / 6))
                    for (int x = _presentW / 6; x < _presentW; x += Math.Max(1, _presentW / 6))
                    {
                        var px = IntPtr.Add(ptr, y * stride + x * 4);
                        byte b = Marshal.ReadByte(px, 0), g = Marshal.ReadByte(px, 1), r = Marshal.ReadByte(px, 2);
                        h = unchecked(h * 31 + r);
                        h = unchecked(h * 31 + g);
                        h = unchecked(h * 31 + b);
                    }
                return h;
            }
            finally { _bitmap.Unlock(); }
        }
        catch { return 0; }
    }

    /// <summary>
    /// Copy the shared NT GPU texture to CPU BGRA — NO dispatcher touch, NO
    /// bitmap lock (safe OFF the UI thread).
    /// </summary>
    public unsafe bool TryGrabFrameToCpu()
    {
        if (_mode != Mode.WriteableBitmap) return false;
        if (_device11 == null || _context11 == null || _staging11 == null || _cpuPixels == null) return false;
        // Non-blocking guard: a second concurrent grab returns false at once instead of queuing
        // behind the first.
        if (Interlocked.CompareExchange(ref _grabBusy, 1, 0) != 0) return false;
        try
        {
            lock (_gpuLock)
            {
                _shared11 ??= _device11.OpenSharedResource<ID3D11Texture2D>(new IntPtr(unchecked((long)_handle)));
                _context11.CopyResource(_staging11, _shared11);
                _context11.Map(_staging11, 0, MapMode.Read, MapFlags.None, out var mapped);
                try
                {
                    IntPtr src = mapped.DataPointer;
                    int srcStride = (int)mapped.RowPitch;
                    int dstStride = _width * 4;
                    int rowBytes = _width * 4;
                    fixed (byte* dst = _cpuPixels)
                    {
                        // Rows are copied one by one because the mapped RowPitch can exceed
                        // width*4; only width*4 bytes per row land in _cpuPixels.
                        for (int y = 0; y < _height; y++)
                            Buffer.MemoryCopy((void*)(src + y * srcStride),
                                              dst + y * dstStride, rowBytes, rowBytes);
                        // NDI BGRX has undefined alpha — force opaque when the
                        // sampled center pixel carries zero alpha.
                        if (!_forceOpaqueAlpha && _width > 0 && _height > 0)
                        {
                            // Alpha is probed once at the center pixel, e.g. for 1920x1080 at byte
                            // 540*7680 + 960*4. Once a zero alpha is seen, every later frame is
                            // forced opaque until DisposeGpu clears the flag.
                            uint probe = *(uint*)(dst + (_height / 2) * dstStride + (_width / 2) * 4);
                            if ((probe & 0xFF000000u) == 0)
                                _forceOpaqueAlpha = true;
                        }
                        if (_forceOpaqueAlpha)
                        {
                            uint* px = (uint*)dst;
                            int n = _width * _height;
                            for (int i = 0; i < n; i++)
                                px[i] |= 0xFF000000u;
                        }
                    }
                }
                finally { _context11.Unmap(_staging11, 0); }
            }
            return true;
        }
        catch
        {
            // Dropping the shared view makes the next grab reopen the handle through the ??=
            // above.
            lock (_gpuLock)
            {
                try { _shared11?.Dispose(); } catch { }
                _shared11 = null;
            }
            return false;
        }
        finally { Interlocked.Exchange(ref _grabBusy, 0); }
    }

    /// <summary>
    /// Staging→bitmap present: copy latest GPU frame into the ring, map the
    /// oldest unread slot, present it as a new frozen BitmapSource.
    /// Slot is mapped only while valid — consumer stalls never starve producer.
    /// </summary>
    public bool TryPresentRingFrame()
    {
        if (_mode != Mode.WriteableBitmap || _bitmap == null || _context11 == null || _device11 == null) return false;
        if (_ring.Length != 3) return false;
        lock (_gpuLock)
        {
            try
            {
                if (_shared11 == null)
                {
                    _shared11 = _device11.OpenSharedResource<ID3D11Texture2D>(new IntPtr(unchecked((long)_handle)));
                    _keyedMutex?.Dispose();
                    _keyedMutex = _shared11.QueryInterfaceOrNull<IDXGIKeyedMutex>();
                }
                _keyedMutex ??= _shared11.QueryInterfaceOrNull<IDXGIKeyedMutex>();

                // Keeps the read index inside the three slots that still hold unread frames. With
                // writes=5 and reads=2, reads becomes 3; the next copy goes to slot 5%3=2, leaving
                // slot 0 holding write 3 and slot 1 holding write 4 for reading in order.
                if (_ringWrites - _ringReads >= 3)
                    _ringReads = _ringWrites - 2;
                bool copied = false;
                if (_keyedMutex == null)
                {
                    _context11.CopyResource(_ring[_ringWrites % 3], _shared11);
                    _context11.Flush();
                    copied = true;
                }
                else if (AcquireSyncRaw(_keyedMutex, 1UL, 0) == 0)
                {
                    try { _context11.CopyResource(_ring[_ringWrites % 3], _shared11); }
                    finally { _keyedMutex.ReleaseSync(0); }
                    copied = true;
                }
                if (copied) _ringWrites++;

                if (_ringReads >= _ringWrites) return false;   // nothing newer

                var slot = _ring[_ringReads % 3];
                if (slot == null) return false;

                // DO_NOT_WAIT: if GPU is still writing this slot, don't stall.
                var hr = _context11.Map(slot, 0, MapMode.Read,
                    MapFlags.DoNotWait, out var m);
                if (hr.Failure) return false;          // GPU busy → drop, stay responsive

                _ringReads++;
                try
                {
                    int srcPitch = (int)m.RowPitch;
                    // Always a NEW frozen BitmapSource from the mapped slot.
                    var frozen = BitmapSource.Create(
                        _width, _height, 96, 96, PixelFormats.Bgr32, null,
                        m.DataPointer, srcPitch * _height, srcPitch);
                    frozen.Freeze();
                    ImageSource = frozen;
                    LastFrame = frozen;
                }
                finally { _context11.Unmap(slot, 0); }
                return true;
            }
            catch
            {
                try { _keyedMutex?.Dispose(); } catch { }
                _keyedMutex = null;
                try { _shared11?.Dispose(); } catch { }
                _shared11 = null;
                return false;
            }
        }
    }

    /// <summary>Present the already-grabbed CPU frame into the WPF bitmap — UI thread only.</summary>
    public bool TryPresentCpuFrame()
    {
        if (_mode != Mode.WriteableBitmap || _bitmap == null || _cpuPixels == null) return false;
        if (_width <= 0 || _height <= 0) return false;
        try
        {
            _bitmap.WritePixels(
                new Int32Rect(0, 0, _width, _height),
                _cpuPixels, _width * 4, 0);
            return true;
        }
        catch { return false; }
    }
    // ===================== Frame pump =====================
    // One background thread copies the shared texture into CPU buffers;
    // the UI presents the latest finished buffer via PresentPumpFrame.

    private Thread? _pumpThread;
    private volatile bool _pumpRun;
    public bool IsPumping => _pumpThread != null;

    /// <summary>
    /// Triple buffer: the pump writes one slot, one holds the latest
    /// finished frame, the UI reads the third; slots are swapped under this lock.
    /// </summary>
    private readonly object _pumpBufLock = new();
    private byte[]?[] _pumpBufs = new byte[3][];
    private int _pumpPending = 1;       // latest finished frame
    private int _pumpRead = 2;          // frame the UI holds
    private int _pumpBack;              // buffer the pump writes
    private bool _pumpHasNew;
    public double PumpMaxWaitMs, PumpMaxMapMs;
    public int PumpDupFrames;
    private ulong _pumpLastHash;

    /// <summary>Counter stamped into presented frames when FrameSeqDiag is on.</summary>
    private int _frameSeq;

    public void StartFramePump(Action onFrameReady)
    {
        // Only the D3D11 bitmap mode has a pump; a second start while one is running does nothing.
        if (_pumpThread != null || _mode != Mode.WriteableBitmap) return;
        _pumpRun = true;
        _pumpThread = new Thread(() => PumpLoop(onFrameReady))
        {
            IsBackground = true, Name = "WelroVex.PreviewPump", Priority = ThreadPriority.AboveNormal,
        };
        _pumpThread.Start();
    }

    private void StopFramePump()
    {
        var t = _pumpThread;
        if (t == null) return;
        _pumpRun = false;
        // Bounded join keeps the caller from hanging on a stuck pump; the thread reference is
        // cleared even if it hasn't exited.
        try { t.Join(500); } catch { }
        _pumpThread = null;
        lock (_pumpBufLock)
        {
            // New buffers drop any finished frame, so a restarted pump never presents a stale one.
            _pumpBufs = new byte[3][]; _pumpHasNew = false;
        }
    }

    /// <summary>Push the pump's finished CPU frame into WPF. UI thread.</summary>
    public bool PresentPumpFrame()
    {
        byte[]? px;
        lock (_pumpBufLock)
        {
            if (!_pumpHasNew) return false;
            // Swaps the latest finished buffer with the one the UI held, so the pump's back buffer
            // is never the one being presented.
            int read = _pumpPending;
            int back = _pumpRead;
            _pumpRead = read;
            _pumpPending = back;
            _pumpHasNew = false;
            px = _pumpBufs[_pumpRead];
        }
        // A slot the pump has not filled yet is still null, e.g. right after StopFramePump
        // replaces the buffers.
        if (px == null) return false;
        // Diag: stamp a 32×32 block top-left with the frame sequence counter.
        if (FrameSeqDiag)
        {
            _frameSeq++;
            int stride = _width * 4;
            unsafe
            {
                fixed (byte* dp = px)
                {
                    for (int y = 0; y < 32 && y < _height; y++)
                        for (int x = 0; x < 32 && x < _width; x++)
                        {
                            var o = y * stride + x * 4;
                            // Stamps into the buffer the UI now holds: blue is 0xA5, green the
                            // high byte and red the low byte of the counter; seq 300 gives green
                            // 1, red 44.
                            dp[o] = 0xA5; dp[o + 1] = (byte)(_frameSeq >> 8);
                            dp[o + 2] = (byte)_frameSeq;
                        }
                }
            }
        }
        if (PresentMode != "fresh")
        {
            var src = BitmapSource.Create(_width, _height, 96, 96,
                PixelFormats.Bgr32, null, px, _width * 4);
            src.Freeze();
            ImageSource = src;
            return true;
        }
        EnsureInteropBitmaps();
        // The index cycles 0, 1, 2, so each present writes a different section from the previous
        // two.
        _interopIdx = (_interopIdx + 1) % InteropRing;
        // px is width*height*4 bytes, the same size as each section created in
        // EnsureInteropBitmaps.
        Marshal.Copy(px, 0, _sectionViews[_interopIdx], px.Length);
        ImageSource = Imaging.CreateBitmapSourceFromMemorySection(
            _sections[_interopIdx], _width, _height,
            PixelFormats.Bgr32, _width * 4, 0);
        return true;
    }

    // ---- Pump present modes ----
    // WELROVEX_PREVIEW_PRESENT=fresh — copy into a memory section and present an interop bitmap.
    // Anything else (default "frozen") — a new frozen BitmapSource per frame.

    private static readonly bool PumpPipeline =
        Environment.GetEnvironmentVariable("WELROVEX_PUMP_PIPELINE") != "0";

    /// <summary>
    /// Deep diagnostics: composite region brightness fingerprints.
    /// "x,y" or "x,y;x,y" hashes of 32px blocks centered on each point per pump
    /// frame — detects frozen toast banners / track markers while main
    /// content keeps animating. Empty = disabled.
    /// </summary>
    private static readonly (int X, int Y)[] RegionDiag =
        ParseRegions(Environment.GetEnvironmentVariable("WELROVEX_DIAG_REGIONS"));

    private static (int X, int Y)[] ParseRegions(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return Array.Empty<(int, int)>();
        var list = new List<(int, int)>();
        foreach (var part in v.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var xy = part.Split(',');
            if (xy.Length == 2 && int.TryParse(xy[0], out var x) && int.TryParse(xy[1], out var y))
                list.Add((x, y));
        }
        // At most eight points are kept, matching the eight-slot stat arrays. Malformed pairs are
        // skipped, so "100,50;a,b;300,200" yields two points.
        return list.Take(8).ToArray();
    }

    private void TrackRegions(byte[] buf, int rowBytes)
    {
        for (int i = 0; i < RegionDiag.Length; i++)
        {
            var (cx, cy) = RegionDiag[i];
            ulong h = 1469598103934665603UL;
            // Block is clipped to the frame and sampled every second pixel, so at most 16x16 = 256
            // green-channel bytes feed the hash.
            for (int y = Math.Max(0, cy - 16); y < Math.Min(_height, cy + 16); y += 2)
                for (int x = Math.Max(0, cx - 16); x < Math.Min(_width, cx + 16); x += 2)
                    h = (h ^ buf[y * rowBytes + x * 4 + 1]) * 1099511628211UL;
            if (h != _regionHash[i])
            {
                _regionHash[i] = h;
                RegionChanges[i]++;
                // A run of three or more unchanged frames is counted only when it ends, so a
                // freeze still in progress shows up only in RegionMaxRun.
                if (_regionRun[i] >= 3) RegionLongRuns[i]++;
                _regionRun[i] = 1;
            }
            else
            {
                _regionRun[i]++;
                if (_regionRun[i] > RegionMaxRun[i]) RegionMaxRun[i] = _regionRun[i];
            }
        }
    }

    public string DrainRegionStats()
    {
        if (RegionDiag.Length == 0) return "";
        // The leading space lets the result be appended directly to another status line.
        var sb = new StringBuilder(" regions:");
        for (int i = 0; i < RegionDiag.Length; i++)
        {
            sb.Append($" [{RegionDiag[i].X},{RegionDiag[i].Y}] ch={RegionChanges[i]} maxRun={RegionMaxRun[i]} runs3+={RegionLongRuns[i]}");
            // Counters reset on each drain, so every report covers only the frames since the
            // previous one.
            RegionChanges[i] = RegionMaxRun[i] = RegionLongRuns[i] = 0;
        }
        return sb.ToString();
    }

    private readonly ulong[] _regionHash = new ulong[8];
    private readonly int[] _regionRun = new int[8];   // consecutive frames unchanged
    public readonly int[] RegionChanges = new int[8];
    public readonly int[] RegionMaxRun = new int[8];  // longest "frozen" stretch
    public readonly int[] RegionLongRuns = new int[8]; // freezes lasting ≥3 frames

    private readonly nint[] _sections = new nint[3];
    private readonly nint[] _sectionViews = new nint[3];
    private readonly InteropBitmap?[] _interops = new InteropBitmap[3];

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateFileMapping(nint hFile, nint attrs, uint protect,
        uint sizeHigh, uint sizeLow, string? name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint MapViewOfFile(nint hMap, uint access, uint offHigh,
        uint offLow, nuint bytes);
    [DllImport("kernel32.dll")] private static extern bool UnmapViewOfFile(nint view);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);

    private static readonly string PresentMode =
        (Environment.GetEnvironmentVariable("WELROVEX_PREVIEW_PRESENT") ?? "frozen")
        .Trim().ToLowerInvariant();

    /// <summary>
    /// Opt-in diag: stamp the frame sequence counter into a 32×32 block
    /// top-left of each presented pump frame.
    /// </summary>
    private static readonly bool FrameSeqDiag =
        Environment.GetEnvironmentVariable("WELROVEX_DIAG_FRAMESEQ") == "1";

    // Interop ring: memory sections the "fresh" present path copies frames into.
    private const int InteropRing = 3;
    private int _interopIdx;

    private void EnsureInteropBitmaps()
    {
        // Sections are rebuilt only when the frame size changes; otherwise the existing three are
        // reused.
        if (_interops[0] != null && _interops[0]!.PixelWidth == _width
            && _interops[0]!.PixelHeight == _height) return;
        ReleaseInteropBitmap();
        uint sectBytes = (uint)(_width * _height * 4);
        for (int i = 0; i < InteropRing; i++)
        {
            _sections[i] = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04, 0, sectBytes, null);
            _sectionViews[i] = MapViewOfFile(_sections[i], 0xF001F, 0, 0, sectBytes);
            _interops[i] = (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(
                _sections[i], _width, _height, PixelFormats.Bgr32, _width * 4, 0);
        }
    }

    private void ReleaseInteropBitmap()
    {
        for (int i = 0; i < InteropRing; i++)
        {
            _interops[i] = null;
            if (_sectionViews[i] != IntPtr.Zero) { UnmapViewOfFile(_sectionViews[i]); _sectionViews[i] = IntPtr.Zero; }
            if (_sections[i] != IntPtr.Zero) { CloseHandle(_sections[i]); _sections[i] = IntPtr.Zero; }
        }
    }

    private unsafe void PumpLoop(Action onFrameReady)
    {
        int parkSlot = 0;
        bool parkArmed = false;
        var sw = Stopwatch.StartNew();
        while (_pumpRun)
        {
            bool parsed = false;
            lock (_gpuLock)
            {
                // If the devices are gone, the pump exits for good rather than spinning.
                if (_device11 == null || _context11 == null || _staging11 == null) break;
                try
                {
                    // Alternate staging slot each frame: copy N+1 while we
                    // map N.
                    bool pipelined = PumpPipeline && _ring.Length >= 2
                        && _ring[0] != null && _ring[1] != null;
                    var target = pipelined ? _ring[parkSlot] : _staging11!;
                    if (_shared11 == null)
                    {
                        _shared11 = _device11.OpenSharedResource<ID3D11Texture2D>(
                            new IntPtr(unchecked((long)_handle)));
                        _keyedMutex?.Dispose();
                        _keyedMutex = null;
                    }
                    _keyedMutex ??= _shared11.QueryInterfaceOrNull<IDXGIKeyedMutex>();
                    if (_keyedMutex == null)
                    {
                        // No keyed mutex on the shared texture: copy directly;
                        // tearing is acceptable.
                        _context11.CopyResource(target, _shared11);
                    }
                    else
                    {
                        // Bounded wait: a stuck source hold must back off,
                        // not freeze preview forever.
                        var t0 = sw.ElapsedTicks;
                        // A 50 ms bounded acquire paces this path when the mutex is held; continue
                        // skips the frame and releases _gpuLock before the next try.
                        if (AcquireSyncRaw(_keyedMutex, 1UL, 50) != 0) continue;
                        PumpMaxWaitMs = Math.Max(PumpMaxWaitMs,
                            (sw.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency);
                        try { _context11.CopyResource(target, _shared11); }
                        finally { _keyedMutex.ReleaseSync(0); }
                    }
                    // Pipelined: never map the slot just copied — map the
                    // previous iteration's slot instead.
                    var slot = target;
                    if (pipelined)
                    {
                        // parkSlot alternates between ring slots 0 and 1 only; a third ring slot
                        // is never used by the pump.
                        parkSlot ^= 1;
                        // The first pipelined pass only queues a copy and maps nothing, so every
                        // later map reads the slot filled one iteration earlier while the new copy
                        // is still in flight.
                        if (!parkArmed) { parkArmed = true; continue; }
                        slot = _ring[parkSlot];
                    }
                    var t1 = sw.ElapsedTicks;
                    // A plain Map blocks until the GPU copy into this slot finishes, which is why
                    // the pipelined path maps the older slot; PumpMaxMapMs records the longest
                    // such stall.
                    var hr = _context11.Map(slot, 0, MapMode.Read,
                        MapFlags.None, out var m);
                    PumpMaxMapMs = Math.Max(PumpMaxMapMs,
                        (sw.ElapsedTicks - t1) * 1000.0 / Stopwatch.Frequency);
                    if (hr.Failure) continue;
                    try
                    {
                        int srcPitch = (int)m.RowPitch;
                        int dstRow = _width * 4;
                        var px = _pumpBufs[_pumpBack] ??= new byte[dstRow * _height];
                        fixed (byte* dp = px)
                        {
                            byte* s = (byte*)m.DataPointer;
                            for (int y = 0; y < _height; y++)
                                Buffer.MemoryCopy(s + (long)y * srcPitch, dp + (long)y * dstRow, dstRow, dstRow);
                        }
                        ulong h = 1469598103934665603UL;
                        // Samples every 1021st byte; a 1920x1080 frame of 8,294,400 bytes gives
                        // 8,124 samples. Matching hashes only count toward PumpDupFrames and never
                        // suppress the frame.
                        for (int i = 0; i < px.Length; i += 1021)
                        {
                            h = (h ^ px[i]) * 1099511628211UL;
                        }
                        if (h == _pumpLastHash)
                            PumpDupFrames++;
                        _pumpLastHash = h;
                        if (RegionDiag.Length > 0)
                            TrackRegions(px, dstRow);
                        parsed = true;
                    }
                    finally { _context11.Unmap(slot, 0); }
                }
                catch
                {
                    // Pump-local: NEVER tear down the shared D3D11 device.
                    // Recoverable per-call failures (rare shared-handle
                    // open error) → drop this frame, retry next iteration.
                    parkArmed = false;
                    try { _keyedMutex?.Dispose(); } catch { }
                    _keyedMutex = null;
                    try { _shared11?.Dispose(); } catch { }
                    _shared11 = null;
                }
            }
            if (parsed)
            {
                lock (_pumpBufLock)
                {
                    int pending = _pumpPending;
                    _pumpPending = _pumpBack;
                    _pumpBack = pending;
                    _pumpHasNew = true;
                }
                // Callback exceptions are swallowed so one failure cannot end the pump thread.
                try { onFrameReady(); } catch { }
            }
            else if (_keyedMutex == null)
            {
                // Nothing parsed and no keyed mutex: back off before retrying.
                Thread.Sleep(33);
            }
        }
    }

    public void Dispose()
    {
        StopFramePump();
        ReleaseInteropBitmap();
        DisposeGpu();
        GC.SuppressFinalize(this);
    }

    private bool TryOpenD3D9(nint hwnd, ulong sharedHandle, int width, int height)
    {
        try
        {
            var hr = D3D9.Direct3DCreate9Ex(out _d3d9);
            hr.CheckError();
            if (_d3d9 == null) return false;

            var pp = new PresentParameters
            {
                Windowed = true,
                SwapEffect = SwapEffect.Discard,
                // Minimal 1x1 HWND — window may be 0x0 until WPF lays out;
                // CreateDevice with 0x0 window kills the D3D9 endpoint manager.
                DeviceWindowHandle = hwnd,
                PresentationInterval = PresentInterval.Immediate,
                BackBufferFormat = Format.Unknown,
                BackBufferWidth = 1,
                BackBufferHeight = 1,
                EnableAutoDepthStencil = false,
            };
            // FpuPreserve keeps D3D9 from lowering the process's floating-point precision.
            var flags = CreateFlags.Multithreaded | CreateFlags.FpuPreserve | CreateFlags.HardwareVertexProcessing;
            _device9 = _d3d9.CreateDeviceEx(
                0, DeviceType.Hardware, hwnd, flags, new[] { pp });

            // Passing the non-zero shared handle opens the producer's existing texture rather than
            // creating a new one; width, height and format must match it.
            var shared = new IntPtr(unchecked((long)sharedHandle));
            _texture9 = _device9.CreateTexture(
                (uint)width, (uint)height, 1, Usage.RenderTarget,
                Format.A8R8G8B8, Pool.Default, ref shared);

            _surface9 = _texture9.GetSurfaceLevel(0);

            // Software fallback only when WELROVEX_D3DIMAGE_SWFALLBACK=1.
            D3DImage.Lock();
            D3DImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _surface9.NativePointer,
                enableSoftwareFallback: SoftwareFallback);
            D3DImage.AddDirtyRect(new Int32Rect(0, 0, width, height));
            D3DImage.Unlock();
            _d3dImageBackBufferBound = true;
            return true;
        }
        catch (Exception ex)
        {
            // Remember failure — CPU preview from now on; never retry D3DImage.
            _d3d9KnownBad = true;
            _d3dImageBackBufferBound = false;
            _surface9?.Dispose(); _surface9 = null;
            _texture9?.Dispose(); _texture9 = null;
            _device9?.Dispose(); _device9 = null;
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                WelroVex.Studio.Domain.Diagnostics.LogFile.Append(
                    Path.Combine(appData, "WelroVex", "preview.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} d3d9 open fail (skip further): {ex.GetType().Name}: {ex.Message}\n");
            }
            catch { }
            _d3d9?.Dispose(); _d3d9 = null;
            return false;
        }
    }

    private void DisposeGpu()
    {
        try
        {
            // The back buffer is unbound before the D3D9 surface below is disposed, so D3DImage no
            // longer points at it.
            D3DImage.Lock();
            D3DImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
            D3DImage.Unlock();
        }
        catch { }
        _d3dImageBackBufferBound = false;
        _surface9?.Dispose(); _surface9 = null;
        _texture9?.Dispose(); _texture9 = null;
        _device9?.Dispose(); _device9 = null;
        _d3d9?.Dispose(); _d3d9 = null;

        lock (_gpuLock)
        {
            // Ring entries that are the staging texture are skipped here because _staging11 is
            // disposed separately just below.
            foreach (var s in _ring)
                if (s != _staging11) { try { s?.Dispose(); } catch { } }
            _ring = Array.Empty<ID3D11Texture2D>();
            try { _keyedMutex?.Dispose(); } catch { }
            _keyedMutex = null;
            _staging11?.Dispose(); _staging11 = null;
            _shared11?.Dispose(); _shared11 = null;
            _context11?.Dispose(); _context11 = null;
            _device11?.Dispose(); _device11 = null;
        }
        _bitmap = null; _flip = null; _cpuPixels = null;
        _presentW = 0; _presentH = 0; _forceOpaqueAlpha = false;
        // Clears the grab guard so a grab that threw past its finally cannot block grabs after a
        // reopen.
        Interlocked.Exchange(ref _grabBusy, 0);
        ImageSource = null;
        _mode = Mode.None;
        _handle = 0;
        _width = 0;
        _height = 0;
    }
}
