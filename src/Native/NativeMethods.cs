using System.Runtime.InteropServices;

namespace RemoteDesk.Agent.Native;

/// Process-wide Win32 settings. Off Windows each call returns its unavailable value.
internal static class NativeMethods
{
    private static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    /// <summary>Per-monitor DPI awareness, so screen queries see physical pixels. False when refused or unavailable.</summary>
    public static bool TrySetPerMonitorDpiAware()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return SetProcessDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
        catch (EntryPointNotFoundException) { return false; }
    }
}
