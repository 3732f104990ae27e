using System.Diagnostics;
using System.Text;
using RemoteDesk.Agent.Chat;
using RemoteDesk.Agent.Native;
using RemoteDesk.Agent.Screenshot;

namespace RemoteDesk.Agent.Service;

/// <summary>
/// The service's side of its helpers: serves the helper pipe, keeps the user helper running in the
/// console session, and joins the chat core and the screenshot relay to the tunnel and that helper.
/// Media and secure helpers are <see cref="ScreenSessions"/>'.
/// </summary>
internal sealed class HelperHost
{
    private readonly Func<Frame, CancellationToken, Task<bool>> _sendToServer;
    private readonly Action<string> _log;
    private readonly HelperPipeServer _pipe;
    private readonly ScreenSessions _screens;
    private readonly ChatRelayCore _chat;
    private readonly System.Threading.Timer _closeGrace;
    private readonly SemaphoreSlim _recheck = new(0);
    private readonly object _effectsGate = new();
    private Task _effects = Task.CompletedTask;
    // Attached user helpers (the agent's own, or a diagnostic client); the newest is served.
    private readonly List<HelperConnection> _users = new();
    private CancellationToken _ct;

    public HelperHost(Config cfg, Func<Frame, CancellationToken, Task<bool>> sendToServer, SessionChangeNotifier notifier, Action<string> log)
    {
        _sendToServer = sendToServer;
        _log = log;
        _screens = new ScreenSessions(cfg, sendToServer, log);
        _chat = new ChatRelayCore(() => DateTime.UtcNow, SessionUser, log);
        _closeGrace = new System.Threading.Timer(_ => Apply(_chat.OnCloseGraceElapsed()));
        Screenshots = cfg.ScreenshotEnabled ? new ScreenshotRelay(WriteToUserAsync, Facts, log) : null;
        _pipe = new HelperPipeServer(log) { OnAttached = OnAttached, OnFrame = OnHelperFrameAsync, OnDetached = OnDetached };
        notifier.OnChange += Recheck;
    }

    /// <summary>Null while the screenshot flag is off.</summary>
    public ScreenshotRelay? Screenshots { get; }

    public Task RunAsync(CancellationToken ct)
    {
        _ct = ct;
        return Task.WhenAll(_pipe.RunAsync(ct), SuperviseUserHelperAsync(ct));
    }

    // ---------------------------------------------------------------- tunnel -> helpers

    public void OnTunnelChanged(bool up) => Apply(_chat.OnTunnelChanged(up));

    public void OnAuthenticated() => Apply(_chat.OnAuthenticated());

    public void OnChatFrame(Frame frame) => Apply(_chat.OnServerFrame(frame.Payload.Span));

    public Task OnScreenFrameAsync(Frame frame, CancellationToken ct) => _screens.OnServerFrameAsync(frame, ct);

    // ---------------------------------------------------------------- pipe

    private void OnAttached(HelperConnection conn)
    {
        if (conn.Role != "user") _screens.OnHelperAttached(conn);
        else lock (_users) _users.Add(conn);
    }

    private Task OnHelperFrameAsync(HelperConnection conn, Frame frame)
    {
        if (conn.Role != "user") return _screens.OnHelperFrameAsync(conn, frame, _ct);
        if (frame.Type == FrameType.Chat) Apply(_chat.OnHelperFrame(frame.Payload.Span));
        else if (frame.Type == FrameType.ShotReply) Screenshots?.OnHelperFrame(frame);
        return Task.CompletedTask;
    }

    private void OnDetached(HelperConnection conn)
    {
        if (conn.Role != "user")
        {
            _screens.OnHelperDetached(conn);
            return;
        }
        lock (_users)
            if (!_users.Remove(conn) || _users.Count > 0) return;
        _chat.OnHelperDetached();
        Screenshots?.OnUserHelperDetached();
        Recheck();
    }

    private async Task<bool> WriteToUserAsync(Frame frame)
    {
        HelperConnection? user;
        lock (_users) user = _users.LastOrDefault();
        return user != null && await user.SendAsync(frame, _ct).ConfigureAwait(false);
    }

    // ---------------------------------------------------------------- chat effects

    /// <summary>Carries out the core's effects in the order the core produced them.</summary>
    private void Apply(ChatEffects fx)
    {
        if (fx.CancelCloseTimer) _closeGrace.Change(Timeout.Infinite, Timeout.Infinite);
        if (fx.ArmCloseTimer) _closeGrace.Change(ChatRelayCore.CloseGrace, Timeout.InfiniteTimeSpan);
        if (fx.ToHelper.Count == 0 && fx.ToServer.Count == 0) return;
        lock (_effectsGate) _effects = _effects.ContinueWith(_ => CarryOutAsync(fx)).Unwrap();
    }

    private async Task CarryOutAsync(ChatEffects fx)
    {
        try
        {
            foreach (var json in fx.ToHelper)
                await WriteToUserAsync(new Frame(FrameType.Chat, 0, Encoding.UTF8.GetBytes(json))).ConfigureAwait(false);
            foreach (var toServer in fx.ToServer)
            {
                bool sent;
                try { sent = await _sendToServer(new Frame(FrameType.Chat, 0, Encoding.UTF8.GetBytes(toServer.Json)), _ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { sent = false; }
                if (!sent && toServer.ReplyCmid is { } cmid) Apply(_chat.OnReplySendFailed(cmid));
                if (sent && toServer.AckSeq > 0) _chat.ConfirmAck(toServer.AckSeq, toServer.AckState);
            }
        }
        catch (Exception ex)
        {
            _log("chat: effect failed: " + ex.GetBaseException().Message);
        }
    }

    // ---------------------------------------------------------------- user helper supervision

    private void Recheck()
    {
        try { _recheck.Release(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Keeps one user helper in the console session: started while a user session exists,
    /// started again when it exits, moved when the console session changes.</summary>
    private async Task SuperviseUserHelperAsync(CancellationToken ct)
    {
        Process? helper = null;
        uint? helperSession = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                uint? session = HelperLauncher.UserSession();
                if (helper != null && (helper.HasExited || session != helperSession))
                {
                    if (!helper.HasExited) { _log($"helper: console session changed ({helperSession} -> {session}); moving the user helper"); HelperLauncher.Kill(helper); }
                    helper = null;
                }
                if (helper == null && session is { } s)
                {
                    helper = HelperLauncher.Start("--helper", HelperToken.User, s, _log);
                    helperSession = s;
                }
                await _recheck.WaitAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            HelperLauncher.Kill(helper);
        }
    }

    // ---------------------------------------------------------------- session facts

    private static string SessionUser() =>
        HelperLauncher.UserSession() is { } s && SessionNative.SessionUserName(s) is { } name ? name : Environment.UserName;

    /// <summary>The facts of the console session: off Windows, those of this interactive session.</summary>
    private static ScreenshotFacts Facts()
    {
        if (!OperatingSystem.IsWindows()) return new ScreenshotFacts(!string.IsNullOrEmpty(Environment.UserName), false, false);
        uint? session = HelperLauncher.UserSession();
        string? name = DesktopNative.InputDesktopName();
        return new ScreenshotFacts(session != null, session is { } s && SessionNative.SessionLocked(s),
            string.Equals(name, "Winlogon", StringComparison.OrdinalIgnoreCase));
    }
}
