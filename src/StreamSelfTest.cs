using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using RemoteDesk.Agent.Capture;

namespace RemoteDesk.Agent;

/// <summary>
/// Deterministic, input-free self-test for the adaptive screen-stream engine (<c>--streamtest</c>).
///
/// It drives the REAL <see cref="ScreenSession"/> — no-backlog capture loop, JPEG tiling,
/// dirty-region diffing, quality/FPS adaptation — with a fake capturer and a synthetic
/// "slow client" send path, and asserts the invariants the engine is supposed to hold:
///
/// 1. Congested send path: capture ticks get SKIPPED (never a runaway queue),
///    at most ONE send is ever in flight, and JPEG quality steps DOWN.
/// 2. Healthy send path: nothing is skipped, quality stays at the default.
/// 3. Recovery: after the congestion clears, quality steps back UP.
/// 4. Bitrate budget: with a fake source that changes every pixel every frame
///    (noise — incompressible), the observed byte rate stays near the target
///    (burst allowance included) without starving, quality drops to the floor,
///    the frame rate is shed, and ticks over budget are skipped.
/// 5. Static source: dirty-region diffing sends NOTHING once the screen stops changing.
/// 6. Downscale: with MaxLongEdge set, keyframes and dirty tiles arrive at the
///    downscaled size while their header rects still carry the REAL monitor
///    geometry, and adjacent dirty tiles are coalesced.
///
/// Exit code 0 = every check passed. Nothing here touches video hardware
/// (the fake capturer feeds Bitmaps) or needs admin rights.
/// </summary>
public static class StreamSelfTest
{
    public static async Task<int> RunAsync(Action<string> log)
    {
        int failures = 0;

        void Check(bool ok, string what)
        {
            log((ok ? "  [PASS] " : "  [FAIL] ") + what);
            if (!ok) failures++;
        }

        // Report which capturer this machine would actually use (never streams it —
        // the synthetic fakes below are what the checks exercise).
        try
        {
            // Probes and disposes right away; the no-op callback ignores the capturer's log
            // output.
            using var cap = CapturerFactory.Create(_ => { }, out var kind);
            log("real capturer on this machine: " + kind + " (streamtest itself uses fake capturers)");
        }
        catch (Exception ex)
        {
            log("real capturer probe failed: " + ex.GetBaseException().Message + " (streamtest continues with the fakes)");
        }

        // Fixed 12 fps pacing, no bitrate budget.
        var legacyOptions = new StreamOptions
        {
            TargetMbps = 0,
            MaxFps = 12,
            MinFps = 12,
        };

        // -------- 1. Congested send path --------
        log("--- scenario 1: CONGESTED send path (150 ms/frame, 12 fps, 5 s) ---");
        var congested = await RunScenarioAsync(log,
            sendDelayMs: () => 150,
            durationMs: 5000,
            options: legacyOptions,
            capturer: FakeCapturer.MovingBlock(640, 480));

        log($"  ticks processed={congested.Processed} skipped={congested.Skipped} framesSent={congested.FramesSent} " +
            $"({congested.BytesSent / 1024} KB) quality={congested.Quality} maxConcurrentSends={congested.MaxConcurrentSends}");

        // A 150 ms send cannot keep pace with the ~83 ms tick of 12 fps, so over 5 s (about 60
        // ticks) well over 10 must be skipped.
        Check(congested.Skipped > 10, $"congested: capture ticks were SKIPPED, not queued ({congested.Skipped} skipped)");
        Check(congested.MaxConcurrentSends <= 1, $"congested: never more than one send in flight (max {congested.MaxConcurrentSends}) — no backlog");
        // 55 is the default quality and 30 the floor, as asserted in the healthy and budget
        // scenarios.
        Check(congested.Quality < ScreenSession.DefaultStreamQuality,
            $"congested: JPEG quality adapted DOWN ({ScreenSession.DefaultStreamQuality} -> {congested.Quality})");
        Check(congested.Quality >= ScreenSession.MinStreamQuality,
            $"congested: quality respected the floor ({ScreenSession.MinStreamQuality})");
        Check(congested.FramesSent > 0, $"congested: frames still flowed ({congested.FramesSent} sent) — degraded, not dead");

        // -------- 2. Healthy send path --------
        log("--- scenario 2: HEALTHY send path (1 ms/frame, 12 fps, 4 s) ---");
        var healthy = await RunScenarioAsync(log,
            sendDelayMs: () => 1,
            durationMs: 4000,
            options: legacyOptions,
            capturer: FakeCapturer.MovingBlock(640, 480));

        log($"  ticks processed={healthy.Processed} skipped={healthy.Skipped} framesSent={healthy.FramesSent} " +
            $"({healthy.BytesSent / 1024} KB) quality={healthy.Quality} maxConcurrentSends={healthy.MaxConcurrentSends}");

        // Two skips are tolerated for timer jitter.
        Check(healthy.Skipped <= 2, $"healthy: (almost) no ticks skipped ({healthy.Skipped})");
        Check(healthy.Quality == ScreenSession.DefaultStreamQuality, $"healthy: quality held at the default ({healthy.Quality})");
        // The block moves every frame, so each processed tick must produce at least one frame.
        Check(healthy.FramesSent >= healthy.Processed, $"healthy: every processed tick's frames went out ({healthy.FramesSent} frames / {healthy.Processed} ticks)");

        // -------- 3. Recovery --------
        log("--- scenario 3: RECOVERY (200 ms/frame for 3 s, then 1 ms/frame for 9 s) ---");
        bool congestedPhase = true;
        long qualityAfterCongestion = -1;
        var recovery = await RunScenarioAsync(log,
            sendDelayMs: () => congestedPhase ? 200 : 1,
            durationMs: 12000,
            options: legacyOptions,
            capturer: FakeCapturer.MovingBlock(640, 480),
            atMs: (elapsedMs, session) =>
            {
                // The driver polls every 50 ms, so the switch lands up to about 50 ms after 3 s.
                if (congestedPhase && elapsedMs >= 3000)
                {
                    congestedPhase = false;
                    qualityAfterCongestion = session.CurrentQuality;
                    log($"  [t=3s] congestion cleared; quality at switch = {qualityAfterCongestion}");
                }
            });

        log($"  ticks processed={recovery.Processed} skipped={recovery.Skipped} framesSent={recovery.FramesSent} " +
            $"quality end={recovery.Quality} (after congestion: {qualityAfterCongestion})");

        // Must be ≥ 0 to prove the switch really ran; −1 means the callback never fired.
        Check(qualityAfterCongestion >= 0 && qualityAfterCongestion < ScreenSession.DefaultStreamQuality,
            $"recovery: quality had dropped during congestion ({qualityAfterCongestion})");
        Check(recovery.Quality > qualityAfterCongestion,
            $"recovery: quality stepped back UP once the send path kept up ({qualityAfterCongestion} -> {recovery.Quality})");

        // -------- 4. Bitrate budget --------
        // Noise changes every pixel every frame and does not compress, so quality alone
        // cannot fit the target: the engine has to floor quality and then shed frame rate.
        log("--- scenario 4: BITRATE BUDGET (1280x720 noise every frame, target 2 Mbit/s, 8 s) ---");
        var budgetOptions = new StreamOptions
        {
            TargetMbps = 2.0,
            MaxFps = 12,
            MinFps = 4,
        };
        var budget = await RunScenarioAsync(log,
            sendDelayMs: () => 1,
            durationMs: 8000,
            options: budgetOptions,
            capturer: FakeCapturer.Noise(1280, 720));

        // Average rate over the 8 s run.
        double observedMbps = budget.BytesSent * 8.0 / 1e6 / 8.0;
        log($"  ticks processed={budget.Processed} skipped={budget.Skipped} framesSent={budget.FramesSent} " +
            $"({budget.BytesSent / 1024} KB) observed={observedMbps:0.00} Mbit/s quality={budget.Quality} fps={budget.CurrentFps}");

        // 3.2 is 1.6× the 2 Mbit/s target, which leaves room for the burst allowance; the 0.8
        // floor below is 0.4×.
        Check(observedMbps <= 3.2,
            $"budget: held near the {budgetOptions.TargetMbps} Mbit/s target ({observedMbps:0.00} Mbit/s observed — burst allowance included)");
        Check(observedMbps >= 0.8,
            $"budget: stream stayed alive, not starved ({observedMbps:0.00} Mbit/s observed)");
        Check(budget.Quality == ScreenSession.MinStreamQuality,
            $"budget: quality adapted down to the floor first ({budget.Quality})");
        Check(budget.CurrentFps < budgetOptions.MaxFps,
            $"budget: frame rate was shed once quality was floored ({budgetOptions.MaxFps} -> {budget.CurrentFps} fps)");
        Check(budget.Skipped > 0, $"budget: over-budget ticks were skipped ({budget.Skipped})");

        // -------- 5. Static source --------
        log("--- scenario 5: STATIC source (moves for ~1 s, then freezes; 5 s total) ---");
        long bytesAt2500 = -1;
        var still = await RunScenarioAsync(log,
            sendDelayMs: () => 1,
            durationMs: 5000,
            options: legacyOptions,
            capturer: FakeCapturer.MovingBlock(640, 480, freezeAfterFrames: 12),
            atMs: (elapsedMs, session) =>
            {
                // Snapshot taken once, at the first poll past 2.5 s. The source freezes after 12
                // frames (about 1 s at 12 fps), so the margin lets the last dirty frames go out
                // first.
                if (bytesAt2500 < 0 && elapsedMs >= 2500)
                    bytesAt2500 = session.GetStreamStats().BytesSent;
            });

        log($"  ticks processed={still.Processed} framesSent={still.FramesSent} " +
            $"bytes at t=2.5s={bytesAt2500} bytes at end={still.BytesSent}");

        Check(bytesAt2500 > 0, $"static: frames flowed while the source was changing ({bytesAt2500} bytes)");
        // Exact equality: any byte sent after the snapshot counts as a failure.
        Check(still.BytesSent == bytesAt2500, $"static: NOTHING was sent once the source froze ({still.BytesSent - bytesAt2500} extra bytes)");

        // -------- 6. Downscale --------
        // A "monitor" larger than the longest-edge cap: the self-test hands the tilers
        // a 3840x2160 Bitmap, so this scenario never needs a physical 4K display.
        log("--- scenario 6: DOWNSCALE (3840x2160 monitor, maxLongEdge 1920, 2 s) ---");
        var payloads = new List<byte[]>();
        var downOptions = new StreamOptions
        {
            TargetMbps = 0,
            MaxFps = 12,
            MinFps = 12,
            MaxLongEdge = 1920,
        };
        var down = await RunScenarioAsync(log,
            sendDelayMs: () => 1,
            durationMs: 2000,
            options: downOptions,
            capturer: FakeCapturer.MovingBlock(3840, 2160),
            capturedPayloads: payloads);

        // Only headers are parsed; the JPEG bytes stay encoded and are sized with DecodeJpegSize.
        var headersDown = payloads.Select(p => FrameCodec.DecodeScreen(p, decodeImage: false)).ToList();
        // Frame kinds: 1 = keyframe, 2 = tile.
        var keyframesDown = headersDown.Where(h => h.FrameKind == 1).ToList();
        var tilesDown = headersDown.Where(h => h.FrameKind == 2).ToList();
        log($"  ticks processed={down.Processed} keyframes={keyframesDown.Count} tiles={tilesDown.Count} " +
            $"({down.BytesSent / 1024} KB)");

        Check(keyframesDown.Count >= 1, $"downscale: a keyframe was sent ({keyframesDown.Count})");
        if (keyframesDown.Count >= 1)
        {
            var k = keyframesDown[0];
            Check(k.X == 0 && k.Y == 0 && k.W == 3840 && k.H == 2160,
                $"downscale: keyframe header carries the REAL monitor rect ({k.W}x{k.H})");
            var (jw, jh) = DecodeJpegSize(k.Image);
            // 3840 / 2 = 1920 and 2160 / 2 = 1080, so the aspect ratio is kept.
            Check(jw == 1920 && jh == 1080, $"downscale: keyframe image encoded at 1920x1080 (got {jw}x{jh}) — 4x fewer pixels");
        }

        Check(tilesDown.Count > 0, $"downscale: dirty tiles flowed ({tilesDown.Count})");
        if (tilesDown.Count > 0)
        {
            bool allInside = tilesDown.All(t => t.X + t.W <= 3840 && t.Y + t.H <= 2160 && t.W > 0 && t.H > 0);
            Check(allInside, "downscale: every tile's destination rect lies inside the REAL monitor");
            bool allHalf = tilesDown.All(t =>
            {
                var (width, height) = DecodeJpegSize(t.Image);
                // Exact halving needs even tile rects in monitor space; a 3840x2160 source with a
                // 1920 cap gives a factor of exactly 2.
                return width * 2 == t.W && height * 2 == t.H;
            });
            Check(allHalf, "downscale: every tile image is exactly half the destination rect (2x downscale)");
            // Allows up to 6 tile messages per tick; more would mean adjacent dirty tiles went out
            // separately.
            Check(tilesDown.Count <= down.Processed * 6,
                $"coalesce: few messages per tick ({tilesDown.Count} tiles over {down.Processed} ticks) — adjacent dirty tiles merged");
        }

        log(failures == 0 ? "STREAMTEST: PASS" : $"STREAMTEST: FAIL ({failures} check(s) failed)");
        // Process exit code: 0 only when every check passed.
        return failures == 0 ? 0 : 1;
    }

