using System.Diagnostics;

namespace RemoteDesk.Agent.Tools;

/// <summary>
/// Process creation for the rest of the agent, serialised with the script runner's own starts.
/// A process created while the runner creates a contained job would inherit that job's pipe ends
/// and hold its output open after the job ended (the pipe-close race of JobControlSelfTest).
/// </summary>
internal static class ProcessLaunch
{
    /// <summary>Held around every process creation: here and in the runner's contained start.</summary>
    internal static readonly object Gate = new();

    public static Process? Start(ProcessStartInfo psi)
    {
        lock (Gate) return Process.Start(psi);
    }
}
