using System.Diagnostics;
using Microsoft.Extensions.Hosting.WindowsServices;
using RemoteDesk.Agent.Native;
using RemoteDesk.Agent.Tools;

namespace RemoteDesk.Agent.Service;

/// <summary>Whose token a helper runs with: the session user's, or the service's set to that session.</summary>
internal enum HelperToken { User, Service }

/// <summary>
/// Starts this exe as a helper. As a Windows service it starts it in a user session with
/// CreateProcessAsUser; run from a console it starts a plain child process.
/// </summary>
internal static class HelperLauncher
{
    private static readonly bool AsService = OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();

    /// <summary>The session the user helper goes to: as a service, the console session while a user is
    /// logged on to it (null otherwise); run from a console, this process's own (0 off Windows).</summary>
    public static uint? UserSession() =>
        !AsService ? (OperatingSystem.IsWindows() ? (uint)Process.GetCurrentProcess().SessionId : 0)
        : SessionNative.ActiveConsoleSession() is { } s && SessionNative.SessionUserName(s) != null ? s : null;

    /// <summary>Ends a helper process; one already gone (or none) is left as it is.</summary>
    public static void Kill(Process? p)
    {
        try { if (p is { HasExited: false }) p.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>The new helper's process, or null when it could not be started (logged).</summary>
    public static Process? Start(string argument, HelperToken token, uint? sessionId, Action<string> log)
    {
        string exe = Environment.ProcessPath!;
        try
        {
            Process? p;
            if (AsService)
            {
                uint? session = sessionId ?? SessionNative.ActiveConsoleSession();
                int? pid = session is { } s ? SessionNative.StartInSession($"\"{exe}\" {argument}", s, token == HelperToken.Service, log) : null;
                p = pid is { } id ? Process.GetProcessById(id) : null;
            }
            else
            {
                var psi = new ProcessStartInfo(exe, argument) { UseShellExecute = false };
                p = ProcessLaunch.Start(psi);
            }
            log($"helper: started {argument} (pid {p?.Id.ToString() ?? "none"})");
            return p;
        }
        catch (Exception ex)
        {
            log($"helper: could not start {argument}: {ex.Message}");
            return null;
        }
    }
}
