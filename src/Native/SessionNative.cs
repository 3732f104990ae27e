using System.Runtime.InteropServices;

namespace RemoteDesk.Agent.Native;

/// Windows Terminal Services session and token calls the service needs to reach the user's
/// session. Off Windows each returns its unavailable value (null, IntPtr.Zero, false).
internal static class SessionNative
{
    private const uint NoSession = 0xFFFFFFFF;
    private const int WTSUserName = 5, WTSSessionInfoEx = 25;
    private const int WTS_SESSIONSTATE_LOCK = 0;
    private const uint TOKEN_ALL_ACCESS = 0xF01FF;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x400, CREATE_NO_WINDOW = 0x08000000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr env);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? app, string cmdLine, IntPtr pa, IntPtr ta, bool inherit,
        uint flags, IntPtr env, string? dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>The session attached to the physical console, or null when none (or off Windows).</summary>
    public static uint? ActiveConsoleSession()
    {
        if (!OperatingSystem.IsWindows()) return null;
        uint id = WTSGetActiveConsoleSessionId();
        return id == NoSession ? null : id;
    }

    /// <summary>The user logged on to the session, or null when none.</summary>
    public static string? SessionUserName(uint sessionId)
    {
        if (!OperatingSystem.IsWindows() || !WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSUserName, out var buf, out _)) return null;
        try
        {
            var name = Marshal.PtrToStringUni(buf);
            return string.IsNullOrEmpty(name) ? null : name;
        }
        finally { WTSFreeMemory(buf); }
    }

    /// <summary>True when the session is locked (WTSINFOEX level 1, SessionFlags).</summary>
    public static bool SessionLocked(uint sessionId)
    {
        if (!OperatingSystem.IsWindows() || !WTSQuerySessionInformation(IntPtr.Zero, sessionId, WTSSessionInfoEx, out var buf, out _)) return false;
        try
        {
            // WTSINFOEXW: Level (DWORD), then the 8-byte aligned WTSINFOEX_LEVEL1_W: SessionId (8),
            // SessionState (12), SessionFlags (16).
            return Marshal.ReadInt32(buf, 16) == WTS_SESSIONSTATE_LOCK;
        }
        finally { WTSFreeMemory(buf); }
    }

    /// <summary>
    /// Starts <paramref name="cmdLine"/> in the session on WinSta0\Default with the session user's
    /// token, or with this service's token set to that session. The new process id, or null.
    /// </summary>
    public static int? StartInSession(string cmdLine, uint sessionId, bool serviceToken, Action<string> log)
    {
        if (!OperatingSystem.IsWindows()) return null;
        IntPtr token = IntPtr.Zero, primary = IntPtr.Zero, env = IntPtr.Zero;
        try
        {
            bool got = serviceToken
                ? OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, out token)
                : WTSQueryUserToken(sessionId, out token);
            if (!got || !DuplicateTokenEx(token, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary))
            {
                log($"helper: no token for session {sessionId} (err {Marshal.GetLastWin32Error()})");
                return null;
            }
            if (serviceToken && !SetTokenInformation(primary, TokenSessionId, ref sessionId, sizeof(uint)))
            {
                log($"helper: cannot move the service token to session {sessionId} (err {Marshal.GetLastWin32Error()})");
                return null;
            }
            CreateEnvironmentBlock(out env, primary, false);
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(primary, null, cmdLine, IntPtr.Zero, IntPtr.Zero, false,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, env, null, ref si, out var pi))
            {
                log($"helper: CreateProcessAsUser failed (err {Marshal.GetLastWin32Error()})");
                return null;
            }
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
            return pi.dwProcessId;
        }
        finally
        {
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }
}
