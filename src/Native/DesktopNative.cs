using System.Runtime.InteropServices;
using System.Text;

namespace RemoteDesk.Agent.Native;

/// Win32 desktop calls (user32/kernel32). Off Windows each returns its unavailable value:
/// IntPtr.Zero, false or null.
internal static class DesktopNative
{
    private const int UOI_NAME = 2;
    private const uint DESKTOP_READOBJECTS = 0x0001;

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint Win32GetCurrentThreadId();

    [DllImport("user32.dll", EntryPoint = "GetThreadDesktop", SetLastError = true)]
    private static extern IntPtr Win32GetThreadDesktop(uint threadId);

    [DllImport("user32.dll", EntryPoint = "SetThreadDesktop", SetLastError = true)]
    private static extern bool Win32SetThreadDesktop(IntPtr hDesktop);

    [DllImport("user32.dll", EntryPoint = "CloseDesktop", SetLastError = true)]
    private static extern bool Win32CloseDesktop(IntPtr hDesktop);

    [DllImport("user32.dll", EntryPoint = "OpenInputDesktop", SetLastError = true)]
    private static extern IntPtr Win32OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(IntPtr hObj, int index, StringBuilder? info, int length, out int needed);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EnumDesktopWindows(IntPtr hDesktop, EnumWindowsProc callback, IntPtr lParam);

    /// <summary>The result of counting a desktop's top-level windows; Err is the Win32 error when not Ok.</summary>
    public readonly record struct WindowCount(bool Ok, int Count, int Err);

    public static uint GetCurrentThreadId() =>
        OperatingSystem.IsWindows() ? Win32GetCurrentThreadId() : 0;

    public static nint GetThreadDesktop(uint threadId) =>
        OperatingSystem.IsWindows() ? Win32GetThreadDesktop(threadId) : IntPtr.Zero;

    public static bool SetThreadDesktop(nint hDesktop) =>
        OperatingSystem.IsWindows() && Win32SetThreadDesktop(hDesktop);

    public static bool CloseDesktop(nint hDesktop) =>
        OperatingSystem.IsWindows() && Win32CloseDesktop(hDesktop);

    public static nint OpenInputDesktop(uint flags, bool inherit, uint desiredAccess) =>
        OperatingSystem.IsWindows() ? Win32OpenInputDesktop(flags, inherit, desiredAccess) : IntPtr.Zero;

    public static string? GetDesktopName(nint hDesktop)
    {
        if (!OperatingSystem.IsWindows() || hDesktop == IntPtr.Zero) return null;
        GetUserObjectInformation(hDesktop, UOI_NAME, null, 0, out int needed);
        if (needed <= 0) return null;
        var sb = new StringBuilder(needed / 2 + 1);
        return GetUserObjectInformation(hDesktop, UOI_NAME, sb, sb.Capacity * 2, out _) ? sb.ToString() : null;
    }

    /// <summary>The input desktop's name ("Default", "Winlogon"), or null when it cannot be opened.</summary>
    public static string? InputDesktopName()
    {
        var desktop = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (desktop == IntPtr.Zero) return null;
        try { return GetDesktopName(desktop); }
        finally { CloseDesktop(desktop); }
    }

    public static WindowCount CountDesktopWindows(nint hDesktop)
    {
        if (!OperatingSystem.IsWindows()) return new WindowCount(false, 0, 0);
        int count = 0;
        bool ok = EnumDesktopWindows(hDesktop, (_, _) => { count++; return true; }, IntPtr.Zero);
        return new WindowCount(ok, count, ok ? 0 : Marshal.GetLastWin32Error());
    }
}
