namespace RemoteDesk.Agent.Tools;

// Shell: the PowerShell shell channels arrive with issue 5. Until then their frames are logged.
internal sealed class ShellChannels : IDisposable
{
    private readonly Action<string> _log;

    public ShellChannels(Func<Frame, CancellationToken, Task> send, Action<string> log) => _log = log;

    public Task HandleAsync(Frame frame, CancellationToken ct)
    {
        _log("shell: not handled yet (issue 5)");
        return Task.CompletedTask;
    }

    public void Dispose() { }
}
