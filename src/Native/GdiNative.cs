using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesk.Agent.Native;

/// Win32 window queries used by the GDI capturer's diagnostics. Off Windows: IntPtr.Zero and "".
internal static class GdiNative
{
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr Win32GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetShellWindow")]
    private static extern IntPtr Win32GetShellWindow();

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int Win32GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    public static nint GetForegroundWindow() =>
        OperatingSystem.IsWindows() ? Win32GetForegroundWindow() : IntPtr.Zero;

    public static nint GetShellWindow() =>
        OperatingSystem.IsWindows() ? Win32GetShellWindow() : IntPtr.Zero;

    public static string GetWindowText(nint hWnd)
    {
        if (!OperatingSystem.IsWindows() || hWnd == IntPtr.Zero) return "";
        var sb = new StringBuilder(256);
        return Win32GetWindowText(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }
}
