using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace RemoteDesk.Agent.Capture;

/// <summary>
/// Streams the current screen as a change-stream instead of blind full JPEG frames. A full KEYFRAME is
/// sent first. On every tick after that, the new capture is diffed against the last sent one and only the
/// 128×128 tiles that changed are sent, coalesced into rects. An idle desktop therefore costs ~0 bytes.
///
/// PACING & SLOW-NETWORK ADAPTATION: the sender does two things.
/// (1) It tracks the in-flight send task and NEVER waits on it. A tick with send backpressure is skipped,
/// and the next capture supersedes the stale frame (latest wins).
/// (2) It adapts to the link. Under sustained backpressure, or when the optional byte budget is used up,
/// it steps the JPEG quality down (10 at a time, to the configured floor) and then lowers the frame rate
/// (×2/3 per step, to the configured floor). When it keeps up for a few seconds it raises the frame rate
/// first and then the quality (5 at a time), back toward the ceilings.
/// Screen resolution is unchanged — only bytes/frame and fps flex.
/// </summary>
public sealed class ScreenSession
{
    public const int TileSize = 128;   // must match client/index.html
    private const int Bpp = 4;         // every bitmap we lock is 32bpp

    // Payload codec and kind bytes of SCREEN payloads — must match FrameCodec and the client.
    private const byte CodecJpeg = 1;
    private const byte KindKeyframe = 1;
    private const byte KindTile = 2;
    // All screen payloads travel on this channel; the payload header carries the monitor id.
    private const uint ScreenChannel = 1;

    public const long DefaultStreamQuality = 55;
    public const long MinStreamQuality = 30;
    private const long KeyframeQualityFloor = 50;    // keyframes are encoded at least at this quality
    private const long QualityStepDown = 10;
    private const long QualityStepUp = 5;
    private const int SkipsBeforeStepDown = 2;
    private const int HealthySecondsBeforeStepUp = 4;
    private const double BurstSeconds = 2.0;          // byte-budget burst capacity, in seconds of TargetMbps

    private readonly ICapturer _capturer;
    private readonly MonitorInfo[] _monitors;                              // root-relative rects (parallel to the per-monitor arrays)
    private readonly Func<Frame, CancellationToken, Task> _send;
    private readonly Action<string> _log;
    private readonly StreamOptions _opt;

    // The adaptive controller works in both directions:
    // - Down: after two consecutive skipped ticks it steps quality DOWN (10 at a time, toward MinQuality).
    //   Only once quality is at the floor does it lower the fps.
    // - Up: once the link keeps up for ``HealthySecondsBeforeStepUp`` seconds' worth of ticks, it first
    //   raises fps back toward its ceiling, and only THEN steps quality UP (5 at a time, toward MaxQuality).
    private readonly int _maxFps;                 // ceiling (default/neutral stream)
    private readonly double _targetBytesPerSec;   // 0 = no byte budget configured
    private readonly int[] _encW, _encH;          // per-monitor encode size (capped to MaxLongEdge; may equal rect)
    private readonly byte[][] _prev;              // per-monitor BGRA of the last sent frame (compare/re-send source)
    private readonly byte[][] _scratch;           // per-monitor spare buffer swapped with _prev each diff tick
    private readonly int[] _prevStride;           // per-monitor row stride of _prev
    private readonly Bitmap?[] _scaled;           // per-monitor reusable downscaled bitmap (only when encW×encH ≠ full size)
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored. RequestKeyframe(int) may be called off
    /// the tick loop.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _monitorKeyframesRequested = new();

    // Backpressure-driven state (read/written from the tick loop; sends are overlapped ticks that share
    // state with the loop, but the loop is their only caller, so plain fields are fine).
    private readonly HashSet<int> _active = new();          // monitors SENT this tick (always a subset of all monitors)
    /// <summary>
    /// Volatile because RequestKeyframe() may be called from other threads, while only the tick
    /// loop reads and clears it.
    /// </summary>
    private volatile bool _keyframeRequested;
    private int[]? _pendingActive;                          // client-driven subscription change, applied between ticks
    private long _quality;                                  // live JPEG quality (Interlocked) — steps 10↓ / 5↑

    // Slow-network / bandwidth control:
    // - A token bucket (TargetMbps × seconds-of-burst) caps sustained send throughput, so fps·(frame bytes)
    //   can't exceed TargetMbps.
    // - Independently, sustained backpressure with quality already at MinQuality lowers the target fps.
    // Only pacing and the byte budget gate sends. Latest-frame-wins is unchanged: a drop just means "send
    // what the CURRENT screen is then" on the next permitted tick.
    private int _currentFps;                               // live target fps (Interlocked/Volatile)
    private int _consecutiveSkips;
    private int _consecutiveHealthy;
    private double _budgetTokens;                          // send budget in BYTES (≤ ~2s of TargetMbps)
    private long _lastRefillAt;                            // tick count of last budget refill
    private long _lastProcessedAt;                         // tick count when we last actually diffed/sent (fps pacing)

