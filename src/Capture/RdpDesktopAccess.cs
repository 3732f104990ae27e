using System.Runtime.InteropServices;
using RemoteDesk.Agent.Native;

namespace RemoteDesk.Agent.Capture;

/// <summary>
/// `--rdp-rights-bootstrap`: opens the WinSta0 window station and its Default desktop with the rights an
/// RDP session's capture needs (read the screen, enumerate, read and write objects), makes them the
/// process's window station and the thread's desktop, and logs the result. Off Windows there are no
/// window stations: it logs why and fails.
/// </summary>
internal static class RdpDesktopAccess
{
    // WINSTA_ENUMDESKTOPS | READATTRIBUTES | ACCESSCLIPBOARD | ACCESSGLOBALATOMS | ENUMERATE | READSCREEN
    private const uint WinStaAccess = 0x0001 | 0x0002 | 0x0004 | 0x0020 | 0x0100 | 0x0200;
    // DESKTOP_READOBJECTS | CREATEWINDOW | JOURNALPLAYBACK | ENUMERATE | WRITEOBJECTS | SWITCHDESKTOP
    private const uint DesktopAccess = 0x0001 | 0x0002 | 0x0020 | 0x0040 | 0x0080 | 0x0100;

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenWindowStation(string name, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessWindowStation(IntPtr hWinSta);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenDesktop(string name, uint flags, bool inherit, uint desiredAccess);

    public static int RunBootstrap(Action<string> log)
    {
        log("rdp-bootstrap: opening WinSta0\\Default for RDP capture");
        if (!OperatingSystem.IsWindows())
        {
            log("rdp-bootstrap: unavailable off Windows (no window stations or desktops to open)");
            return 1;
        }
        var winsta = OpenWindowStation("WinSta0", false, WinStaAccess);
        if (winsta == IntPtr.Zero)
        {
            log($"rdp-bootstrap: OpenWindowStation(WinSta0, 0x{WinStaAccess:X}) failed (err {Marshal.GetLastWin32Error()})");
            return 2;
        }
        if (!SetProcessWindowStation(winsta))
        {
            log($"rdp-bootstrap: SetProcessWindowStation(WinSta0) failed (err {Marshal.GetLastWin32Error()})");
            return 3;
        }
        var desktop = OpenDesktop("Default", 0, false, DesktopAccess);
        if (desktop == IntPtr.Zero)
        {
            log($"rdp-bootstrap: OpenDesktop(Default, 0x{DesktopAccess:X}) failed (err {Marshal.GetLastWin32Error()})");
            return 4;
        }
        if (!DesktopNative.SetThreadDesktop(desktop))
        {
            log($"rdp-bootstrap: SetThreadDesktop(Default) failed (err {Marshal.GetLastWin32Error()})");
            DesktopNative.CloseDesktop(desktop);
            return 5;
        }
        log("rdp-bootstrap: thread bound to WinSta0\\Default");
        RdpDesktopDiagnostics.LogThreadSnapshot(log, "rdp-bootstrap", includeProcessCommandLine: true);
        return 0;
    }
}

/// <summary>
/// Logs the calling thread's desktop, the process's window station and session id, and, when asked, the
/// process command line: what an RDP capture failure is diagnosed from. Off Windows the names read "n/a".
/// </summary>
internal static class RdpDesktopDiagnostics
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetProcessWindowStation();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    public static void LogThreadSnapshot(Action<string> log, string tag, bool includeProcessCommandLine)
    {
        string desktop = "n/a", winsta = "n/a", session = "n/a";
        if (OperatingSystem.IsWindows())
        {
            desktop = DesktopNative.GetDesktopName(DesktopNative.GetThreadDesktop(DesktopNative.GetCurrentThreadId())) ?? "?";
            winsta = DesktopNative.GetDesktopName(GetProcessWindowStation()) ?? "?";
            session = ProcessIdToSessionId((uint)Environment.ProcessId, out var id) ? id.ToString() : "?";
        }
        log($"rdp-diag[{tag}]: managed-tid={Environment.CurrentManagedThreadId} native-tid={DesktopNative.GetCurrentThreadId()} " +
            $"desktop='{desktop}' winsta='{winsta}' session={session}");
        if (includeProcessCommandLine) log($"rdp-diag[{tag}]: cmdline={Environment.CommandLine}");
    }
}
