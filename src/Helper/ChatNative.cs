using System.Runtime.InteropServices;
using RemoteDesk.Agent.Native;

namespace RemoteDesk.Agent.Helper;

/// Win32 calls of the chat window (user32). Off Windows SetWindowPos and Flash do nothing, and the
/// input desktop counts as the default one: there is no secure desktop that could hide the window.
internal static class ChatNative
{
    public static readonly IntPtr HWND_TOPMOST = new(-1);
    public static readonly IntPtr HWND_NOTOPMOST = new(-2);
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

    private const uint FLASHW_TRAY = 0x0002, FLASHW_TIMERNOFG = 0x000C;

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
    private static extern bool Win32SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    public static bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags) =>
        OperatingSystem.IsWindows() && Win32SetWindowPos(hWnd, hWndInsertAfter, x, y, cx, cy, flags);

    /// <summary>Flashes the taskbar button until the window comes to the foreground.</summary>
    public static void Flash(IntPtr hWnd)
    {
        if (!OperatingSystem.IsWindows()) return;
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hWnd,
            dwFlags = FLASHW_TRAY | FLASHW_TIMERNOFG,
        };
        FlashWindowEx(ref info);
    }

    /// <summary>True while the input desktop is "Default". The secure desktop (Winlogon, UAC) cannot
    /// be opened from the user's session, so a refused open counts as not Default.</summary>
    public static bool InputDesktopIsDefault() =>
        !OperatingSystem.IsWindows() || string.Equals(DesktopNative.InputDesktopName(), "Default", StringComparison.OrdinalIgnoreCase);
}
