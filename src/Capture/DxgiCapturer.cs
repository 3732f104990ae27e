using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using SharpGen.Runtime;
using ResultCode = Vortice.DXGI.ResultCode;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace RemoteDesk.Agent.Capture;

/// <summary>
/// Desktop Duplication API capture (IDXGIOutputDuplication).
///
/// Delivery is whole frames per monitor; <see cref="TryGetDirtyRegions"/> additionally reports
/// the move/dirty rects of the last acquired frame so a delta path can skip unchanged areas.
///
/// One shared D3D11 device + one IDXGIOutputDuplication per output. When the duplication is
/// invalidated (AcquireNextFrame fails with anything other than DXGI_ERROR_WAIT_TIMEOUT) it is
/// disposed and re-created on the next attempt.
///
/// Frames are returned as independent 32bpp BGRA System.Drawing.Bitmaps.
/// </summary>
public sealed class DxgiCapturer : ICapturer, IDirtyRegionCapturer
{
    /// <summary>
    /// Each AcquireNextFrame call blocks at most this long, so a first-frame refresh can wait about
    /// 5 × 120 = 600 ms before giving up.
    /// </summary>
    private const uint AcquireTimeoutMs = 120; // per-poll wait

    /// <summary>
    /// A duplication only produces a frame when the desktop presents. A static desktop returns
    /// DXGI_ERROR_WAIT_TIMEOUT even though the duplication is healthy, so timeouts are normal and
    /// do NOT re-create. The first acquisition gets a retry budget so the initial frame can arrive.
    /// </summary>
    private const int FirstFrameRetries = 4;
    /// <summary>
    /// Counted in failed refresh calls, not in time; the 121st consecutive failure throws from
    /// OnCaptureFailure.
    /// </summary>
    private const int MaxConsecutiveFailures = 120;

    private readonly Action<string> _log;
    private readonly IDXGIFactory1 _dxgiFactory;
    private readonly IDXGIAdapter1 _adapter; // output-bearing adapter the device lives on
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly List<OutputState> _outputs = new();

    public DxgiCapturer(Action<string> log)
    {
        _log = log;
        try
        {
            _dxgiFactory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            IDXGIAdapter1? chosen = null;
            // The first adapter with at least one output hosts the device. Every other adapter is
            // disposed at once, so only the chosen one stays referenced.
            for (uint i = 0; _dxgiFactory.EnumAdapters1(i, out var a).Success; i++)
            {
                var d = a.Description1;
                int outputs = CountOutputs(a);
                _log($"dxgi: adapter #{i} '{d.Description}' (vendor 0x{d.VendorId:X4}, flags {d.Flags}) outputs={outputs}");
                if (chosen is null && outputs > 0) chosen = a; else a.Dispose();
            }
            if (chosen is null) throw new NotSupportedException("no DXGI adapter with attached desktop outputs");
            _adapter = chosen;

            var hr = D3D11.D3D11CreateDevice(_adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, null,
                out var device, out var context);
            if (hr.Failure || device is null || context is null)
                throw new NotSupportedException("D3D11CreateDevice failed: " + DxgiErrorName(hr));
            _device = device;
            _context = context;
            _log($"dxgi: D3D11 device created on '{_adapter.Description1.Description}' (feature level {_device.FeatureLevel})");

            // Desktop-space rectangles of the outputs we will duplicate.
            for (uint oi = 0; _adapter.EnumOutputs(oi, out var eo).Success; oi++)
            {
                var d = eo.Description;
                var desktop = ToRectangle(d.DesktopCoordinates);
                _log($"dxgi: output #{oi} '{d.DeviceName}' desktop=({desktop.X},{desktop.Y}) {desktop.Width}x{desktop.Height} " +
                     $"attached={(bool)d.AttachedToDesktop} rotation={d.Rotation}");
                // Duplicated frames come back in the output's native orientation, so a rotated
                // monitor would not line up with its desktop rectangle. Construction refuses it
                // rather than serve mismatched images.
                if (d.Rotation != ModeRotation.Unspecified && d.Rotation != ModeRotation.Identity)
                {
                    eo.Dispose();
                    throw new NotSupportedException($"output '{d.DeviceName}' is rotated ({d.Rotation}); duplication frames would be unrotated");
                }
                // QueryInterface hands back its own reference, so the enumerated output is
                // disposed here while OutputState keeps the IDXGIOutput1.
                _outputs.Add(new OutputState { Output = eo.QueryInterface<IDXGIOutput1>(), DeviceName = d.DeviceName, Desktop = desktop });
                eo.Dispose();
            }
            if (_outputs.Count == 0) throw new NotSupportedException("selected adapter enumerated zero outputs");

            // Every screen must line up with a DXGI output's desktop coordinates.
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                if (FindOutput(screen.Bounds) is null)
                    throw new NotSupportedException($"monitor at {screen.Bounds} has no matching DXGI output");
            }

            // Proof the capability exists: create duplication on the first output up-front.
            if (!TryCreateDuplication(_outputs[0], out var dupeError))
                throw new NotSupportedException("DuplicateOutput on '" + _outputs[0].DeviceName + "' failed: " + dupeError);
            _log("dxgi: DuplicateOutput OK on '" + _outputs[0].DeviceName + "' — Desktop Duplication active");
        }
        catch
        {
            // Dispose tolerates fields not yet assigned, so it releases whatever was created
            // before the failure.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Id is the position in Screen.AllScreens at call time. Capture calls match the monitor to an
    /// output by its bounds, not by Id.
    /// </summary>
    public IReadOnlyList<MonitorInfo> EnumerateMonitors()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var result = new List<MonitorInfo>(screens.Length);
        for (int i = 0; i < screens.Length; i++)
        {
            var b = screens[i].Bounds;
            result.Add(new MonitorInfo(i, b.X, b.Y, b.Width, b.Height, screens[i].Primary));
        }
        return result;
    }

