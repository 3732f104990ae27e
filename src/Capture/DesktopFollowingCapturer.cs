using System.Drawing;

namespace RemoteDesk.Agent.Capture;

// Capturer that survives desktop switches: frames go through GDI while the input
// desktop is secure (DXGI Desktop Duplication cannot see it), and GDI also takes
// over whenever the primary backend fails to capture.
public sealed class DesktopFollowingCapturer : ICapturer, IDirtyRegionCapturer
{
    private readonly ICapturer _primary;
    private readonly GdiCapturer _gdi;
    private readonly InputDesktopTracker _tracker;
    private readonly Action<string> _log;
    private bool _primaryFailedLogged;

    public DesktopFollowingCapturer(ICapturer primary, InputDesktopTracker tracker, Action<string> log)
    {
        _primary = primary;
        _gdi = new GdiCapturer(null, false);
        _tracker = tracker;
        _log = log;
    }

    /// <summary>
    /// Monitors always come from GDI, whichever backend captures the frames.
    /// </summary>
    public IReadOnlyList<MonitorInfo> EnumerateMonitors()
    {
        return _gdi.EnumerateMonitors();
    }

    public Bitmap CaptureMonitor(MonitorInfo monitor)
    {
        // The region is monitor-relative and starts at 0,0.
        return CaptureRegion(monitor, new Rectangle(0, 0, monitor.Width, monitor.Height));
    }

    public Bitmap CaptureRegion(MonitorInfo monitor, Rectangle region)
    {
        // Checked on every call, so capture returns to the primary once the secure desktop is
        // left.
        if (_tracker.IsSecureDesktop)
        {
            return _gdi.CaptureRegion(monitor, region);
        }

        try
        {
            var bitmap = _primary.CaptureRegion(monitor, region);
            // Only the first failure of a streak is logged. After a success, the next failure is
            // logged again.
            _primaryFailedLogged = false;
            return bitmap;
        }
        catch (Exception e)
        {
            if (!_primaryFailedLogged)
            {
                _log($"capture: primary backend failed on '{_tracker.CurrentDesktopName}' ({e.GetBaseException().Message}) — GDI fallback");
                _primaryFailedLogged = true;
            }

            return _gdi.CaptureRegion(monitor, region);
        }
    }

    public bool TryGetDirtyRegions(MonitorInfo monitor, out Rectangle[] regions)
    {
        // GDI has no dirty-region support, so only the primary leg can report them.
        if (!_tracker.IsSecureDesktop && _primary is IDirtyRegionCapturer dirty)
        {
            return dirty.TryGetDirtyRegions(monitor, out regions);
        }

        // Returns false with an empty array, never null.
        regions = Array.Empty<Rectangle>();
        return false;
    }

    public void Dispose()
    {
        // Also disposes the primary passed in, so this object owns it after construction.
        _primary.Dispose();
        _gdi.Dispose();
    }
}
