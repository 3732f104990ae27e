namespace RemoteDesk.Agent.Service;

// Shell: the screen sessions (media and secure helpers) arrive with issue 7.
internal sealed class ScreenSessions
{
    private readonly Action<string> _log;

    public ScreenSessions(Config cfg, Func<Frame, CancellationToken, Task<bool>> sendToServer, Action<string> log) => _log = log;

    /// <summary>SessionStart, SessionStop, SetMonitors, Input, SurfaceRekey and SwitchSession from the tunnel.</summary>
    public Task OnServerFrameAsync(Frame frame, CancellationToken ct)
    {
        _log($"{frame.Type}: not handled yet (issue 7)");
        return Task.CompletedTask;
    }

    /// <summary>A media or secure helper said hello on the pipe.</summary>
    public void OnHelperAttached(HelperConnection conn) { }

    /// <summary>A frame from a media or secure helper.</summary>
    public Task OnHelperFrameAsync(HelperConnection conn, Frame frame, CancellationToken ct) => Task.CompletedTask;

    public void OnHelperDetached(HelperConnection conn) { }
}