    public Bitmap CaptureMonitor(MonitorInfo monitor) => CaptureRegion(monitor, new Rectangle(0, 0, monitor.Width, monitor.Height));

    public Bitmap CaptureRegion(MonitorInfo monitor, Rectangle region)
    {
        // _outputs is fixed at construction, so a monitor added or moved afterwards cannot be
        // captured by this instance.
        var output = FindOutput(new Rectangle(monitor.X, monitor.Y, monitor.Width, monitor.Height))
            ?? throw new InvalidOperationException(
                $"monitor #{monitor.Id} at ({monitor.X},{monitor.Y}) {monitor.Width}x{monitor.Height} has no matching DXGI output (display topology changed?)");
        RefreshFrame(output);
        return BuildBitmap(output, region);
    }

    /// <summary>
    /// Move/dirty rects of the last refresh of the monitor's output.
    /// Returns false (regions empty) when the output is unknown or has no frame buffer yet.
    /// regions == empty with true means nothing changed since the last refresh.
    /// </summary>
    public bool TryGetDirtyRegions(MonitorInfo monitor, out Rectangle[] regions)
    {
        // After a failed refresh a cached or black buffer exists, so this returns true with no
        // regions and reports the monitor as unchanged.
        var output = FindOutput(new Rectangle(monitor.X, monitor.Y, monitor.Width, monitor.Height));
        if (output is null || output.LastFrame is null)
        {
            regions = Array.Empty<Rectangle>();
            return false;
        }
        regions = output.DirtyRegions;
        return true;
    }

    // ----------------------------------------------------------------------------------------