    /// <summary>
    /// Starting completed lets the first tick pass the backpressure check.
    /// </summary>
    private Task _inflightSend = Task.CompletedTask;

    // Stream stats (sender-side view of the adaptation) — logged every ~15 s and exposed via GetStreamStats.
    private long _ticksProcessed, _ticksSkipped, _ticksPaced;
    private long _framesSent, _bytesSent, _lastStatsAt = Environment.TickCount64;
    private long _lastStatsFrames, _lastStatsBytes;
    public long CurrentQuality => Interlocked.Read(ref _quality);
    public int CurrentFps => Volatile.Read(ref _currentFps);

    /// <summary>Snapshot of this screen's sender-side adaptation telemetry (ticks processed/skipped, frames & bytes sent, live quality).</summary>
    public (long Processed, long Skipped, long FramesSent, long BytesSent, long Quality) GetStreamStats() =>
        (Interlocked.Read(ref _ticksProcessed), Interlocked.Read(ref _ticksSkipped), Interlocked.Read(ref _framesSent), Interlocked.Read(ref _bytesSent), Interlocked.Read(ref _quality));

    public void RequestKeyframe() => _keyframeRequested = true;
    /// <summary>Re-keyframe one monitor on the next tick — used when that monitor is (re-)subscribed so
    /// the client can start composing it immediately.</summary>
    public void RequestKeyframe(int monitorId) => _monitorKeyframesRequested[monitorId] = 0;
    /// <summary>Invoked at the top of each tick, before budget refill and the keyframe/diff decisions.</summary>
    public Action? OnBeforeTick { get; set; }

    /// <summary>
    /// The last call before a tick wins. ToArray snapshots the ids, so later changes to the
    /// caller's sequence have no effect.
    /// </summary>
    public void SetActiveMonitors(IEnumerable<int> monitorIds) => Interlocked.Exchange(ref _pendingActive, monitorIds.ToArray());

    public ScreenSession(ICapturer capturer, IReadOnlyList<MonitorInfo> monitors,
        Func<Frame, CancellationToken, Task> send, Action<string> log, StreamOptions? options = null)
    {
        _capturer = capturer;
        _monitors = monitors.ToArray();
        _send = send;
        _log = log;
        _opt = (options ?? new StreamOptions()).Sanitized();

        _maxFps = _opt.MaxFps;
        _currentFps = _opt.MaxFps;                              // start at the ceiling; back off only under pressure
        _quality = _opt.MaxQuality;                             // start crisp; quality only drops under pressure
        // Mbit/s is converted to bytes/s. Example: 8 Mbps → 1,000,000 B/s, with the bucket capped
        // at 2,000,000.
        _targetBytesPerSec = _opt.TargetMbps <= 0 ? 0 : _opt.TargetMbps * 1_000_000.0 / 8.0;
        // The startup keyframes draw on this full bucket.
        _budgetTokens = BurstSeconds * _targetBytesPerSec;      // start full: first frames are free
        _lastRefillAt = Environment.TickCount64;
        _encW = new int[_monitors.Length];
        _encH = new int[_monitors.Length];
        _prev = new byte[_monitors.Length][];
        _scratch = new byte[_monitors.Length][];
        _prevStride = new int[_monitors.Length];
        _scaled = new Bitmap?[_monitors.Length];
        for (int k = 0; k < _monitors.Length; k++)
        {
            (_encW[k], _encH[k]) = EncodedSize(_monitors[k].Width, _monitors[k].Height, _opt.MaxLongEdge);
            if (_encW[k] != _monitors[k].Width)
                _log($"stream: monitor #{_monitors[k].Id} {_monitors[k].Width}x{_monitors[k].Height} " +
                     $"encodes at {_encW[k]}x{_encH[k]} (maxLongEdge={_opt.MaxLongEdge})");
        }

        // Send ONLY the primary display on startup (or the first one when none is marked primary).
        // The client changes the active set later through SetActiveMonitors, which is applied between ticks.
        if (_monitors.Length > 0)
        {
            // FindIndex returns −1 when no monitor is primary, so the first monitor is used
            // instead.
            int primaryIdx = Array.FindIndex(_monitors, m => m.Primary);
            _active.Add(_monitors[primaryIdx >= 0 ? primaryIdx : 0].Id);
        }
    }

    /// <summary>The size a <paramref name="w"/>×<paramref name="h"/> monitor is encoded at.
    /// It is unchanged when it fits within <paramref name="maxLongEdge"/>, when the cap is off (0), or when
    /// the size is degenerate. Otherwise it is scaled proportionally to that cap, with both sides even.</summary>
    internal static (int W, int H) EncodedSize(int w, int h, int maxLongEdge)
    {
        int longEdge = Math.Max(w, h);
        if (maxLongEdge <= 0 || longEdge <= maxLongEdge || w <= 0 || h <= 0) return (w, h);
        // Both sides are scaled by the same factor, then rounded down to even with &~1 and kept at
        // least 2. Example: 1920×1201 with cap 1280 gives 1280×800.67 → 1280×801 → 1280×800.
        int nw = (int)Math.Round((double)w * maxLongEdge / longEdge);
        int nh = (int)Math.Round((double)h * maxLongEdge / longEdge);
        return (Math.Max(2, nw & ~1), Math.Max(2, nh & ~1));
    }

