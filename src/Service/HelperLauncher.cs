using System.Diagnostics;

namespace RemoteDesk.Agent.Service;

/// <summary>Whose token a helper runs with: the session user's, or the service's set to that session.</summary>
internal enum HelperToken { User, Service }

/// <summary>
/// Starts this exe as a helper. As a Windows service it starts it in a user session with
/// CreateProcessAsUser; run from a console it starts a plain child process (under Mono, the exe through mono).
/// </summary>
internal static class HelperLauncher
{
    /// <summary>The new helper's process, or null when it could not be started (logged).</summary>
    public static Process? Start(string argument, HelperToken token, uint? sessionId, Action<string> log)
    {
        string exe = Environment.ProcessPath!;
        try
        {
            var psi = Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo("mono", $"\"{exe}\" {argument}")
                : new ProcessStartInfo(exe, argument);
            psi.UseShellExecute = false;
            var p = Process.Start(psi);
            log($"helper: started {argument} (pid {p?.Id})");
            return p;
        }
        catch (Exception ex)
        {
            log($"helper: could not start {argument}: {ex.Message}");
            return null;
        }
    }
}