    private void RefreshFrame(OutputState o)
    {
        // The first acquisition gets the retry budget; afterwards a timeout just means
        // "desktop unchanged" and returns at once.
        bool firstFrame = !o.EverCaptured;

        // Up to FirstFrameRetries + 1 = 5 attempts per call. Later frames leave on success or
        // timeout, so they only loop while the duplication is being re-created after acquire
        // failures.
        for (int attempt = 0; attempt <= FirstFrameRetries; attempt++)
        {
            if (o.Duplication is null && !TryCreateDuplication(o, out var createError))
            {
                OnCaptureFailure(o, "DuplicateOutput failed: " + createError);
                return;
            }

            Result ar;
            OutduplFrameInfo info = default;
            IDXGIResource? resource = null;
            try
            {
                // A failed acquire may come back as a result or as a SharpGenException; both end
                // up in ar.
                ar = o.Duplication!.AcquireNextFrame(AcquireTimeoutMs, out info, out resource);
            }
            catch (SharpGenException ex)
            {
                ar = ex.ResultCode;
            }

            // Success without a resource counts as no frame.
            if (ar.Success && resource is not null)
            {
                try
                {
                    // Move and dirty rects belong to the frame currently held, so they must be
                    // read before ReleaseFrame.
                    CollectDirtyRects(o, info);
                    using var tex = resource.QueryInterface<ID3D11Texture2D>();
                    EnsureStaging(o, tex);
                    // The acquired texture is valid only until ReleaseFrame and cannot be read by
                    // the CPU, so it is first copied into the CPU-readable staging texture.
                    _context.CopyResource(o.Staging!, tex);
                }
                finally
                {
                    resource.Dispose();
                    // ReleaseFrame must run before the next AcquireNextFrame on this duplication.
                    // Errors are ignored because a lost duplication fails the next acquire and is
                    // re-created then.
                    try { o.Duplication.ReleaseFrame(); } catch { /* already released / lost */ }
                }

                // Map on the staging texture waits for the queued copy, so reading after
                // ReleaseFrame still yields this frame's pixels.
                if (!ReadStagingInto(o)) { OnCaptureFailure(o, "Map(staging) failed"); return; }
                // A consumer has no earlier image of this output, so the first frame is reported
                // fully dirty whatever the metadata said.
                if (firstFrame) o.DirtyRegions = new[] { new Rectangle(0, 0, o.FrameWidth, o.FrameHeight) };
                o.EverCaptured = true;
                o.ConsecutiveFailures = 0;
                return;
            }

            // No frame now: release a resource we may have received but could not use.
            resource?.Dispose();

            if (ar == ResultCode.WaitTimeout)
            {
                if (!firstFrame)
                {
                    // Desktop is static — serve the cached frame; the duplication object stays valid.
                    o.DirtyRegions = Array.Empty<Rectangle>();
                    // A timeout shows the duplication is alive, so it ends the failure streak.
                    o.ConsecutiveFailures = 0;
                    return;
                }
                // First frame: try again (bounded), else treat as a capture failure below.
                continue;
            }

            // Any other failure: never continue on the old duplication object. Dispose it and
            // re-create at the next retry or the next capture call.
            _log($"dxgi: AcquireNextFrame on '{o.DeviceName}' failed: {DxgiErrorName(ar)} — re-creating duplication");
            // The next loop iteration re-creates the duplication, so one call can spend several
            // attempts on re-creation.
            DisposeDuplication(o);
        }

        // Reached only when every attempt ended in a first-frame timeout or an acquire failure.
        OnCaptureFailure(o, firstFrame ? "no frame produced yet (DXGI_ERROR_WAIT_TIMEOUT)" : "repeated acquire failures");
    }

    /// <summary>
    /// A capture failure: log the first occurrence, then periodically, and throw once the number
    /// of consecutive failures exceeds the limit. Until then the last good frame (or a black one)
    /// is served.
    /// </summary>
    private void OnCaptureFailure(OutputState o, string reason)
    {
        o.ConsecutiveFailures++;
        o.DirtyRegions = Array.Empty<Rectangle>();
        // Logs the 1st failure and then every 24th (24, 48, 72…) so a long outage does not flood
        // the log.
        if (o.ConsecutiveFailures == 1 || o.ConsecutiveFailures % 24 == 0)
            _log($"dxgi: capture on '{o.DeviceName}' unavailable ({reason}); serving {(o.EverCaptured ? "cached" : "black")} frame (x{o.ConsecutiveFailures})");
        if (o.ConsecutiveFailures > MaxConsecutiveFailures)
            throw new InvalidOperationException("DXGI capture on '" + o.DeviceName + "' failing persistently: " + reason);
        // Runs only if the limit was not exceeded, and guarantees BuildBitmap a cached or black
        // buffer.
        EnsureFrameBuffer(o);
    }