    /// <summary>Index of the monitor with this id, or −1 when the id is unknown.</summary>
    private int IndexOf(int monitorId) => Array.FindIndex(_monitors, m => m.Id == monitorId);

    /// <summary>Sends a FULL KEYFRAME of every active monitor, so a client that lost sync can resync.</summary>
    public async Task SendKeyframesAsync(CancellationToken ct)
    {
        // Only ApplyPendingActive mutates _active, and it runs on the same loop, so the set can't
        // change during this iteration.
        foreach (var id in _active)
        {
            var idx = IndexOf(id);
            if (idx >= 0) await SendKeyframeAsync(idx, ct);
        }
    }

    /// <summary>Captures monitor <paramref name="index"/> and sends it as a full JPEG, resetting that
    /// monitor's change-stream on its client-side composer.</summary>
    private async Task SendKeyframeAsync(int index, CancellationToken ct)
    {
        var mon = _monitors[index];
        using var full = _capturer.CaptureMonitor(mon);
        var bmp = GetEncoded(index, full);

        var prev = _prev[index];
        // A keyframe becomes the new diff baseline, so later tiles are relative to exactly what
        // the client just received.
        _prevStride[index] = LockInto(bmp, ref prev);
        _prev[index] = prev;

        // A keyframe (connect / monitor (re-)subscribe / resync) is where the user is actively waiting, so it
        // is encoded at least at the keyframe floor — and never BELOW the current delta quality.
        long keyFloor = Math.Clamp(KeyframeQualityFloor, _opt.MinQuality, _opt.MaxQuality);
        // Example: with floor 30, ceiling 80 and live quality 30, the keyframe is encoded at 50.
        // If the live quality is 70, 70 is used.
        byte[] jpeg = JpegEncoder.Encode(bmp, Math.Max(CurrentQuality, keyFloor));
        byte[] payload = FrameCodec.EncodeScreen(KindKeyframe, (byte)mon.Id, CodecJpeg, 0, 0, (ushort)mon.Width, (ushort)mon.Height, jpeg);
        await _send(new Frame(FrameType.Screen, ScreenChannel, payload), ct);
        Interlocked.Increment(ref _framesSent);
        Interlocked.Add(ref _bytesSent, payload.Length);
        // This can drive the budget negative; the diff path then waits for a refill.
        ConsumeBudget(payload.Length);       // a keyframe counts against the byte budget
    }

