using RemoteDesk.Agent.Screenshot;

namespace RemoteDesk.Agent.Service;

// Shell: the helpers (pipe, user helper, chat, screenshots) arrive with issue 6; the screen
// sessions are ScreenSessions'.
internal sealed class HelperHost
{
    private readonly Action<string> _log;
    private readonly ScreenSessions _screens;

    public HelperHost(Config cfg, Func<Frame, CancellationToken, Task<bool>> sendToServer, SessionChangeNotifier notifier, Action<string> log)
    {
        _log = log;
        _screens = new ScreenSessions(cfg, sendToServer, log);
    }

    public ScreenshotRelay? Screenshots => null;

    public Task RunAsync(CancellationToken ct) => Task.CompletedTask;

    public void OnTunnelChanged(bool up) { }

    public void OnAuthenticated() { }

    public void OnChatFrame(Frame frame) => _log("chat: not handled yet (issue 6)");

    public Task OnScreenFrameAsync(Frame frame, CancellationToken ct) => _screens.OnServerFrameAsync(frame, ct);
}
