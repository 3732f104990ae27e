using System.Drawing;
using RemoteDesk.Agent.Capture;
using RemoteDesk.Agent.Screenshot;

namespace RemoteDesk.Agent;

/// <summary>
/// The capture check of this machine (`selftest`): the monitors of the capturer CapturerFactory picks, each
/// captured, black-checked and JPEG round-tripped, then a synthetic bitmap in GdiCapturer.CaptureFormat
/// through the same encoder. A uniformly black monitor is reported, not failed: an empty desktop is black too.
/// </summary>
internal static class SelfTest
{
    public static int Run(Action<string> log)
    {
        int failures = 0;
        void Check(bool ok, string what)
        {
            log((ok ? "  [PASS] " : "  [FAIL] ") + what);
            if (!ok) failures++;
        }

        try
        {
            using var capturer = CapturerFactory.Create(log, out _);
            var monitors = capturer.EnumerateMonitors();
            Check(monitors.Count > 0, $"{monitors.Count} monitor(s) enumerated");
            foreach (var m in monitors)
            {
                string name = $"monitor #{m.Id} {m.Width}x{m.Height} at ({m.X},{m.Y}){(m.Primary ? " primary" : "")}";
                try
                {
                    using var bmp = capturer.CaptureMonitor(m);
                    Check(bmp.Width == m.Width && bmp.Height == m.Height, $"{name}: captured {bmp.Width}x{bmp.Height}");
                    if (ScreenshotEncoder.IsUniformlyBlack(bmp)) log($"  [WARN] {name}: uniformly black (an empty desktop, or capture is blocked)");
                    using var ms = new MemoryStream(JpegEncoder.Encode(bmp));
                    using var back = new Bitmap(ms);
                    Check(back.Width == bmp.Width && back.Height == bmp.Height, $"{name}: JPEG round-trip {back.Width}x{back.Height} ({ms.Length / 1024} KB)");
                }
                catch (Exception ex)
                {
                    Check(false, $"{name}: {ex.GetBaseException().Message}");
                }
            }
        }
        catch (Exception ex)
        {
            Check(false, "capturer: " + ex.GetBaseException().Message);
        }

        // Left half white, right half black: the round-trip must keep both, and the black check must see the white.
        using (var synthetic = new Bitmap(64, 48, GdiCapturer.CaptureFormat))
        {
            using (var g = Graphics.FromImage(synthetic))
            {
                g.Clear(Color.Black);
                g.FillRectangle(Brushes.White, 0, 0, 32, 48);
            }
            Check(!ScreenshotEncoder.IsUniformlyBlack(synthetic), "synthetic bitmap: the black check sees its white half");
            using var ms = new MemoryStream(JpegEncoder.Encode(synthetic));
            using var back = new Bitmap(ms);
            var (white, black) = (back.GetPixel(8, 24), back.GetPixel(56, 24));
            Check(back.Width == 64 && back.Height == 48 && white.R > 200 && black.R < 50,
                $"synthetic bitmap ({GdiCapturer.CaptureFormat}): JPEG round-trip {back.Width}x{back.Height}, white {white.R}, black {black.R}");
        }

        log(failures == 0 ? "SELFTEST: PASS" : $"SELFTEST: FAIL ({failures} check(s) failed)");
        return failures == 0 ? 0 : 1;
    }
}
