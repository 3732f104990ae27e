/*
 * Sends screenshot requests from the service to a helper one at a time and waits for its reply.
 * CaptureAsync probes state facts, lets the gate answer with a plain state, and then, under a
 * lock, refuses overlapping or too-frequent starts. Next it registers a completion source keyed by
 * request id, writes the frame, and waits for a reply, the timeout or cancellation. OnHelperFrame
 * completes the matching source from a parsed reply, and OnUserHelperDetached fails every pending
 * one. The pending map and the in-flight flag are shared across these calls and are cleared in
 * CaptureAsync's finally.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace RemoteDesk.Agent.Screenshot;

/// <summary>
/// Relay da service para o modo-avulso via helper: mesmo gate da command-line (estado opaco, troca de usuario,
/// Ctrl+Alt+Del, TOCTOU), serializado (1 por vez), 1 req + 1 reply, disconnect = capture_failed rapido (<see cref="OnUserHelperDetached"/>).
/// <para>Raw TCS por requisicao, <b>removido no <c>finally</c></b> (sem vazar waiter). Falha ao escrever no pipe do helper vira no_helper imediato.</para>
/// </summary>
public sealed class ScreenshotRelay
{
    private readonly Func<Frame, Task<bool>> _writeToHelper;
    private readonly Func<ScreenshotFacts> _facts;
    private readonly Action<string> _log;
    private readonly TimeSpan _replyTimeout;
    private readonly TimeSpan _minInterval;
    private readonly Func<long> _nowMs;

    private readonly object _gate = new();
    private bool _inFlight;
    private readonly ConcurrentDictionary<string, TaskCompletionSource<ScreenshotResponse.HelperReply>> _pending = new();
    /// <summary>
    /// MinValue means no capture has started yet, so the first request is never rate limited.
    /// </summary>
    private long _lastStartMs = long.MinValue;

    public ScreenshotRelay(Func<Frame, Task<bool>> writeToHelper, Func<ScreenshotFacts> facts,
        Action<string> log, TimeSpan? replyTimeout = null, TimeSpan? minInterval = null, Func<long>? nowMs = null)
    {
        _writeToHelper = writeToHelper;
        _facts = facts;
        _log = log;
        _replyTimeout = replyTimeout ?? ScreenshotLimits.ServiceReplyTimeout;
        _minInterval = minInterval ?? ScreenshotLimits.MinInterval;
        // The default clock converts Stopwatch ticks to monotonic milliseconds.
        _nowMs = nowMs ?? (() => Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency);
    }

    public async Task<ScreenshotOutcome> CaptureAsync(ScreenshotRequest req, CancellationToken ct)
    {
        ScreenshotFacts facts;
        try { facts = _facts(); }
        catch (Exception ex)
        {
            _log($"screenshot: state probe failed: {ex.GetBaseException().GetType().Name}");
            return ScreenshotOutcome.Fail("capture_failed", "state probe failed");
        }
        // A non-null gate state ends the request as a successful state-only outcome, before the
        // helper or the rate limit is involved.
        var state = ScreenshotGate.Decide(facts);
        if (state != null) return ScreenshotOutcome.State(state);

        lock (_gate)
        {
            if (_inFlight) return ScreenshotOutcome.Fail("busy");
            long now = _nowMs();
            // With a 2000 ms interval, a start at 10,500 ms after one at 9,000 ms is 1,500 apart
            // and rejected. Rejected requests do not move the last start.
            if (_lastStartMs != long.MinValue && now - _lastStartMs < (long)_minInterval.TotalMilliseconds)
                return ScreenshotOutcome.Fail("rate_limited");
            _inFlight = true;
            // The interval is measured between starts, so a failed capture still counts.
            _lastStartMs = now;
        }

        // Continuations run asynchronously, so completing the source from OnHelperFrame does not
        // run this method's remainder on the caller's thread.
        var tcs = new TaskCompletionSource<ScreenshotResponse.HelperReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the write, so a reply arriving right away still finds it.
        _pending[req.Id] = tcs;
        try
        {
            Frame frame = new(FrameType.ShotRequest, 0, ScreenshotRequestParser.ToPipeJson(req));
            bool delivered;
            try
            {
                delivered = await _writeToHelper(frame).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log($"screenshot: helper write failed: {ex.GetBaseException().GetType().Name}");
                delivered = false;
            }
            // An undelivered frame, including a write that threw, is reported as the no_helper
            // state, not as a failure.
            if (!delivered) return ScreenshotOutcome.State("no_helper");

            // Cancellation ends the delay task, WhenAny returns it, and the next line then throws.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(_replyTimeout, ct)).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (!ReferenceEquals(done, tcs.Task))
            {
                _log("screenshot: helper did not reply in time");
                return ScreenshotOutcome.Fail("capture_timeout");
            }

            // The task is complete here, so Result does not block.
            var reply = tcs.Task.Result;
            return reply.Ok
                ? new ScreenshotOutcome(true, null, null, reply.DataJson!)
                : ScreenshotOutcome.Fail(reply.Reason ?? "capture_failed");
        }
        finally
        {
            // After removal, a late reply for this id falls into the unknown/expired branch of
            // OnHelperFrame.
            _pending.TryRemove(req.Id, out _);
            lock (_gate)
            {
                _inFlight = false;
            }
        }
    }

    public void OnHelperFrame(Frame frame)
    {
        try
        {
            // A reply that fails parsing has no usable id, so every pending request is failed with
            // bad_helper_reply.
            if (!ScreenshotResponse.TryParseHelperReply(frame.Payload, out var reply) || (reply is null))
            {
                _log($"screenshot: dropped invalid helper reply ({frame.Payload.Length} bytes)");
                // Reply invalida sem id correlacionavel -> falha TODAS as pendentes (helper confiavel p/ este fim).
                foreach (var kv in _pending)
                    kv.Value.TrySetResult(new ScreenshotResponse.HelperReply(kv.Key, false, "bad_helper_reply", null, null));
                return;
            }
            if (_pending.TryGetValue(reply.Id, out var tcs)) tcs.TrySetResult(reply);
            else _log("screenshot: reply for unknown/expired request ignored");
        }
        catch (Exception ex)
        {
            // Handling errors are logged and never propagate to whoever delivers the frames.
            _log($"screenshot: reply handling failed: {ex.GetBaseException().GetType().Name}");
        }
    }

    /// <summary>Helper desanexado/serviço parando: falha rápida do que estiver pendente (nunca aguarda o timeout cheio).</summary>
    public void OnUserHelperDetached()
    {
        // TrySetResult leaves already-completed sources untouched, so racing with a real reply is
        // harmless.
        foreach (var kv in _pending)
            kv.Value.TrySetResult(new ScreenshotResponse.HelperReply(kv.Key, false, "capture_failed", "helper exited", null));
    }
}