    private bool TryCreateDuplication(OutputState o, out string error)
    {
        try
        {
            o.Duplication = o.Output.DuplicateOutput(_device);
            error = "";
            return true;
        }
        catch (SharpGenException ex) { error = DxgiErrorName(ex.ResultCode); return false; }
        catch (Exception ex) { error = ex.GetBaseException().Message; return false; }
    }

    private static void DisposeDuplication(OutputState o)
    {
        // A lost duplication may fail on release. The reference is dropped either way so the next
        // attempt re-creates it.
        try { o.Duplication?.Dispose(); } catch { }
        o.Duplication = null;
    }

    /// <summary>
    /// Collect the frame's move + dirty rects, relative to the output.
    /// AccumulatedFrames > 1 means the API coalesced frames → report the whole output as dirty.
    /// </summary>
    private void CollectDirtyRects(OutputState o, in OutduplFrameInfo info)
    {
        // Duplication rects are output-relative, so the whole-output rectangle starts at the
        // origin, not at the desktop position.
        var whole = new Rectangle(0, 0, o.Desktop.Width, o.Desktop.Height);
        // Several presents were merged into this acquisition, so the whole output is reported
        // dirty instead of reading the rects.
        if (info.AccumulatedFrames > 1) { o.DirtyRegions = new[] { whole }; return; }
        // No metadata means no moved or dirtied area in this frame, for example when only the
        // pointer changed.
        if (info.TotalMetadataBufferSize == 0) { o.DirtyRegions = Array.Empty<Rectangle>(); return; }

        var acc = new List<Rectangle>();
        uint moveRectSize = (uint)Unsafe.SizeOf<OutduplMoveRect>();
        uint rawRectSize = (uint)Unsafe.SizeOf<RawRect>();

        uint wanted;
        Result r;
        while (true)
        {
            // The buffer size is passed in bytes, and wanted comes back in bytes. On MoreData it
            // is the required size.
            r = o.Duplication!.GetFrameMoveRects((uint)o.MoveScratch.Length * moveRectSize, o.MoveScratch, out wanted);
            if (r != ResultCode.MoreData) break;
            // Room for the wanted rects plus 4 spare. The array is kept for later frames.
            o.MoveScratch = new OutduplMoveRect[(int)(wanted / moveRectSize) + 4]; // grow + retry
        }
        // If the rects cannot be read, the whole output is marked dirty so a delta consumer never
        // misses a change.
        if (r.Failure) { o.DirtyRegions = new[] { whole }; return; }
        // On success wanted is the number of bytes written. For example, 3 ×
        // sizeof(OutduplMoveRect) bytes gives moveCount 3.
        int moveCount = (int)(wanted / moveRectSize);
        for (int i = 0; i < moveCount; i++)
        {
            var mv = o.MoveScratch[i];
            var dst = ToRectangle(mv.DestinationRect);
            acc.Add(dst);
            // Source rect = same size at SourcePoint; both are invalidated for delta consumers.
            acc.Add(new Rectangle(mv.SourcePoint.X, mv.SourcePoint.Y, dst.Width, dst.Height));
        }

        while (true)
        {
            r = o.Duplication!.GetFrameDirtyRects((uint)o.DirtyScratch.Length * rawRectSize, o.DirtyScratch, out wanted);
            if (r != ResultCode.MoreData) break;
            o.DirtyScratch = new RawRect[(int)(wanted / rawRectSize) + 8];
        }
        if (r.Failure) { o.DirtyRegions = new[] { whole }; return; }
        int dirtyCount = (int)(wanted / rawRectSize);
        for (int i = 0; i < dirtyCount; i++)
            acc.Add(ToRectangle(o.DirtyScratch[i]));

        o.DirtyRegions = acc.ToArray();
    }

