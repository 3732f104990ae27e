using RemoteDesk.Agent.Capture;
using RemoteDesk.Agent.Service;

namespace RemoteDesk.Agent.Media;

/// <summary>
/// The secure helper (`--helper-secure`), started beside the media helper while secureDesktop is on. It
/// streams with GDI only while the secure desktop (Winlogon) is the input desktop, each time from a fresh
/// keyframe, and idles otherwise. SetMonitors and SurfaceRekey apply to its stream; SessionStop ends it.
/// </summary>
internal static class SecureHelperProgram
{
    private const int IdlePollMs = 500;

    public static async Task<int> RunAsync(string[] args, CancellationToken ct)
    {
        Action<string> log = new Logger("helper.log").Write;
        var cfg = Config.Load(log);
        var conn = await HelperPipe.TryConnectAsync("secure", log, ct).ConfigureAwait(false);
        if (conn == null) return 1;
        using (conn)
        {
            var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var tracker = new InputDesktopTracker(log, acceptSecureOnly: true);
            ScreenSession? current = null;
            int[]? monitorIds = null;

            var loop = DesktopBoundLoop.RunAsync("rd-secure", tracker.BindToCurrentThread, async () =>
            {
                using var capturer = new GdiCapturer(log);
                while (!stop.IsCancellationRequested)
                {
                    tracker.EnsureThreadOnInputDesktop();
                    if (!tracker.IsSecureDesktop)
                    {
                        try { await Task.Delay(IdlePollMs, stop.Token); }
                        catch (OperationCanceledException) { }
                        continue;
                    }
                    log("secure: the secure desktop is the input desktop; streaming");
                    using var left = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    var session = new ScreenSession(capturer, capturer.EnumerateMonitors(), conn.SendAsync, log, (cfg.Stream ?? new StreamSettings()).ToOptions());
                    if (Volatile.Read(ref monitorIds) is { } ids) session.SetActiveMonitors(ids);
                    session.OnBeforeTick = () =>
                    {
                        tracker.EnsureThreadOnInputDesktop();
                        if (!tracker.IsSecureDesktop) left.Cancel();
                    };
                    Volatile.Write(ref current, session);
                    try { await session.RunAsync(left.Token); }
                    catch (OperationCanceledException) { }
                    Volatile.Write(ref current, null);
                    log("secure: the secure desktop is gone; idling");
                }
            }, tracker.Dispose);
            _ = loop.ContinueWith(_ => stop.Cancel(), TaskScheduler.Default);

            await MediaHelperProgram.ReadUntilStopAsync(conn, frame =>
            {
                switch (frame.Type)
                {
                    case FrameType.SetMonitors:
                        var ids = MediaHelperProgram.MonitorIds(frame.Payload);
                        Volatile.Write(ref monitorIds, ids);
                        Volatile.Read(ref current)?.SetActiveMonitors(ids);
                        break;
                    case FrameType.SurfaceRekey: Volatile.Read(ref current)?.RequestKeyframe(); break;
                }
            }, log, stop.Token).ConfigureAwait(false);
            stop.Cancel();
            try { await loop.ConfigureAwait(false); }
            catch (Exception ex)
            {
                log("secure: capture loop failed: " + ex.GetBaseException().Message);
                return 1;
            }
            log("secure: ended");
            return 0;
        }
    }
}