    /// <summary>The periodic change-stream tick. Every <c>1000/MaxFps</c> ms it captures, diffs against the
    /// last frame it SENT, and sends only the dirty 128×128 tiles (coalesced). When a resync or monitor
    /// switch was requested, it sends fresh keyframes instead.</summary>
    /// <remarks>
    /// Every keyframe goes through <see cref="SendKeyframeAsync"/>, which also resets that monitor's diff
    /// baseline, so later tile diffs are always relative to what the client last received.
    /// </remarks>
    public async Task RunAsync(CancellationToken ct)
    {
        ApplyPendingActive();
        await SendKeyframesAsync(ct);    // immediate full picture before the first diff

        // The timer always ticks at the ceiling rate. A lower adapted fps is reached by pacing
        // (skipping ticks further down), not by changing the period.
        double tickMs = 1000.0 / _maxFps;
        var period = TimeSpan.FromMilliseconds(tickMs);

        // PeriodicTimer buffers at most one pending tick, so a slow tick doesn't cause a burst of
        // catch-up ticks.
        using var timer = new PeriodicTimer(period);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // This runs before the budget refill and before any send decisions on every tick,
                // including ticks that end up skipped.
                OnBeforeTick?.Invoke();
                RefillBudget();                 // accrue budget for the time since the last tick

                // Keyframe sends are awaited inline, so only batch sends can still be in flight at
                // this point.
                if (!_inflightSend.IsCompleted)
                {
                    // Send backpressure: skip — never wait — and move on to the next (newest) capture.
                    // The stale in-flight frame is superseded, not retried.
                    OnTickSkipped();
                    continue;
                }

                // This is already completed. Awaiting it rethrows a failed send's exception here,
                // which ends the loop.
                await _inflightSend;             // surface any send error
                {
                    // Client-driven active-monitor change: keyframe newly-added monitors before diffing
                    // against (stale or absent) per-monitor prev buffers.
                    var added = ApplyPendingActive();
                    // These keyframes are sent, and then the same tick goes on to diff. The
                    // just-sent keyframe becomes the new baseline for those monitors.
                    if (added != null)
                        foreach (var id in added)
                        { var i = IndexOf(id); if (i >= 0) await SendKeyframeAsync(i, ct); }

                    // Hard keyframe requests — refresh everything.
                    if (_keyframeRequested)
                    {
                        _keyframeRequested = false;
                        await SendKeyframesAsync(ct);
                        // A keyframe tick counts as healthy and skips the diff for this tick.
                        OnTickProcessed();
                        // Per-monitor requests stay queued and are handled on a later tick.
                        continue;
                    }

                    // Per-monitor keyframe refreshes (only for monitors that are currently active).
                    if (!_monitorKeyframesRequested.IsEmpty)
                    {
                        // Keys returns a snapshot, so ids added during this loop wait for the next
                        // tick. TryRemove consumes each request exactly once. A request for an
                        // inactive monitor is dropped, not deferred.
                        foreach (var monId in _monitorKeyframesRequested.Keys)
                        {
                            if (!_monitorKeyframesRequested.TryRemove(monId, out _)) continue;
                            if (!_active.Contains(monId)) continue;
                            var idx = IndexOf(monId);
                            if (idx >= 0) await SendKeyframeAsync(idx, ct);
                        }
                        OnTickProcessed();
                        continue;
                    }

                    // fps pacing: if the adapted fps is below the base tick rate, skip ticks so the
                    // EFFECTIVE frame rate (and thus fps·frame-bytes bandwidth) is honoured.
                    long now = Environment.TickCount64;
                    int fps = _currentFps;
                    // Ticks are paced to the adapted fps, less half a base tick so timer jitter
                    // doesn't cost an extra tick. Example: max 30 fps (33.3 ms ticks) and current
                    // 15 fps gives 66.7 − 16.7 = 50 ms. The 33 ms tick is paced and the 67 ms tick
                    // is processed, so every second tick runs. At the ceiling no pacing happens.
                    if (fps < _maxFps && now - _lastProcessedAt < (1000.0 / fps) - tickMs / 2)
                    {
                        // A paced tick neither resets nor advances the healthy/skip counters, so
                        // only processed ticks move the adaptation.
                        Interlocked.Increment(ref _ticksPaced); // paced, not a backpressure skip
                        continue;
                    }

                    // Byte budget: don't start a send the budget can't cover (latest capture still wins;
                    // idle keeps ~0 bytes/s).
                    if (_targetBytesPerSec > 0 && _budgetTokens <= 0)
                    { OnTickSkipped(); continue; }

                    var batch = new List<byte[]>();           // accumulated payloads across all active monitors
                    foreach (var id in _active)
                    {
                        var idx = IndexOf(id);
                        if (idx >= 0) await DiffIntoBatchAsync(idx, batch, ct);
                    }

                    if (batch.Count > 0)
                    {
                        long batchBytes = 0;
                        foreach (var p in batch) batchBytes += p.Length;
                        ConsumeBudget(batchBytes);            // charge the whole batch against the budget
                        // The prev baseline has already advanced for these tiles. A send that
                        // later fails surfaces at the next tick's await instead of rolling the
                        // baseline back.
                        _inflightSend = SendBatchAsync(batch, ct);   // not awaited: the next tick checks it
                    }                                         // (idle screen → nothing to send, 0 bytes/s)
                    // Only the diff path sets this. Keyframe-only ticks don't count toward fps
                    // pacing.
                    _lastProcessedAt = now;
                    OnTickProcessed();
                    MaybeLogStats();
                }
            }
        }
        finally
        {
            // Wait out the in-flight send before caller-owned streams/sockets under it are disposed, so the
            // last send doesn't race their disposal.
            try { await _inflightSend.ConfigureAwait(false); } catch { /* already logged */ }
            // Dispose the per-monitor scaled bitmaps so we don't leak GDI handles on session teardown.
            for (int k = 0; k < _scaled.Length; k++)
            {
                // The cached bitmap is nulled so a second run recreates it rather than reusing a
                // disposed one.
                _scaled[k]?.Dispose();
                _scaled[k] = null;
            }
        }
    }

    /// <summary>Sends every payload in the batch on the screen channel (the per-payload header tells the
    /// monitors apart).</summary>
    private async Task SendBatchAsync(List<byte[]> payloads, CancellationToken ct)
    {
        foreach (var payload in payloads)
        {
            await _send(new Frame(FrameType.Screen, ScreenChannel, payload), ct).ConfigureAwait(false);
            Interlocked.Increment(ref _framesSent);
            Interlocked.Add(ref _bytesSent, payload.Length);
        }
    }

    // --- byte-budget + backpressure controller ---------------------------------------------

    /// <summary>Token bucket: accrue send budget at the target bytes/sec, capped at ~2s of burst.</summary>
    private void RefillBudget()
    {
        if (_targetBytesPerSec <= 0) return;
        long now = Environment.TickCount64;
        // Guards against a negative interval so the refill never removes tokens.
        long dt = Math.Max(0, now - _lastRefillAt);
        _lastRefillAt = now;
        // Refill is proportional to elapsed ms and capped at two seconds' worth, so a long idle
        // period can't bank an unbounded burst.
        _budgetTokens = Math.Min(_budgetTokens + _targetBytesPerSec * dt / 1000.0,
                                 BurstSeconds * _targetBytesPerSec);
    }

    private void ConsumeBudget(long bytes)
    {
        if (_targetBytesPerSec <= 0) return;
        _budgetTokens -= bytes;
    }

    /// <summary>
    /// Backpressure / over-budget tick DROP. This steps quality DOWN first (10 at a time, down to the
    /// configured floor). Only once quality is already at the floor does it lower the frame rate
    /// (×2/3, down to the fps floor). Latest frame wins: the tick is simply skipped.
    /// It acts only after two consecutive skips, so it doesn't flap on one burst.
    /// </summary>
    private void OnTickSkipped()
    {
        Interlocked.Increment(ref _ticksSkipped);
        _consecutiveHealthy = 0;
        // One skipped tick alone never changes quality or fps.
        if (++_consecutiveSkips < SkipsBeforeStepDown) return; // decide on sustained pressure only
        // After acting, another two consecutive skips are needed before the next step.
        _consecutiveSkips = 0;

        long q = Interlocked.Read(ref _quality);
        // Quality is lowered before fps. Example: from 80 it goes 70, 60 … down to the floor, and
        // only then does fps drop.
        if (q > _opt.MinQuality)
        {
            long newQ = Math.Max(_opt.MinQuality, q - QualityStepDown);
            Interlocked.Exchange(ref _quality, newQ);
            _log($"stream: over budget / send backed up — dropping stale frames, JPEG quality {q} -> {newQ}");
            return;
        }

        int cur = _currentFps;
        if (cur > _opt.MinFps)
        {
            // Integer two-thirds: 30 → 20 → 13 → 8 → 5, never below MinFps.
            int newFps = Math.Max(_opt.MinFps, cur * 2 / 3);
            Volatile.Write(ref _currentFps, newFps);
            _log($"stream: still over budget at quality {q} — frame rate {cur} -> {newFps} fps");
        }
    }

    /// <summary>
    /// A tick was processed without backpressure. This resets the skip counter and counts healthy ticks.
    /// After about four seconds' worth of them, it raises the frame rate back toward its ceiling first.
    /// Once fps is at the ceiling, it raises JPEG quality instead (5 at a time).
    /// </summary>
    private void OnTickProcessed()
    {
        Interlocked.Increment(ref _ticksProcessed);
        _consecutiveSkips = 0;
        // The threshold scales with fps so it always means about four seconds: 120 processed ticks
        // at 30 fps, 60 at 15. Max(1, …) keeps it positive even at 0 fps.
        if (++_consecutiveHealthy < HealthySecondsBeforeStepUp * Math.Max(1, _currentFps)) return;   // a real "keeping up" verdict
        _consecutiveHealthy = 0;

        int fps = _currentFps;
        if (fps < _maxFps)
        {
            // Grows by at least 1 so small rates still rise: 8 → 12 → 18 → 27 → 30 (capped at the
            // ceiling).
            int newFps = Math.Min(_maxFps, Math.Max(fps + 1, fps * 3 / 2));
            Volatile.Write(ref _currentFps, newFps);
            _log($"stream: keeping up — frame rate {fps} -> {newFps} fps");
            return;
        }

        long q = Interlocked.Read(ref _quality);
        // Quality rises only once fps is already at its ceiling.
        if (q >= _opt.MaxQuality) return;
        long newQ = Math.Min(_opt.MaxQuality, q + QualityStepUp);
        Interlocked.Exchange(ref _quality, newQ);
        _log($"stream: keeping up — JPEG quality {q} -> {newQ}");
    }

    /// <summary>Logs one sender stats line every ~15 s. It shows total frames/KB sent, the current
    /// sustained throughput, ticks skipped (backpressure/budget) and paced, and the live quality/fps.</summary>
    private void MaybeLogStats()
    {
        long now = Environment.TickCount64;
        long dtMs = now - _lastStatsAt;
        // Logs at most once per 15 s. This is only reached on the diff path.
        if (dtMs < 15_000) return;
        long frames = Interlocked.Read(ref _framesSent), bytes = Interlocked.Read(ref _bytesSent);
        if (frames != _lastStatsFrames)
        {
            // Bytes × 8 per millisecond equals kbit/s. Example: 1,875,000 bytes over 15,000 ms ≈
            // 1000 kbit/s.
            double kbps = (bytes - _lastStatsBytes) * 8.0 / Math.Max(1, dtMs);
            _log($"stream: sent {frames} SCREEN frames ({bytes / 1024} KB) total, ~{kbps:0} kbit/s over the last {dtMs / 1000}s, " +
                 $"skipped {Interlocked.Read(ref _ticksSkipped)} tick(s) (backpressure/budget), paced {Interlocked.Read(ref _ticksPaced)}, " +
                 $"quality={Interlocked.Read(ref _quality)}, fps={_currentFps}");
        }
        // The window resets even when nothing new was sent, so the next rate covers only the
        // following interval.
        _lastStatsAt = now; _lastStatsFrames = frames; _lastStatsBytes = bytes;
    }

    /// <summary>
    /// Applies a client-driven activation change. It replaces the active set and returns the ids that just
    /// became active, so the caller can send them fresh keyframes immediately. It runs only on the tick
    /// loop's awaited path, so mutating the active set is race-free.
    /// </summary>
    private List<int>? ApplyPendingActive()
    {
        var requested = Interlocked.Exchange(ref _pendingActive, null);
        if (requested == null) return null;
        // Ignore ids that do not match any known monitor.
        var desired = requested.Where(id => IndexOf(id) >= 0).Distinct().ToArray();
        // An empty or all-unknown request leaves the current active set unchanged, so the stream
        // never ends up with zero monitors this way.
        if (desired.Length == 0) return null;

        // This must be computed before Clear, or every id would look newly added.
        var added = desired.Where(id => !_active.Contains(id)).ToList();
        // Formerly-active monitors keep their _prev buffers; a newly-added monitor is still keyframed
        // before any diff.
        _active.Clear();
        foreach (var id in desired) _active.Add(id);
        // This is an empty list, not null, when the new set adds no monitors.
        return added;
    }

    /// <summary>
    /// Captures monitor <paramref name="index"/> and diffs it against the last frame SENT for that monitor.
    /// The changed tiles (coalesced) are appended to <paramref name="batch"/> as tile payloads, and that
    /// monitor's prev buffer is updated with the new pixels. When the capturer offers dirty-region hints,
    /// only the hinted tiles are compared. Without hints, the whole monitor is compared.
    /// </summary>
    private async Task DiffIntoBatchAsync(int index, List<byte[]> batch, CancellationToken ct)
    {
        var mon = _monitors[index];
        using var full = _capturer.CaptureMonitor(mon);

        // Cheap candidate gate BEFORE the pixel lock+compare: when the backend offers a hint and it says
        // nothing changed, skip this monitor's whole diff. No hint → compare it all.
        Rectangle[]? dirtyRegions = null;
        if (_capturer is IDirtyRegionCapturer hinter && hinter.TryGetDirtyRegions(mon, out var dr))
        {
            // An empty hint skips the capture entirely. Prev is left untouched, so the next diff
            // still compares against the last SENT pixels.
            if (dr.Length == 0) return;      // nothing changed since the last capture
            dirtyRegions = dr;
        }

        var bmp = GetEncoded(index, full);

        // Lock the new pixels into a spare buffer and compare against the last sent buffer; the two buffers
        // are swapped afterwards, so steady state allocates nothing.
        var scratch = _scratch[index];
        int stride = LockInto(bmp, ref scratch);
        _scratch[index] = scratch;
        var prev = _prev[index];

        // No usable baseline for this monitor yet — send a full keyframe now instead of comparing against nothing.
        if (prev is null || scratch is null || prev.Length != scratch.Length || _prevStride[index] != stride)
        {
            await SendKeyframeAsync(index, ct);
            return;
        }

        // Dirty-tile map over this monitor's encoded canvas, diffed against the last-SENT buffer.
        int ew = _encW[index], eh = _encH[index];
        // Ceiling division so a partial last tile is covered. Example: 1920×1080 gives 15 columns
        // and 9 rows, and the last row is 56 pixels high.
        int cols = (ew + TileSize - 1) / TileSize, rows = (eh + TileSize - 1) / TileSize;
        var dirty = new bool[rows * cols];
        bool[]? candidate = BuildCandidateMask(dirtyRegions, mon, ew, eh, cols, rows);
        bool any = false;
        for (int ty = 0; ty < rows; ty++)
        {
            // Edge tiles are clipped, so TileChanged never reads beyond the canvas.
            int y0 = ty * TileSize, th = Math.Min(TileSize, eh - y0);
            for (int tx = 0; tx < cols; tx++)
            {
                if (candidate is not null && !candidate[ty * cols + tx]) continue;
                int x0 = tx * TileSize, tw = Math.Min(TileSize, ew - x0);
                if (TileChanged(scratch, prev, stride, x0, y0, tw, th)) { dirty[ty * cols + tx] = true; any = true; }
            }
        }

        if (any)
        {
            // The quality is read once, so every tile of this monitor in this tick uses the same
            // quality even if the controller changes it meanwhile.
            long q = CurrentQuality;   // live JPEG quality (Interlocked)
            foreach (var rect in CoalesceTiles(dirty, cols, rows, ew, eh))
            {
                // Copy the rect out of the encoded bitmap into its own small bitmap and encode that.
                using var tile = ExtractTile(bmp, rect.X, rect.Y, rect.Width, rect.Height);
                byte[] jpeg = JpegEncoder.Encode(tile, q);
                // Tile rect lives in this monitor's encoded-canvas space; map it back into the monitor's
                // native pixel space so the client can blit it at the right offset regardless of whether
                // we encoded at native size or downscaled.
                var (nx0, ny0, nw, nh) = MapToMonitor(rect, ew, eh, mon.Width, mon.Height);
                batch.Add(FrameCodec.EncodeScreen(KindTile, (byte)mon.Id, CodecJpeg,
                    nx0, ny0, nw, nh, jpeg));
            }
        }

        // Advance only after encoding succeeded. This is the only thing that updates this monitor's diff
        // baseline.
        _prev[index] = scratch;               // new last-sent buffer
        // Swapping instead of copying means prev and scratch never alias, and steady state
        // allocates nothing.
        _scratch[index] = prev;               // recycled: next tick's LockInto reuses this buffer
        _prevStride[index] = stride;
    }

    /// <summary>
    /// Maps the candidate dirty-rect hints into an encoded-canvas tile mask, so that only those tiles are
    /// diffed. The hints are monitor-local, native-resolution coordinates from the capture backend.
    /// The mask always OVER-includes: scaling rounds outward (floor Left/Top, ceiling Right/Bottom) and
    /// clamps into the canvas. Returns null when there are no hints, so the caller compares the whole monitor.
    /// </summary>
    private static bool[]? BuildCandidateMask(Rectangle[]? dirtyRegions, MonitorInfo mon, int ew, int eh, int cols, int rows)
    {
        if (dirtyRegions is null) return null;
        var mask = new bool[rows * cols];
        var monBounds = new Rectangle(0, 0, mon.Width, mon.Height);
        foreach (var nativeRect in dirtyRegions)
        {
            var r = Rectangle.Intersect(nativeRect, monBounds);
            if (r.IsEmpty) continue;
            // Left and Top are floored and Right and Bottom are rounded up, so any partly covered
            // encoded pixel is included. Example: a 3840-wide monitor encoded at 1920, with hint
            // Left 101 and Right 303, gives 50..152, i.e. tile columns 0–1.
            int tLeft = (int)((long)r.Left * ew / mon.Width);
            int tTop = (int)((long)r.Top * eh / mon.Height);
            int tRight = (int)((((long)r.Right * ew) + mon.Width - 1) / mon.Width);
            int tBottom = (int)((((long)r.Bottom * eh) + mon.Height - 1) / mon.Height);
            // Right and Bottom are exclusive, hence the −1 before dividing. Clamping keeps hints
            // on the canvas edge inside the mask.
            int cl = Math.Clamp(tLeft / TileSize, 0, cols - 1);
            int cr = Math.Clamp((tRight - 1) / TileSize, 0, cols - 1);
            int ct = Math.Clamp(tTop / TileSize, 0, rows - 1);
            int cb = Math.Clamp((tBottom - 1) / TileSize, 0, rows - 1);
            for (int ty = ct; ty <= cb; ty++)
                for (int tx = cl; tx <= cr; tx++)
                    mask[ty * cols + tx] = true;
        }
        return mask;
    }

    /// <summary>Merges touching dirty tiles into bigger send rects. Within each row it joins horizontal
    /// runs, then it stacks identical horizontal runs vertically. Edge rects are clipped to the encoded
    /// canvas, so the client never sees coordinates beyond <c>ew</c>/<c>eh</c>.</summary>
    internal static List<Rectangle> CoalesceTiles(bool[] dirty, int cols, int rows, int ew, int eh)
    {
        var rects = new List<Rectangle>();
        // Vertical merging needs an exact match of both start and end columns. Rows 0–1 dirty at
        // columns 2–4 become one rect (2,0,3,2) in tile units. If row 1 were dirty at 2–5 instead,
        // it would start a new rect.
        var pending = new List<Rectangle>();  // runs being extended downward, keyed by their x-extent
        for (int ty = 0; ty < rows; ty++)
        {
            var done = new List<Rectangle>();
            int tx = 0;
            while (tx < cols)
            {
                if (!dirty[ty * cols + tx]) { tx++; continue; }
                int start = tx;
                while (tx < cols && dirty[ty * cols + tx]) tx++;
                bool extended = false;
                for (int i = 0; i < pending.Count; i++)
                {
                    var p = pending[i];
                    if (p.X == start && p.Right == tx && p.Bottom == ty) // same run directly above: extend down
                    {
                        done.Add(new Rectangle(p.X, p.Y, p.Width, p.Height + 1));
                        pending.RemoveAt(i);
                        extended = true;
                        break;
                    }
                }
                if (!extended) done.Add(new Rectangle(start, ty, tx - start, 1));
            }
            // Pending runs not matched in this row can't grow any further.
            rects.AddRange(pending);    // runs that ended above this row are flushed
            pending = done;
        }
        rects.AddRange(pending);

        // Clip to encoded-canvas bounds: each rect is in tile units; convert to pixels and clamp so edge
        // rects can't exceed ew/eh.
        for (int i = 0; i < rects.Count; i++)
        {
            var r = rects[i];
            // The last column and row are clipped to the canvas. Example: ew=1920, eh=1080 →
            // column 14 starts at 1792 with width 128, and row 8 starts at 1024 with height
            // min(128, 56) = 56.
            int px0 = r.X * TileSize, py0 = r.Y * TileSize;
            rects[i] = new Rectangle(px0, py0,
                Math.Min(r.Width * TileSize, ew - px0),
                Math.Min(r.Height * TileSize, eh - py0));
        }
        return rects;
    }

    /// <summary>Maps a tile rect <paramref name="e"/> from this monitor's encoded-canvas space into its
    /// native pixel space (<c>ew×eh</c> → <c>mw×mh</c>), so the client blit does not depend on any
    /// max-long-edge downscale. Every edge is scaled with integer (floor) division.
    /// When <c>ew==mw &amp;&amp; eh==mh</c> the rect is returned unchanged.</summary>
    internal static (ushort X, ushort Y, ushort W, ushort H) MapToMonitor(Rectangle e, int ew, int eh, int mw, int mh)
    {
        if (ew == mw && eh == mh) return ((ushort)e.X, (ushort)e.Y, (ushort)e.Width, (ushort)e.Height);
        // Example: with ew=1920 and mw=3840, the encoded rect (1792,1024,128,56) maps to native
        // (3584,2048,256,112). The casts limit coordinates to the ushort range of the payload
        // header.
        int l = (int)((long)e.Left * mw / ew);
        int t = (int)((long)e.Top * mh / eh);
        int r = (int)((long)e.Right * mw / ew);
        int b = (int)((long)e.Bottom * mh / eh);
        return ((ushort)l, (ushort)t, (ushort)(r - l), (ushort)(b - t));
    }

    /// <summary>
    /// Returns the downscaled bitmap for monitor <paramref name="index"/>, or <paramref name="full"/> when
    /// no scale is needed (encW×encH == full size). The scaled bitmap is <c>Format32bppArgb</c>, the
    /// format <see cref="LockInto"/> reads. It is reused across ticks and allocated only on first need and
    /// on size change. Callers dispose only the full capture, never this cached one.
    /// </summary>
    private Bitmap GetEncoded(int index, Bitmap full)
    {
        int w = _encW[index], h = _encH[index];
        // The full capture is returned as is, so the caller's using disposes it. The cached scaled
        // bitmap is disposed only when it is replaced or when RunAsync ends.
        if (w == full.Width && h == full.Height) return full;
        var scaled = _scaled[index];
        if (scaled is null || scaled.Width != w || scaled.Height != h)
        {
            scaled?.Dispose();
            // This is the same format LockInto requests.
            scaled = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            _scaled[index] = scaled;
        }
        using var g = Graphics.FromImage(scaled);
        // SourceCopy: write the scaled pixels as they are, without blending over the bitmap's previous contents.
        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        // HighQualityBilinear: smooth downscale to the encoded size.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        // Half treats pixel centres as half-integer coordinates, so the downscaled image isn't
        // shifted by half a pixel.
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(full,
            new Rectangle(0, 0, w, h),
            new Rectangle(0, 0, full.Width, full.Height),
            GraphicsUnit.Pixel);
        return scaled;
    }

    /// <summary>Byte-compares the <paramref name="tw"/>×<paramref name="th"/> tile at
    /// (<paramref name="x0"/>,<paramref name="y0"/>) of two 32bpp buffers with the same row stride.
    /// It compares row by row and returns true at the first row that differs.</summary>
    private static bool TileChanged(byte[] cur, byte[] prev, int stride, int x0, int y0, int tw, int th)
    {
        int nb = tw * Bpp;
        for (int row = 0; row < th; row++)
        {
            // Both buffers must share this stride; DiffIntoBatchAsync checks that before calling.
            int off = (y0 + row) * stride + x0 * Bpp;
            if (!cur.AsSpan(off, nb).SequenceEqual(prev.AsSpan(off, nb))) return true;
        }
        return false;
    }

    /// <summary>Copies the tw×th region at (x0,y0) of <paramref name="source"/> into a fresh,
    /// exactly-sized 24bpp RGB bitmap with one <c>DrawImage</c> call.</summary>
    private static Bitmap ExtractTile(Bitmap source, int x0, int y0, int tw, int th)
    {
        // 24bpp because JPEG has no alpha channel. The catch disposes the bitmap if drawing fails,
        // so a GDI handle isn't leaked.
        var tile = new Bitmap(tw, th, PixelFormat.Format24bppRgb);
        try
        {
            using var g = Graphics.FromImage(tile);
            // Identity-size copy of the source bitmap's tile region.
            g.DrawImage(source,
                new Rectangle(0, 0, tw, th),
                new Rectangle(x0, y0, tw, th),
                GraphicsUnit.Pixel);
        }
        catch { tile.Dispose(); throw; }
        return tile;
    }

    /// <summary>
    /// Locks <paramref name="bmp"/>'s pixel data as <see cref="PixelFormat.Format32bppArgb"/> and copies the
    /// whole locked block (|stride| × height bytes, row padding included) into <paramref name="buffer"/>.
    /// The buffer is reallocated only when the size changes. Returns the row stride, which the tile diff
    /// needs to find row boundaries.
    /// </summary>
    private static int LockInto(Bitmap bmp, ref byte[]? buffer)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            int stride = data.Stride;
            int byteCount = Math.Abs(stride) * bmp.Height;
            if (buffer is null || buffer.Length != byteCount) buffer = new byte[byteCount];
            // The whole padded block is copied, so offsets computed as row × stride in TileChanged
            // line up in both buffers.
            Marshal.Copy(data.Scan0, buffer, 0, byteCount);
            return stride;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }
}