    private void EnsureStaging(OutputState o, ID3D11Texture2D source)
    {
        var desc = source.Description;
        // The staging texture is reused while the source size stays the same. A new size gets a
        // new staging texture.
        if (o.Staging is not null && o.FrameWidth == (int)desc.Width && o.FrameHeight == (int)desc.Height) return;
        o.Staging?.Dispose();
        var cpu = new Texture2DDescription
        {
            Width = desc.Width,
            Height = desc.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None,
        };
        o.Staging = _device.CreateTexture2D(cpu);
        o.FrameWidth = (int)desc.Width;
        o.FrameHeight = (int)desc.Height;
        o.LastFrame = null; // buffer rebuilt on next read
    }

    /// <summary>Map the staging texture, copy every row (RowPitch may exceed width×4) into o.LastFrame.</summary>
    private bool ReadStagingInto(OutputState o)
    {
        MappedSubresource mapped;
        try
        {
            mapped = _context.Map(o.Staging!, 0, MapMode.Read, MapFlags.None);
        }
        catch (SharpGenException ex)
        {
            _log("dxgi: Map staging failed on '" + o.DeviceName + "': " + DxgiErrorName(ex.ResultCode));
            return false;
        }
        try
        {
            // LastFrame rows are packed at width × 4 bytes. Width 1000 gives 4000-byte rows, so a
            // RowPitch of 4096 takes the per-row path.
            int rowBytes = o.FrameWidth * 4;
            int needed = rowBytes * o.FrameHeight;
            if (o.LastFrame is null || o.LastFrame.Length != needed) o.LastFrame = new byte[needed];
            int srcPitch = (int)mapped.RowPitch;
            if (srcPitch == rowBytes)
            {
                // The pitch equals the packed row size, so one copy moves the whole frame.
                Marshal.Copy(mapped.DataPointer, o.LastFrame, 0, needed);
            }
            else
            {
                for (int y = 0; y < o.FrameHeight; y++)
                    Marshal.Copy(mapped.DataPointer + y * srcPitch, o.LastFrame, y * rowBytes, rowBytes);
            }
            return true;
        }
        finally
        {
            // Unmapped even when a copy throws, so the next CopyResource can write into the
            // staging texture.
            _context.Unmap(o.Staging!, 0);
        }
    }

    /// <summary>Last good frame, or a black one sized like the output when nothing was ever captured.</summary>
    private static void EnsureFrameBuffer(OutputState o)
    {
        if (o.LastFrame is not null) return;
        // Nothing was captured yet, so the buffer is sized from the desktop rectangle.
        if (o.FrameWidth <= 0 || o.FrameHeight <= 0) { o.FrameWidth = o.Desktop.Width; o.FrameHeight = o.Desktop.Height; }
        o.LastFrame = new byte[o.FrameWidth * 4 * o.FrameHeight]; // 0,0,0,0 BGRA = black
    }