    static (int Width, int Height) DecodeJpegSize(ReadOnlyMemory<byte> jpeg)
    {
        // Image.FromStream needs the stream open while the image lives; the usings dispose the
        // image first, then the stream.
        using var ms = new MemoryStream(jpeg.ToArray());
        // Only the dimensions are read, so pixel data is not validated.
        using var img = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: false);
        return (img.Width, img.Height);
    }

    // ------------------------------------------------------------------
    // Scenario driver
    // ------------------------------------------------------------------

    private sealed record ScenarioResult(
        long Processed,
        long Skipped,
        long FramesSent,
        long BytesSent,
        long Quality,
        int MaxConcurrentSends,
        int CurrentFps);

    /// <summary>
    /// Runs a REAL <see cref="ScreenSession"/> against a fake capturer and a synthetic
    /// send path for <paramref name="durationMs"/>, then tears it down cleanly.
    /// </summary>
    static async Task<ScenarioResult> RunScenarioAsync(
        Action<string> log,
        Func<int> sendDelayMs,
        int durationMs,
        StreamOptions options,
        FakeCapturer capturer,
        Action<long, ScreenSession>? atMs = null,
        List<byte[]>? capturedPayloads = null)
    {
        // Each scenario owns its capturer and disposes it; the frame counter lives in it, so
        // scenarios never share one.
        using var cap = capturer;
        var monitors = cap.EnumerateMonitors();

        int concurrent = 0, maxConcurrent = 0;
        var session = new ScreenSession(
            cap, monitors,
            send: async (frame, ct) =>
            {
                // Lock-free running maximum. Retry only while this send's count beats the recorded
                // max and another thread changed it between the read and the swap.
                int now = Interlocked.Increment(ref concurrent);
                int observed;
                do
                {
                    observed = Volatile.Read(ref maxConcurrent);
                } while (now > observed &&
                         Interlocked.CompareExchange(ref maxConcurrent, now, observed) != observed);
                try
                {
                    if (capturedPayloads != null)
                        lock (capturedPayloads) capturedPayloads.Add(frame.Payload.ToArray());
                    // Uses the session token so cancellation also ends an in-flight simulated
                    // send.
                    await Task.Delay(sendDelayMs(), ct).ConfigureAwait(false);
                }
                finally
                {
                    // In finally so the in-flight count drops even when the delay is cancelled.
                    Interlocked.Decrement(ref concurrent);
                }
            },
            log,
            options);

        using var cts = new CancellationTokenSource();
        // Started without awaiting; the loop below drives callbacks and timing while it runs.
        Task runTask = session.RunAsync(cts.Token);

        long started = Environment.TickCount64;
        // TickCount64 is monotonic, so wall-clock changes cannot stretch or cut a scenario.
        while (Environment.TickCount64 - started < durationMs)
        {
            atMs?.Invoke(Environment.TickCount64 - started, session);
            await Task.Delay(50);
        }

        cts.Cancel();
        // Cancellation is the expected end; any other exception from the session propagates.
        try { await runTask; } catch (OperationCanceledException) { }

        // Read after the run task finishes, so the counters are final.
        var (processed, skipped, framesSent, bytesSent, quality) = session.GetStreamStats();
        return new ScenarioResult(
            processed, skipped, framesSent, bytesSent, quality,
            maxConcurrent, session.CurrentFps);
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Deterministic screen source: either a small block sweeping across a dark background
    /// (few dirty tiles per frame) or full-noise pixels (every tile dirty every frame).
    /// </summary>
    private sealed class FakeCapturer : ICapturer
    {
        private readonly int _w, _h;
        private readonly bool _noise;
        private readonly int _freezeAfterFrames;
        private int _frame;

        private FakeCapturer(int w, int h, bool noise, int freezeAfterFrames)
        {
            _w = w; _h = h; _noise = noise; _freezeAfterFrames = freezeAfterFrames;
        }

        public static FakeCapturer MovingBlock(int w, int h, int freezeAfterFrames = int.MaxValue)
            => new(w, h, noise: false, freezeAfterFrames);

        public static FakeCapturer Noise(int w, int h)
            => new(w, h, noise: true, freezeAfterFrames: int.MaxValue);

        public IReadOnlyList<MonitorInfo> EnumerateMonitors()
            => new[] { new MonitorInfo(0, 0, 0, _w, _h, Primary: true) };

        /// <summary>
        /// Full-monitor captures go through the same counter, so each one advances the animation.
        /// </summary>
        public Bitmap CaptureMonitor(MonitorInfo monitor) => CaptureRegion(monitor, new Rectangle(0, 0, _w, _h));

        public Bitmap CaptureRegion(MonitorInfo monitor, Rectangle region)
        {
            // Caps the frame index at freezeAfterFrames, so every capture from then on draws the
            // same image and the diff sees no change. Interlocked keeps the count exact if
            // captures overlap.
            int n = Math.Min(Interlocked.Increment(ref _frame), _freezeAfterFrames);
            // The caller owns the returned bitmap; on failure it is disposed here before
            // rethrowing.
            var bmp = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppPArgb);
            try
            {
                if (_noise)
                {
                    FillNoise(bmp, n);
                }
                else
                {
                    using var g = Graphics.FromImage(bmp);
                    g.Clear(Color.FromArgb(20, 20, 24));
                    // The 96 px block must fit, so each region side has to exceed 96. Example at
                    // 640x480 with n = 5: x = 185 % 544 = 185, y = 115 % 384 = 115.
                    int x = (n * 37) % (region.Width - 96);
                    int y = (n * 23) % (region.Height - 96);
                    // The red and green channels wrap at 256, so each frame also changes colour,
                    // not just position.
                    using var brush = new SolidBrush(Color.FromArgb(255, (n * 11) % 256, (n * 7) % 256, 200));
                    g.FillRectangle(brush, x, y, 96, 96);
                }
            }
            catch
            {
                bmp.Dispose();
                throw;
            }
            return bmp;
        }

        private static void FillNoise(Bitmap bmp, int seed)
        {
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // Stride can be negative for bottom-up bitmaps and includes row padding, so this
                // covers the whole locked buffer. Example: 1280 px × 4 bytes = stride 5120, × 720
                // rows = 3,686,400 bytes.
                int bytes = Math.Abs(data.Stride) * bmp.Height;
                var buf = new byte[bytes];
                // Seeding with the frame index makes the noise repeatable, and a new seed each
                // frame changes nearly every pixel.
                new Random(seed).NextBytes(buf);
                // Forces alpha to 255. In premultiplied ARGB a colour byte must not exceed alpha,
                // so opaque pixels make every random RGB value valid.
                for (int i = 3; i < bytes; i += 4) buf[i] = 255; // opaque alpha
                Marshal.Copy(buf, 0, data.Scan0, bytes);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        public void Dispose() { }
    }
}
