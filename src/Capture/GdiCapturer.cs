/*
 * Captures screen areas with GDI CopyFromScreen into newly allocated 32bpp ARGB bitmaps, after
 * listing monitors from the Windows Forms screen list. CaptureMonitor is simply CaptureRegion over
 * the whole monitor. CaptureRegion shifts the requested region by the monitor's virtual-screen
 * origin. Three flags make each diagnostic log fire at most once per instance: an optional startup
 * self-test, the first successful capture and the first failure.
 */
using RemoteDesk.Agent.Native;

namespace RemoteDesk.Agent.Capture;

/// <summary>
/// Id is the screen's index in Screen.AllScreens at enumeration time. X and Y are virtual-screen
/// coordinates and can be negative for monitors left of or above the primary.
/// </summary>
public readonly record struct MonitorInfo(int Id, int X, int Y, int Width, int Height, bool Primary);

/// <summary>
/// GDI CopyFromScreen capture. Valid for an interactive desktop session.
/// Returns a freshly allocated 32bpp bitmap per call; callers own it.
/// </summary>
public sealed class GdiCapturer : ICapturer
{
    public const System.Drawing.Imaging.PixelFormat CaptureFormat =
        System.Drawing.Imaging.PixelFormat.Format32bppArgb;

    private readonly Action<string>? _log;
    private readonly bool _runRdpSelfTest;
    private bool _startupLogged;
    private bool _firstCaptureLogged;
    private bool _firstFailureDiagnosed;

    public GdiCapturer(Action<string>? log = null, bool runRdpSelfTest = false)
    {
        _log = log;
        _runRdpSelfTest = runRdpSelfTest;
    }

    public IReadOnlyList<MonitorInfo> EnumerateMonitors()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var result = new List<MonitorInfo>(screens.Length);
        for (var i = 0; i < screens.Length; i++)
        {
            var b = screens[i].Bounds;
            result.Add(new MonitorInfo(i, b.X, b.Y, b.Width, b.Height, screens[i].Primary));
        }
        return result;
    }

    public System.Drawing.Bitmap CaptureMonitor(MonitorInfo monitor)
    {
        // The region starts at the monitor's own top-left corner. For example, a monitor at X=1920
        // with width 1280 captures virtual x from 1920 through 3199.
        return CaptureRegion(monitor, new System.Drawing.Rectangle(0, 0, monitor.Width, monitor.Height));
    }

    /// <summary>Capture a sub-rectangle of a monitor (drives the zoom viewport).</summary>
    public System.Drawing.Bitmap CaptureRegion(MonitorInfo monitor, System.Drawing.Rectangle region)
    {
        // Virtual-screen coordinates straight from EnumerateMonitors.
        var sx = monitor.X + region.X;
        // Example: a monitor at (1920,0) with a region at (100,50) copies from virtual-screen
        // point (2020,50).
        var sy = monitor.Y + region.Y;

        // Runs only on the first call that has both the self-test enabled and a logger. The flag
        // is set before any work, so these diagnostics are not retried even if a later step
        // throws.
        if (!_startupLogged && _runRdpSelfTest && _log is not null)
        {
            _startupLogged = true;
            RunRdpSelfTest(_log);
            _log(
                $"rdp-capture: startup thread managed-tid={Environment.CurrentManagedThreadId} " +
                $"foreground-window={Handle(GdiNative.GetForegroundWindow())} " +
                $"shell-window={Handle(GdiNative.GetShellWindow())}");
            RdpDesktopDiagnostics.LogThreadSnapshot(_log, "capture-thread-startup", includeProcessCommandLine: true);
        }

        // The bitmap is created outside the try, so a region with zero or negative width or height
        // throws from the Bitmap constructor without reaching the failure logging.
        var bmp = new System.Drawing.Bitmap(region.Width, region.Height, CaptureFormat);
        try
        {
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.CopyFromScreen(sx, sy, 0, 0, new System.Drawing.Size(region.Width, region.Height),
                System.Drawing.CopyPixelOperation.SourceCopy);
            if (!_firstCaptureLogged && _log is not null)
            {
                _firstCaptureLogged = true;
                _log($"rdp-capture: GDI capture OK {region.Width}x{region.Height} (CopyFromScreen)");
            }
        }
        catch (Exception ex)
        {
            // Only the first failure is logged. The bitmap is then disposed and the original
            // exception rethrown, so the caller never receives a bitmap from a failed capture.
            if (!_firstFailureDiagnosed && _log is not null)
            {
                _firstFailureDiagnosed = true;
                _log("rdp-capture: GDI capture failed: " + ex.GetBaseException().Message);
                RdpDesktopDiagnostics.LogThreadSnapshot(_log, "capture-first-failure", includeProcessCommandLine: true);
            }
            bmp.Dispose();
            throw;
        }

        return bmp;
    }

    public void Dispose()
    {
        /* GDI path holds no persistent resources. */
    }

    /// <summary>
    /// Copies a fixed 16x16 block at virtual-screen point (100,100) and counts the pixels that are
    /// not black. Exceptions are logged rather than thrown, so the startup path carries on into
    /// normal capture.
    /// </summary>
    private static void RunRdpSelfTest(Action<string> log)
    {
        log($"rdp-selftest: capture-thread managed-tid={Environment.CurrentManagedThreadId} native-tid={DesktopNative.GetCurrentThreadId()}");
        var foreground = GdiNative.GetForegroundWindow();
        log($"rdp-selftest: GetForegroundWindow hwnd={Handle(foreground)} text='{EscapeLogValue(GdiNative.GetWindowText(foreground))}'");
        var shell = GdiNative.GetShellWindow();
        log($"rdp-selftest: GetShellWindow hwnd={Handle(shell)}");

        try
        {
            using var bmp = new System.Drawing.Bitmap(16, 16, CaptureFormat);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.CopyFromScreen(100, 100, 0, 0, new System.Drawing.Size(16, 16), System.Drawing.CopyPixelOperation.SourceCopy);
            }

            var nonBlack = 0;
            for (var y = 0; y < bmp.Height; y++)
            {
                for (var x = 0; x < bmp.Width; x++)
                {
                    // The mask drops the alpha byte, so only the RGB channels decide whether a
                    // pixel counts as black; 0/256 means the copied block was entirely black.
                    if ((bmp.GetPixel(x, y).ToArgb() & 0x00FFFFFF) != 0)
                    {
                        nonBlack++;
                    }
                }
            }
            log($"rdp-selftest: CopyFromScreen source=(100,100) size=16x16 success=True non-black={nonBlack}/256");
        }
        catch (Exception ex)
        {
            var e = ex.GetBaseException();
            log($"rdp-selftest: CopyFromScreen source=(100,100) size=16x16 success=False exception={e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for quotes and line breaks are not
    /// doubled again; a title a'b is logged as a\'b.
    /// </summary>
    private static string EscapeLogValue(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);

    /// <summary>
    /// Formats as uppercase hexadecimal without padding, for example 0x1A2B.
    /// </summary>
    private static string Handle(nint value) => $"0x{value.ToInt64():X}";
}
