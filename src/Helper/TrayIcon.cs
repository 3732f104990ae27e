namespace RemoteDesk.Agent.Helper;

// Shell: the tray icon arrives with issue 6.
internal sealed class TrayIcon : IDisposable
{
    public TrayIcon(Action<string> log) { }
    public event Action? OpenChat;
    public void ShowChatBalloon(string title, string text) => throw new NotImplementedException("issue 6: TrayIcon" + OpenChat);
    public void SetChatState(bool active, int unreadCount) => throw new NotImplementedException("issue 6: TrayIcon");
    public void Dispose() { }
}
