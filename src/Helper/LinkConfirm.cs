using System.Diagnostics;
using System.Windows.Forms;
using RemoteDesk.Agent.Chat;

namespace RemoteDesk.Agent.Helper;

/// <summary>The user's confirmation before a chat link opens, and the launch itself.</summary>
internal static class LinkConfirm
{
    /// <summary>Yes/No with No as the default button, so a stray Enter does not open the link.</summary>
    public static bool Ask(IWin32Window owner, ValidatedLink link) =>
        MessageBox.Show(
            owner,
            ChatLinkPolicy.ConfirmText(link),
            ChatLinkPolicy.ConfirmTitle,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>Opens the address in the default browser. A machine without one only logs.</summary>
    public static void Launch(string url, Action<string> log)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            log("chat-ui: link launch failed: " + ex.GetBaseException().Message);
        }
    }
}
