using System.Windows.Forms;
using RemoteDesk.Agent.Chat;

namespace RemoteDesk.Agent.Helper;

// Shell: arrives with issue 6.
internal static class LinkConfirm
{
    public static bool Ask(IWin32Window owner, ValidatedLink link) => throw new NotImplementedException("issue 6: LinkConfirm");
    public static void Launch(string url, Action<string> log) => throw new NotImplementedException("issue 6: LinkConfirm");
}
