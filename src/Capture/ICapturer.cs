using System.Drawing;

namespace RemoteDesk.Agent.Capture;

/// <summary>A screen source: enumerates monitors and captures them (or a region of one) as fresh bitmaps.</summary>
public interface ICapturer : IDisposable
{
    IReadOnlyList<MonitorInfo> EnumerateMonitors();

    Bitmap CaptureMonitor(MonitorInfo monitor);

    Bitmap CaptureRegion(MonitorInfo monitor, Rectangle region);
}

/// <summary>
/// A capturer that knows what changed since its last capture. False means no hint (an empty array,
/// never null); true with an empty array means nothing changed. Regions are monitor-local, in native pixels.
/// </summary>
public interface IDirtyRegionCapturer
{
    bool TryGetDirtyRegions(MonitorInfo monitor, out Rectangle[] regions);
}