    /// <summary>
    /// Build the returned System.Drawing.Bitmap (region.Width × region.Height, Format32bppArgb)
    /// from the intersection of the monitor-local region with the captured frame, copying
    /// row by row into the locked bitmap buffer.
    /// </summary>
    private static Bitmap BuildBitmap(OutputState o, Rectangle region)
    {
        EnsureFrameBuffer(o);
        var view = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb);
        var data = view.LockBits(new Rectangle(0, 0, region.Width, region.Height), ImageLockMode.WriteOnly, view.PixelFormat);
        try
        {
            // Clips the monitor-local region to the frame. Region (-10, 0, 100, 50) on a 1920×1080
            // frame copies columns 0–89 into bitmap columns 10–99 and leaves columns 0–9
            // untouched.
            int srcX0 = Math.Max(region.X, 0);
            int srcY0 = Math.Max(region.Y, 0);
            int srcX1 = Math.Min(region.Right, o.FrameWidth);
            int srcY1 = Math.Min(region.Bottom, o.FrameHeight);
            int copyW = srcX1 - srcX0;
            int copyH = srcY1 - srcY0;
            // With no horizontal overlap no row is copied. A region above or below the frame
            // already gives copyH <= 0.
            if (copyW <= 0) copyH = 0;
            int srcStride = o.FrameWidth * 4;
            for (int y = 0; y < copyH; y++)
            {
                int srcOffset = (srcY0 + y) * srcStride + srcX0 * 4;
                // Destination offsets are relative to region, so clipped edges keep their place in
                // the bitmap.
                nint dstRow = data.Scan0 + ((srcY0 - region.Y) + y) * data.Stride + (srcX0 - region.X) * 4;
                Marshal.Copy(o.LastFrame!, srcOffset, dstRow, copyW * 4);
            }
            // Parts of `region` outside the captured frame stay transparent black.
        }
        catch
        {
            // A failed copy unlocks and disposes the bitmap, so the caller never receives a
            // half-built, still-locked image.
            view.UnlockBits(data);
            view.Dispose();
            throw;
        }
        view.UnlockBits(data);
        return view;
    }

    private OutputState? FindOutput(Rectangle bounds)
        => _outputs.FirstOrDefault(o => o.Desktop == bounds) ?? _outputs.FirstOrDefault(o => o.Desktop.Location == bounds.Location);

    /// <summary>RECT → Rectangle.</summary>
    private static Rectangle ToRectangle(in RawRect r) => Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);

    /// <summary>Result name, including DXGI-specific codes.</summary>
    internal static string DxgiErrorName(Result r)
    {
        if (r == ResultCode.Unsupported) return "DXGI_ERROR_UNSUPPORTED (0x887A0004)";
        if (r == ResultCode.AccessLost) return "DXGI_ERROR_ACCESS_LOST (0x887A0026)";
        if (r == ResultCode.AccessDenied) return "DXGI_ERROR_ACCESS_DENIED (0x887A002B)";
        if (r == ResultCode.WaitTimeout) return "DXGI_ERROR_WAIT_TIMEOUT (0x887A0027)";
        if (r == ResultCode.NotCurrentlyAvailable) return "DXGI_ERROR_NOT_CURRENTLY_AVAILABLE (0x887A0022)";
        if (r == ResultCode.SessionDisconnected) return "DXGI_ERROR_SESSION_DISCONNECTED (0x887A0028)";
        if (r == ResultCode.NotFound) return "DXGI_ERROR_NOT_FOUND (0x887A0002)";
        // E_ACCESSDENIED is a general Windows code with no DXGI ResultCode entry, so it is matched
        // by value.
        if (r.Code == unchecked((int)0x80070005)) return "E_ACCESSDENIED (0x80070005)";
        return r.ToString();
    }

    private static int CountOutputs(IDXGIAdapter1 adapter)
    {
        int n = 0;
        for (uint i = 0; adapter.EnumOutputs(i, out var o).Success; i++) { o.Dispose(); n++; }
        return n;
    }

    public void Dispose()
    {
        // Per-output objects are released before the device and adapter they were created from.
        foreach (var o in _outputs) o.Dispose();
        _outputs.Clear();
        _context?.Dispose();
        _device?.Dispose();
        _adapter?.Dispose();
        _dxgiFactory?.Dispose();
    }

    private sealed class OutputState : IDisposable
    {
        public required IDXGIOutput1 Output { get; init; }
        public required string DeviceName { get; init; }
        public required Rectangle Desktop { get; init; }
        public IDXGIOutputDuplication? Duplication;
        public ID3D11Texture2D? Staging;
        public int FrameWidth, FrameHeight;
        public byte[]? LastFrame;          // CPU BGRA, FrameWidth×4×FrameHeight
        public bool EverCaptured;
        public int ConsecutiveFailures;
        public Rectangle[] DirtyRegions = Array.Empty<Rectangle>();
        public OutduplMoveRect[] MoveScratch = new OutduplMoveRect[16]; // grown on MoreData, reused (no per-frame alloc)
        public RawRect[] DirtyScratch = new RawRect[64];

        public void Dispose()
        {
            // Duplication and Staging come from the shared device. Output is owned by this state.
            Duplication?.Dispose(); Duplication = null;
            Staging?.Dispose(); Staging = null;
            Output.Dispose();
        }
    }
}
