using System.Drawing;
using System.Windows.Forms;

namespace RemoteDesk.Agent.Helper;

/// <summary>
/// The helper's notification-area icon: a balloon for new chat messages, the unread count in the
/// tooltip and an "Open chat" menu item. Clicking the balloon, the icon or the item raises
/// <see cref="OpenChat"/>. Built and used on the UI thread.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _notify = new() { Text = "RemoteDesk" };
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _open = new("Open chat") { Enabled = false };
    private readonly Icon? _icon;

    public event Action? OpenChat;

    public TrayIcon()
    {
        _icon = ChatForm.LoadIcon();
        _notify.Icon = _icon ?? SystemIcons.Application;
        _menu.Items.Add(_open);
        _notify.ContextMenuStrip = _menu;
        _open.Click += (_, _) => OpenChat?.Invoke();
        _notify.BalloonTipClicked += (_, _) => OpenChat?.Invoke();
        // The right button opens the menu, so only the left one opens the chat.
        _notify.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenChat?.Invoke(); };
        _notify.Visible = true;
    }

    public void ShowChatBalloon(string title, string text) =>
        _notify.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);

    /// <summary>"Open chat" is enabled while a conversation exists; the tooltip counts the unread
    /// operator messages.</summary>
    public void SetChatState(bool active, int unreadCount)
    {
        _open.Enabled = active;
        _notify.Text = unreadCount <= 0 ? "RemoteDesk"
            : unreadCount == 1 ? "RemoteDesk - 1 unread message"
            : $"RemoteDesk - {unreadCount} unread messages";
    }

    public void Dispose()
    {
        // Hidden first, so no dead icon stays in the notification area.
        _notify.Visible = false;
        _notify.Dispose();
        _menu.Dispose();
        _icon?.Dispose();
    }
}
