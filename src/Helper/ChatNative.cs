namespace RemoteDesk.Agent.Helper;

// Shell: arrives with issue 6.
internal static class ChatNative
{
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    public static readonly IntPtr HWND_NOTOPMOST = new(-2);
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
    public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags) => throw new NotImplementedException("issue 6: ChatNative");
    public static void Flash(IntPtr hWnd) => throw new NotImplementedException("issue 6: ChatNative");
    public static bool InputDesktopIsDefault() => throw new NotImplementedException("issue 6: ChatNative");
}
