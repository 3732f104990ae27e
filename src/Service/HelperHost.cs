using RemoteDesk.Agent.Screenshot;

namespace RemoteDesk.Agent.Service;

// Shell: the helpers (pipe, user helper, chat, screenshots) arrive with issue 6; the screen
// sessions are ScreenSessions'.
internal sealed class HelperHost
{
    private readonly Action<string> _log;
    private readonly ScreenSessions _screens;
    private readonly HelperPipeServer _pipe;
    private CancellationToken _ct;

    public HelperHost(Config cfg, Func<Frame, CancellationToken, Task<bool>> sendToServer, SessionChangeNotifier notifier, Action<string> log)
    {
        _log = log;
        _screens = new ScreenSessions(cfg, sendToServer, log);
        // Issue 7's stand-in join until the helpers land: the media and secure roles go to the screen sessions.
        _pipe = new HelperPipeServer(log)
        {
            OnAttached = c => { if (c.Role is "media" or "secure") _screens.OnHelperAttached(c); },
            OnFrame = (c, f) => c.Role is "media" or "secure" ? _screens.OnHelperFrameAsync(c, f, _ct) : Task.CompletedTask,
            OnDetached = c => { if (c.Role is "media" or "secure") _screens.OnHelperDetached(c); },
        };
    }

    public ScreenshotRelay? Screenshots => null;

    public Task RunAsync(CancellationToken ct)
    {
        _ct = ct;
        return _pipe.RunAsync(ct);
    }

    public void OnTunnelChanged(bool up) { }

    public void OnAuthenticated() { }

    public void OnChatFrame(Frame frame) => _log("chat: not handled yet (issue 6)");

    public Task OnScreenFrameAsync(Frame frame, CancellationToken ct) => _screens.OnServerFrameAsync(frame, ct);
}
